using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using ShotGunDoom.Config;
using Unity.Netcode;
using Xunit;

// The mod keeps static state, as it does in the game: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts a fresh round as host, with every setting back at its default.</summary>
    internal static class Game
    {
        /// <summary>One port a test run, so runs side by side do not meet.</summary>
        public static readonly ushort Port = (ushort)(20000 + Environment.ProcessId % 20000);

        public static Round Start(params string[] settings)
        {
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening) NetworkManager.Singleton.Shutdown();
            var round = Round.Load(Port);
            foreach (var property in typeof(ModConfig).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                object entry = property.GetValue(null);
                if (entry == null || !property.PropertyType.IsGenericType) continue;
                property.PropertyType.GetProperty("Value").SetValue(entry, property.PropertyType.GetProperty("DefaultValue").GetValue(entry));
            }
            foreach (string setting in settings)
            {
                string[] parts = setting.Split(' ', 2);
                Round.Set(parts[0], parts[1]);
            }
            Assert.True(round.Connect(true));
            return round;
        }

        /// <summary>A round whose local player has grabbed a cursed shotgun (DOOM mode on).</summary>
        public static Round StartDoom(params string[] settings)
        {
            var round = Start(settings.Prepend("ScrapSpawn.ScrapSpawnWeight 1000").ToArray());
            round.Run("spawn", "grab");
            Assert.True(ShotGunDoom.Core.DoomController.DoomRunning);
            return round;
        }

        /// <summary>Starts the example's build in the folder as a process of its own, reading commands from its input.</summary>
        public static Process Example(string build, string arguments)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            var start = new ProcessStartInfo("dotnet", $"{Path.Combine(build, "Example.dll")} {arguments}")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            return Process.Start(start);
        }

        /// <summary>Runs the commands and returns what the mod logged meanwhile.</summary>
        public static string Run(this Round round, params string[] commands)
        {
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                foreach (string command in commands) round.Run(command);
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }
}
