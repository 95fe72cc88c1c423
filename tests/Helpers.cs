/*
 * Test helpers: a game in this process, joined to the plugin by the example as its users get it,
 * with its log captured; and the example run as its own process with a script, the way its users
 * start it, for what a process does only once (the first model and sounds, the game info report)
 * and for two machines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using HarmonyLib;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TootForTat.Tests
{
    public sealed class TestGame : IDisposable
    {
        readonly StringBuilder _log = new StringBuilder();
        public readonly string Dir;
        public readonly Game Game;

        /// <summary>settings: "Section.Key = value" lines for the .cfg of a new game folder.</summary>
        public TestGame(string settings = "", string dir = null, int hostPort = 0)
        {
            Dir = dir ?? Folder.New(settings);
            Engine.Log = line => { lock (_log) _log.AppendLine(line); };
            Game = new Game(Dir, hostPort);
        }

        public string Log => _log.ToString();

        public TestGame Do(string script)
        {
            foreach (string line in script.Split('\n')) Game.Do(line);
            return this;
        }

        public void Dispose()
        {
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            Engine.Reset();
            Engine.Log = Console.WriteLine;
        }
    }

    public static class Folder
    {
        public static string New(string settings = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "tootfortat-" + Guid.NewGuid().ToString("N"));
            var ini = new StringBuilder();
            foreach (var section in settings.Split('\n', ';').Select(l => l.Trim()).Where(l => l.Length > 0)
                         .Select(l => (section: l.Substring(0, l.IndexOf('.')), entry: l.Substring(l.IndexOf('.') + 1)))
                         .GroupBy(e => e.section))
                ini.Append($"[{section.Key}]\n").Append(string.Concat(section.Select(e => e.entry + "\n")));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            if (ini.Length > 0) File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "TootForTat.cfg"), ini.ToString());
            return dir;
        }
    }

    public static class ExampleProcess
    {
        static readonly string[] Installed = { "Example", "TootForTat", "Stubs", "0Harmony", "Newtonsoft.Json", "NVorbis", "NLayer" };

        /// <summary>The example's files in a folder of their own, as its users have them; returns the folder.</summary>
        public static string Install()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tootfortat-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string name in Installed.SelectMany(n => new[] { n + ".dll", n + ".deps.json", n + ".runtimeconfig.json" }))
                if (File.Exists(Path.Combine(AppContext.BaseDirectory, name))) File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(dir, name));
            return dir;
        }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Process Start(string installDir, string gameDir, string script, params string[] args)
        {
            string scriptFile = Path.Combine(gameDir, "script-" + Guid.NewGuid().ToString("N") + ".txt");
            Directory.CreateDirectory(gameDir);
            File.WriteAllText(scriptFile, script);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(installDir, "Example.dll"), "--game", gameDir }.Concat(args).Append(scriptFile)) psi.ArgumentList.Add(a);
            return Process.Start(psi);
        }

        /// <summary>Runs a script to its end and returns the log.</summary>
        public static string Run(string installDir, string gameDir, string script, params string[] args)
        {
            using Process p = Start(installDir, gameDir, script, args);
            string log = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return log;
        }
    }
}
