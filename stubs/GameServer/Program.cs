// The game server stand-in: starts ServerHost on loopback (127.0.0.1) and runs until Ctrl+C.
// dotnet run --project stubs/GameServer -- --port 8000 [--game-lists DIR]: publishes each DIR/*.json game list and prints its id.
using System;
using System.IO;
using System.Threading;

namespace ArCoTet.GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int i = Array.IndexOf(args, "--port");
            var host = ServerHost.Start(i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 8000);
            Console.WriteLine("ArCoTet game server stand-in listening on " + host.BaseUrl + " (Ctrl+C stops)");
            int lists = Array.IndexOf(args, "--game-lists");
            if (lists >= 0 && lists + 1 < args.Length)
            {
                foreach (string file in Directory.GetFiles(args[lists + 1], "*.json"))
                {
                    Console.WriteLine("game list " + host.PublishGameList(File.ReadAllText(file)) + ": " + file);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
