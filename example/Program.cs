/*
 * dotnet run --project example -- [--game DIR] [--host PORT | --connect PORT] [SCRIPT]
 * Commands come from SCRIPT, else from standard input; the end of them ends the game. With other
 * machines the frames go on while no command is waiting.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string gameDir = ".", script = null;
            int host = 0, connect = 0;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--game": gameDir = args[++i]; break;
                    case "--host": host = int.Parse(args[++i]); break;
                    case "--connect": connect = int.Parse(args[++i]); break;
                    default: script = args[i]; break;
                }
            }

            var game = new Game(gameDir, host, connect);
            TextReader input = script != null ? new StringReader(File.ReadAllText(script)) : Console.In;
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line, game.Paced ? 0 : Timeout.Infinite))
                {
                    if (!game.Do(line)) break;
                }
                else if (game.Paced) game.Frame();
            }
            Unity.Netcode.NetworkManager.Singleton?.Shutdown();
            return 0;
        }
    }
}
