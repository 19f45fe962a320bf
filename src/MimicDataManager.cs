using System;
using System.IO;
using System.Text.Json;
using MelonLoader;

namespace MimicMod
{
    /// <summary>
    /// Owns the JSON files under Userdata/Mimic. Defaults exist from construction, so callers have
    /// usable values before Load.
    /// </summary>
    internal sealed class MimicDataManager
    {
        private readonly MelonLogger.Instance _log;
        public MimicSettings Settings { get; private set; }
        public MimicLearning Learning { get; private set; }
        public MimicEncounters Encounters { get; private set; }
        public string DirectoryPath { get; private set; }
        /// <summary>
        /// IncludeFields is required because the data classes use public fields, which
        /// System.Text.Json skips by default.
        /// </summary>
        private readonly JsonSerializerOptions _options = new JsonSerializerOptions { WriteIndented = true, IncludeFields = true };

        public MimicDataManager(MelonLogger.Instance logger, string rootDirectory = null)
        {
            _log = logger;
            // With no root given, files live under <current directory>/Userdata/Mimic.
            string root = string.IsNullOrWhiteSpace(rootDirectory) ? Environment.CurrentDirectory : rootDirectory;
            DirectoryPath = Path.Combine(root, "Userdata", "Mimic");
            Settings = new MimicSettings();
            Learning = new MimicLearning();
            Encounters = new MimicEncounters();
        }

        /// <summary>
        /// Each file falls back to the current in-memory object if missing, unreadable or JSON
        /// null. Values are then clamped and everything is resaved, so missing files get created.
        /// </summary>
        public void Load()
        {
            // Loads each file, falls back to defaults on a missing, null or corrupt file, then
            // saves straight away. Invalid or missing fields are rewritten with clamped or default
            // values.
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
            // Summary snapshot written beside the full files. It is derived from them and is never
            // read back here.
            // The brain file is a summary derived on every save. Load never reads it back.
            SaveBrain(JsonSerializer.Serialize(new
            {
                version = 1,
                mode = Settings.behaviorMode.ToString(),
                enabled = Settings.enabled,
                learning = Settings.learningEnabled,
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
        public void SaveBrain(string json)
        {
            try
            {
                WriteAtomically(Path.Combine(DirectoryPath, "MimicBrain.json"), json ?? "{}");
            }
            catch (Exception ex)
            {
                _log.Error("Could not save MimicBrain.json: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing file, a JSON null or a parse error all return fallback, so Load never throws
        /// for bad content.
        /// </summary>
        private T LoadFile<T>(string name, T fallback) where T : class
        {
            string path = Path.Combine(DirectoryPath, name);
            if (!File.Exists(path)) return fallback;
            try
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), _options) ?? fallback;
            }
            catch (Exception ex)
            {
                _log.Warning("Could not load " + name + ": " + ex.Message + ". Keeping defaults.");
                return fallback;
            }
        }

        private void SaveFile<T>(string name, T value)
        {
            try
            {
                string json = JsonSerializer.Serialize(value, _options);
                WriteAtomically(Path.Combine(DirectoryPath, name), json);
            }
            catch (Exception ex)
            {
                _log.Error("Could not save " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes to a .tmp file first so an interrupted write leaves the old file in place.
        /// File.Replace keeps the previous version as .bak.
        /// Writing to .tmp first leaves the existing file intact if the write fails. File.Replace
        /// keeps the previous contents as .bak. If Replace throws, the copy fallback overwrites in
        /// place with no backup.
        /// </summary>
        private static void WriteAtomically(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, content);
            if (File.Exists(path))
            {
                string backup = path + ".bak";
                // If Replace fails, the file is overwritten directly. That path leaves no .bak and
                // is not atomic.
                try { File.Replace(temporaryPath, path, backup, true); }
                catch { File.Copy(temporaryPath, path, true); File.Delete(temporaryPath); }
            }
            else File.Move(temporaryPath, path);
        }
    }
}
