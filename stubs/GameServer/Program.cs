// The game server stand-in: starts ServerHost on loopback (127.0.0.1) and runs until Ctrl+C.
// dotnet run --project stubs/GameServer -- --port 8000 [--access-token-seconds 900]
using System;
using System.Threading;

namespace ArCoTet.GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8000;
            int tokenSeconds = 900;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--access-token-seconds") tokenSeconds = int.Parse(args[i + 1]);
            }
            using var host = ServerHost.Start(port, tokenSeconds);
            host.LogRequests = true;
            Console.WriteLine("ArCoTet game server stand-in listening on " + host.BaseUrl + " (Ctrl+C stops)");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
