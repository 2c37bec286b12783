using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

// Engine and game state is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArCoTet.Tests
{
    /// <summary>
    /// Runs a test body with fresh statics: in a new collectible load context holding its own copies of the game,
    /// the Unity stand-in, the player and this test assembly. The body must capture nothing (write static lambdas).
    /// Each run gets a fresh temporary ARCOTET_DATA_DIR; Restarts runs several on one folder.
    /// </summary>
    public static class Sandbox
    {
        /// <summary>
        /// Only these assemblies get fresh copies. Everything else, xunit included, stays in the
        /// default context, so assertion exceptions are the same types on both sides.
        /// </summary>
        private static readonly string[] OwnCopies = { "ArCoTet", "UnityEngine", "ArCoTet.Player", "ArCoTet.Tests" };
        private static readonly string DataRoot = Directory.CreateTempSubdirectory("arcotet-tests-").FullName;

        static Sandbox()
        {
            // Removes every run's data folder when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(DataRoot, true);
        }

        public static void Run(Action body) => Run(body, NewDataDir());

        /// <summary>Runs the bodies in turn on one data folder: each after the first is a restart.</summary>
        public static void Restarts(params Action[] bodies)
        {
            string dataDir = NewDataDir();
            foreach (Action body in bodies)
            {
                Run(body, dataDir);
            }
        }

        /// <summary>A fresh data folder, removed when the test run ends.</summary>
        private static string NewDataDir() => Directory.CreateDirectory(Path.Combine(DataRoot, Guid.NewGuid().ToString("N"))).FullName;

        private static void Run(Action body, string dataDir)
        {
            string previous = Environment.GetEnvironmentVariable("ARCOTET_DATA_DIR");
            Environment.SetEnvironmentVariable("ARCOTET_DATA_DIR", dataDir);
            var context = new Context();
            try
            {
                // The test assembly is loaded again inside the context. The body's metadata token
                // finds the same method in that copy, so the body runs against the copied statics.
                Assembly tests = context.LoadFromAssemblyName(typeof(Sandbox).Assembly.GetName());
                MethodBase method = tests.ManifestModule.ResolveMethod(body.Method.MetadataToken);
                // Static lambdas still compile to instance methods on a hidden class. Since the
                // body captures nothing, a fresh instance of the copy's class serves.
                object target = method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType, true);
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the body's own exception with its stack trace, so the test reports the
                // failed assertion.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                // Unloading lets the copies be collected. The variable is restored for the next
                // run.
                context.Unload();
                Environment.SetEnvironmentVariable("ARCOTET_DATA_DIR", previous);
            }
        }

        private sealed class Context : AssemblyLoadContext
        {
            public Context() : base(isCollectible: true) { }

            protected override Assembly Load(AssemblyName name) =>
                OwnCopies.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }
    }
}
