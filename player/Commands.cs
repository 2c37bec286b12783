using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArCoTet.Player
{
    /// <summary>The host's commands, one a line: click, type, key, wait, link, paste, focus, dump, quit.</summary>
    public static class Commands
    {
        /// <summary>Frames run after each command, so that its effects settle.</summary>
        public const int FramesPerCommand = 3;

        /// <summary>Runs the loop on the given input: a command when one comes; meanwhile frames paced in real time
        /// (after the input ends, unpaced) until the application quits.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
            PlayerLoop.RunFrame();
            while (!PlayerLoop.QuitRequested)
            {
                int waitMs = lines.IsAddingCompleted ? 0 : (int)(PlayerLoop.FrameStep * 1000);
                if (lines.TryTake(out string line, waitMs))
                {
                    Execute(line, output);
                }
                else
                {
                    PlayerLoop.RunFrame();
                }
            }
            output.Flush();
        }

        public static void Execute(string line, TextWriter output)
        {
            string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#"))
            {
                return;
            }
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "click":
                    Click(arg, output);
                    break;
                case "type":
                    string[] typed = arg.Split(' ', 2);
                    GameObject field = Find(typed[0], output);
                    if (field != null && !(PlayerLoop.TypeHandler?.Invoke(field, typed.Length > 1 ? typed[1] : "") ?? false))
                    {
                        output.WriteLine("type: " + typed[0] + " takes no text");
                    }
                    break;
                case "key":
                    if (Enum.TryParse(arg, true, out KeyCode key))
                    {
                        Input.QueueKey(key);
                    }
                    else
                    {
                        output.WriteLine("key: unknown key " + arg);
                    }
                    break;
                case "wait":
                    PlayerLoop.RunFor(float.Parse(arg, CultureInfo.InvariantCulture));
                    break;
                case "link":
                    Application.ActivateDeepLink(arg);
                    break;
                case "paste":
                    GUIUtility.systemCopyBuffer = arg;
                    break;
                case "focus":
                    PlayerLoop.SetFocus(arg != "off");
                    break;
                case "dump":
                    Dump(output);
                    break;
                case "quit":
                    Application.Quit();
                    return;
                default:
                    output.WriteLine("unknown command: " + parts[0]);
                    return;
            }
            PlayerLoop.RunFrames(FramesPerCommand);
        }

        private static void Click(string arg, TextWriter output)
        {
            string[] xy = arg.Split(' ');
            if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                Input.QueueTap(new Vector2(x, y));
                return;
            }
            int hash = arg.LastIndexOf('#');
            string part = hash > 0 ? arg.Substring(hash + 1) : null;
            GameObject target = Find(hash > 0 ? arg.Substring(0, hash) : arg, output);
            if (target != null && !(PlayerLoop.ClickHandler?.Invoke(target, part) ?? false))
            {
                output.WriteLine("click: nothing on " + arg + " takes a click");
            }
        }

        /// <summary>An active object by path from a root ("Root/Child") or, failing that, by name anywhere.</summary>
        public static GameObject Find(string nameOrPath, TextWriter output = null)
        {
            GameObject found = (Walk().FirstOrDefault(t => PathOf(t) == nameOrPath)
                ?? Walk().FirstOrDefault(t => t.name == nameOrPath))?.gameObject;
            if (found == null)
            {
                output?.WriteLine("no active object " + nameOrPath);
            }
            return found;
        }

        /// <summary>The renderer's stand-in: every active object with its path, position and what its components
        /// describe, then the clipboard.</summary>
        public static void Dump(TextWriter output)
        {
            foreach (Transform t in Walk())
            {
                string line = PathOf(t) + " " + t.position;
                foreach (Component c in t.gameObject.Components)
                {
                    string description = (c as IDescribable)?.Describe();
                    if (!string.IsNullOrEmpty(description) && (!(c is Behaviour b) || b.enabled))
                    {
                        line += " | " + description;
                    }
                }
                output.WriteLine(line);
            }
            output.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);
        }

        private static System.Collections.Generic.IEnumerable<Transform> Walk()
        {
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                foreach (Transform t in Walk(root.transform))
                {
                    yield return t;
                }
            }
        }

        private static System.Collections.Generic.IEnumerable<Transform> Walk(Transform t)
        {
            if (!t.gameObject.activeInHierarchy || t.GetComponent<Canvas>() is Canvas canvas && !canvas.enabled)
            {
                yield break;
            }
            yield return t;
            foreach (Transform child in t)
            {
                foreach (Transform d in Walk(child))
                {
                    yield return d;
                }
            }
        }

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
    }
}
