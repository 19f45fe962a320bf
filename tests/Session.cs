using System;
using System.IO;
using System.Text.Json;
using MimicExample;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using Xunit;

// The mod reads the working directory, the engine's clock and the console: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimicMod.Tests
{
    /// <summary>A host of the test's own, in a working directory of its own, with the console's lines kept.</summary>
    internal sealed class Session : IDisposable
    {
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _log = new();

        public Session()
        {
            Directory = Path.Combine(Path.GetTempPath(), "mimic-tests-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            Environment.CurrentDirectory = Directory;
            Console.SetOut(_log);
            Host.AddFloor();
        }

        public Host Host { get; private set; } = new();
        public string Directory { get; }
        public string Log => _log.ToString();

        public Bot[] Start(params Vector3[] bots)
        {
            var placed = Array.ConvertAll(bots, Host.AddBot);
            Host.Start("TestScene");
            return placed;
        }

        /// <summary>A new game start in the same working directory, as the next launch of the game.</summary>
        public void Restart()
        {
            Host = new Host();
            Host.AddFloor();
            Host.Start("TestScene");
        }

        public void Press(string path, int times = 1)
        {
            for (int i = 0; i < times; i++) Host.Press(path);
        }

        public string DataFile(string name) => Path.Combine(Directory, "Userdata", "Mimic", name);
        public JsonElement Read(string name) => JsonDocument.Parse(File.ReadAllText(DataFile(name))).RootElement;
        public float Setting(string field) => Read("MimicSettings.json").GetProperty(field).GetSingle();

        /// <summary>Saves through the menu, then reads the saved file.</summary>
        public JsonElement Saved(string name)
        {
            Host.Press("Mimic > AI Control > Save All Data Now");
            return Read(name);
        }

        public void Dispose()
        {
            Console.SetOut(_previousOut);
            Environment.CurrentDirectory = _previousDirectory;
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }
}
