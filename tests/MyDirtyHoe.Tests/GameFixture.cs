using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MyDirtyHoe.Tests
{
    /// <summary>
    /// One game with the plug-in for the whole run, started in a new folder whose config file holds
    /// Flatten Tool Shape = Square before the start: the plug-in's Harmony patches apply once a process.
    /// </summary>
    public sealed class GameFixture
    {
        public GameHost Host { get; } = new GameHost();
        public string StartLog { get; }
        public string ConfigPath { get; }

        public GameFixture()
        {
            string folder = Path.Combine(Path.GetTempPath(), "MyDirtyHoe.Tests", Guid.NewGuid().ToString("N"));
            ConfigPath = WriteConfig(folder, "[01 - General Settings]\nFlatten Tool Shape = Square\n");
            Directory.SetCurrentDirectory(folder);
            StartLog = Host.Start(AppContext.BaseDirectory);
        }

        public static string WriteConfig(string folder, string text)
        {
            string path = Path.Combine(folder, "BepInEx", "config", "CyvaNix.MyDirtyHoe.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Runs one frame a line and returns what the game printed.</summary>
        public string Run(params string[] lines) => string.Concat(lines.Select(Host.Frame));
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
