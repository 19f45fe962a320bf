using System;
using System.IO;
using System.Text.Json;
using MelonLoader;

namespace MimicMod
{
    internal sealed class MimicDataManager
    {
        private readonly MelonLogger.Instance _log;
        private readonly JsonSerializerOptions _options = new JsonSerializerOptions { WriteIndented = true, IncludeFields = true };
        public MimicSettings Settings { get; private set; }
        public MimicLearning Learning { get; private set; }
        public MimicEncounters Encounters { get; private set; }
        public string DirectoryPath { get; private set; }

        public MimicDataManager(MelonLogger.Instance logger, string rootDirectory = null)
        {
            _log = logger;
            // With no root given, files live under <current directory>/Userdata/Mimic.
            var root = string.IsNullOrWhiteSpace(rootDirectory) ? Environment.CurrentDirectory : rootDirectory;
            DirectoryPath = Path.Combine(root, "Userdata", "Mimic");
            Settings = new MimicSettings(); Learning = new MimicLearning(); Encounters = new MimicEncounters();
        }

        /// <summary>
        /// Each file falls back to the current in-memory object if missing, unreadable or JSON
        /// null. Values are then clamped and everything is resaved, so missing files get created.
        /// </summary>
        public void Load()
        {
            Directory.CreateDirectory(DirectoryPath);
            Settings = LoadFile("MimicSettings.json", Settings);
            Learning = LoadFile("MimicLearning.json", Learning);
            Encounters = LoadFile("MimicEncounters.json", Encounters);
            if (Settings == null) Settings = new MimicSettings();
            if (Learning == null) Learning = new MimicLearning();
            if (Encounters == null) Encounters = new MimicEncounters();
            Settings.ClampValues();
            SaveAll();
            _log.Msg("Mimic data directory: " + DirectoryPath);
        }

        public void SaveAll()
        {
            SaveFile("MimicSettings.json", Settings);
            SaveFile("MimicLearning.json", Learning);
            SaveFile("MimicEncounters.json", Encounters);
            // The brain file is a summary derived on every save. Load never reads it back.
            SaveBrain(JsonSerializer.Serialize(new
            {
                version = 1,
                behaviorMode = Settings.behaviorMode.ToString(),
                enabled = Settings.enabled,
                learningEnabled = Settings.learningEnabled,
                sessions = Learning.sessions,
                averageSpeed = Learning.AverageSpeed(),
                averagePause = Learning.AveragePause(),
                averageTurn = Learning.AverageTurn(),
                savedUtc = DateTime.UtcNow.ToString("o")
            }, _options));
        }

        /// <summary>
        /// A null json writes "{}". Failures are logged, never thrown.
        /// </summary>
        public void SaveBrain(string json) { try { WriteAtomically(Path.Combine(DirectoryPath, "MimicBrain.json"), json ?? "{}"); } catch (Exception ex) { _log.Error("Could not save MimicBrain.json: " + ex.Message); } }

        private T LoadFile<T>(string name, T fallback) where T : class
        {
            string path = Path.Combine(DirectoryPath, name);
            if (!File.Exists(path)) return fallback;
            try
            {
                var loaded = JsonSerializer.Deserialize<T>(File.ReadAllText(path), _options);
                return loaded ?? fallback;
            }
            catch (Exception ex) { _log.Warning("Could not load " + name + ": " + ex.Message + ". Keeping defaults."); return fallback; }
        }

        private void SaveFile<T>(string name, T value)
        {
            try
            {
                var json = JsonSerializer.Serialize(value, _options);
                WriteAtomically(Path.Combine(DirectoryPath, name), json);
            }
            catch (Exception ex) { _log.Error("Could not save " + name + ": " + ex.Message); }
        }

        /// <summary>
        /// Writing to .tmp first leaves the existing file intact if the write fails. File.Replace
        /// keeps the previous contents as .bak. If Replace throws, the copy fallback overwrites in
        /// place with no backup.
        /// </summary>
        private static void WriteAtomically(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            File.WriteAllText(temp, content);
            if (File.Exists(path))
            {
                var backup = path + ".bak";
                try { File.Replace(temp, path, backup, true); } catch { File.Copy(temp, path, true); File.Delete(temp); }
            }
            else File.Move(temp, path);
        }
    }
}
