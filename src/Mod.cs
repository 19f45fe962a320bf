/*
 * MelonLoader entry point that wires the saved Mimic data, the AI controller and the Windows TTS
 * bridge together and exposes them through a BoneMenu page tree. Initialization loads the data
 * first, then builds TTS and the AI and pushes the loaded settings into both, and the menu is
 * built once on late initialization. Most menu handlers edit _data.Settings, reapply the settings
 * to the AI and save, so that settings object is the state every page shares. Each frame ticks the
 * AI and autosaves every 30 seconds of unscaled time, and shutdown saves before disposing and
 * clearing each component.
 */
using System;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(MimicMod.Mod), "Mimic", "0.5.0", "Mimic Mod")]

namespace MimicMod
{
    public sealed class Mod : MelonMod
    {
        private MimicAI _ai;
        private MimicDataManager _data;
        private MimicTTS _tts;
        /// <summary>
        /// Starts at 0, so the first OnUpdate saves immediately and then schedules the next save 30
        /// seconds later.
        /// </summary>
        private float _nextSaveAt;
        private bool _menuCreated;

        public override void OnInitializeMelon()
        {
            // The data must exist before TTS and the AI are set up, because ConfigureTTS and
            // ApplySettingsToAI both return early while _data is null.
            _data = new MimicDataManager(LoggerInstance, null);
            _data.Load();
            // Starting the session after Load increments the loaded session count, so the saved
            // total keeps growing across launches; the null-conditional skips this when no
            // learning data is present.
            _data.Learning?.BeginSession();
            _tts = new MimicTTS(LoggerInstance);
            ConfigureTTS();
            _ai = new MimicAI(LoggerInstance);
            // Runs only after _ai is assigned, since ApplySettingsToAI does nothing while _ai is
            // null.
            ApplySettingsToAI();
            LoggerInstance.Msg("Mimic 0.5.0 initialized. Microphone features are not included.");
        }

        public override void OnLateInitializeMelon()
        {
            // The flag keeps a second call from adding a duplicate Mimic page to the BoneMenu
            // root.
            if (_menuCreated || _data == null) return;
            _menuCreated = true;
            var root = Page.Root.CreatePage("Mimic", Color.cyan);
            BuildMainPage(root);
            BuildBehaviorPages(root);
            BuildLearningPage(root);
            BuildVoicePage(root);
            BuildDiagnosticsPage(root);
            LoggerInstance.Msg("Mimic BoneMenu created with separate AI, behavior, learning, voice, and diagnostics categories. No microphone controls are present.");
        }

        private void BuildMainPage(Page root)
        {
            var ai = root.CreatePage("AI Control", Color.cyan);
            // Each toggle starts from the setting as loaded when the menu is built, and each
            // change reapplies the settings to the AI and saves right away.
            ai.CreateBool("Mimic AI Enabled", Color.cyan, _data.Settings.enabled, v => { _data.Settings.enabled = v; ApplySettingsToAI(); Save(); });
            // The callback receives a general enum value, so it is cast back to MimicBehaviorMode
            // before it is stored.
            ai.CreateEnum("Behavior Mode", Color.cyan, _data.Settings.behaviorMode, v => { _data.Settings.behaviorMode = (MimicBehaviorMode)v; ApplySettingsToAI(); Save(); });
            ai.CreateFunction("Refresh Existing Doppel Bots", Color.white, () => { _ai?.RefreshBots(); LoggerInstance.Msg("Requested a refresh of existing Doppel bots."); });
            ai.CreateFunction("Reapply Settings", Color.white, () => { ApplySettingsToAI(); Save(); LoggerInstance.Msg("Mimic settings reapplied."); });
            ai.CreateFunction("Save All Data Now", Color.green, Save);

            var profiles = ai.CreatePage("Quick Profiles", Color.cyan);
            // The arguments are mode, stalking, attacks, glitches, learning, stalk distance in
            // metres, rush chance as 0..1, attack cooldown in seconds and jumpscare cooldown in
            // seconds.
            profiles.CreateFunction("Balanced Stalker", Color.cyan, () => ApplyProfile(MimicBehaviorMode.AdaptiveStalker, true, true, false, true, 7f, .22f, 4f, 30f));
            profiles.CreateFunction("Patient / Less Aggressive", Color.cyan, () => ApplyProfile(MimicBehaviorMode.AdaptiveStalker, true, false, false, true, 10f, .08f, 7f, 45f));
            // Stalking is stored as true here, but ApplySettingsToAI turns cover off for
            // RuthlessAttacker, so this profile runs without cover.
            profiles.CreateFunction("Aggressive Pursuer", Color.red, () => ApplyProfile(MimicBehaviorMode.RuthlessAttacker, true, true, false, true, 5f, .55f, 2f, 20f));
            profiles.CreateFunction("Jumpscare Focus", Color.magenta, () => ApplyProfile(MimicBehaviorMode.Jumpscare, true, false, true, true, 7f, .15f, 4f, 18f));
            // Attacks are stored as true, yet NonHostile mode forces attacks off when the settings
            // are applied; a rush chance of 0 and glitches off complete the passive setup.
            profiles.CreateFunction("Non-Hostile Observer", Color.white, () => ApplyProfile(MimicBehaviorMode.NonHostile, false, true, false, true, 9f, 0f, 4f, 30f));
        }

        private void BuildBehaviorPages(Page root)
        {
            var behavior = root.CreatePage("Behavior Tuning", Color.cyan);
            var movement = behavior.CreatePage("Stalking & Movement", Color.cyan);
            movement.CreateBool("Stalking / Cover Enabled", Color.cyan, _data.Settings.stalkingEnabled, v => { _data.Settings.stalkingEnabled = v; ApplySettingsToAI(); Save(); });
            // Each button steps the value and clamps it to a fixed range; stalk distance stays
            // within 2..25 m, so pressing increase at 25 leaves it at 25.
            movement.CreateFunction("Increase Stalk Distance (+1m)", Color.cyan, () => ChangeFloat("stalk distance", 1f, 2f, 25f, v => _data.Settings.stalkDistance = v, () => _data.Settings.stalkDistance));
            movement.CreateFunction("Decrease Stalk Distance (-1m)", Color.cyan, () => ChangeFloat("stalk distance", -1f, 2f, 25f, v => _data.Settings.stalkDistance = v, () => _data.Settings.stalkDistance));
            // The final true makes ChangeFloat log a percentage: 0.22 plus 0.05 becomes 0.27 and
            // is logged as 27%, and the value stays within 0..1.
            movement.CreateFunction("Increase Rush Chance (+5%)", Color.cyan, () => ChangeFloat("rush chance", .05f, 0f, 1f, v => _data.Settings.rushChance = v, () => _data.Settings.rushChance, true));
            movement.CreateFunction("Decrease Rush Chance (-5%)", Color.cyan, () => ChangeFloat("rush chance", -.05f, 0f, 1f, v => _data.Settings.rushChance = v, () => _data.Settings.rushChance, true));
            movement.CreateFunction("Show Movement Tuning", Color.white, () => LoggerInstance.Msg("Stalk distance=" + _data.Settings.stalkDistance.ToString("F1") + "m; rush chance=" + (_data.Settings.rushChance * 100f).ToString("F0") + "%."));

            var combat = behavior.CreatePage("Combat & Cooldowns", Color.red);
            combat.CreateBool("Close-Range Attacks Enabled", Color.red, _data.Settings.attacksEnabled, v => { _data.Settings.attacksEnabled = v; ApplySettingsToAI(); Save(); });
            // Attack cooldown is bounded to 0.5..60 s, so repeated decreases stop at half a
            // second.
            combat.CreateFunction("Faster Attacks (-0.5s cooldown)", Color.red, () => ChangeFloat("attack cooldown", -.5f, .5f, 60f, v => _data.Settings.attackCooldown = v, () => _data.Settings.attackCooldown));
            combat.CreateFunction("Slower Attacks (+0.5s cooldown)", Color.red, () => ChangeFloat("attack cooldown", .5f, .5f, 60f, v => _data.Settings.attackCooldown = v, () => _data.Settings.attackCooldown));
            // Jumpscare cooldown is bounded to 1..300 s; from 3 s a decrease gives -2, which is
            // clamped to 1.
            combat.CreateFunction("Shorter Jumpscare Cooldown (-5s)", Color.magenta, () => ChangeFloat("jumpscare cooldown", -5f, 1f, 300f, v => _data.Settings.jumpscareCooldown = v, () => _data.Settings.jumpscareCooldown));
            combat.CreateFunction("Longer Jumpscare Cooldown (+5s)", Color.magenta, () => ChangeFloat("jumpscare cooldown", 5f, 1f, 300f, v => _data.Settings.jumpscareCooldown = v, () => _data.Settings.jumpscareCooldown));
            combat.CreateFunction("Show Combat Tuning", Color.white, () => LoggerInstance.Msg("Attacks=" + _data.Settings.attacksEnabled + "; attack cooldown=" + _data.Settings.attackCooldown.ToString("F1") + "s; jumpscare cooldown=" + _data.Settings.jumpscareCooldown.ToString("F1") + "s."));

            var experimental = behavior.CreatePage("Experimental", Color.magenta);
            experimental.CreateBool("Self-Aware Mode", Color.magenta, _data.Settings.selfAwareEnabled, v => { _data.Settings.selfAwareEnabled = v; ApplySettingsToAI(); Save(); });
            experimental.CreateBool("Visual Glitches", Color.magenta, _data.Settings.visualGlitchesEnabled, v => { _data.Settings.visualGlitchesEnabled = v; ApplySettingsToAI(); Save(); });
            // Only the two experimental flags are reset; the other behavior settings stay as they
            // are.
            experimental.CreateFunction("Reset Experimental Toggles", Color.white, () => { _data.Settings.selfAwareEnabled = false; _data.Settings.visualGlitchesEnabled = false; ApplySettingsToAI(); Save(); LoggerInstance.Msg("Self-aware mode and visual glitches disabled."); });
        }

        private void BuildLearningPage(Page root)
        {
            var learning = root.CreatePage("Learning & Memory", Color.cyan);
            learning.CreateBool("Player Learning Enabled", Color.cyan, _data.Settings.learningEnabled, v => { _data.Settings.learningEnabled = v; ApplySettingsToAI(); Save(); });
            learning.CreateFunction("Show Learning Statistics", Color.white, PrintLearningStats);
            learning.CreateFunction("Save Learning & Settings", Color.green, Save);
            // Clears each learned list and the session counter but leaves the encounter data
            // alone; sessions restart from 0 and count up again on later launches.
            learning.CreateFunction("Forget Learned Movement History", Color.red, () => { _data.Learning.movementGaps.Clear(); _data.Learning.walkingBursts.Clear(); _data.Learning.pauses.Clear(); _data.Learning.turns.Clear(); _data.Learning.directionChanges.Clear(); _data.Learning.observations.Clear(); _data.Learning.sessions = 0; Save(); LoggerInstance.Msg("Mimic movement history cleared. Encounter history was preserved."); });
            // Resets all counters and the history list and blanks the last-encounter timestamp,
            // leaving movement learning untouched.
            learning.CreateFunction("Forget Encounter History", Color.red, () => { _data.Encounters.history.Clear(); _data.Encounters.totalEncounters = 0; _data.Encounters.totalRushes = 0; _data.Encounters.totalAttacks = 0; _data.Encounters.totalJumpscares = 0; _data.Encounters.lastEncounterUtc = string.Empty; Save(); LoggerInstance.Msg("Mimic encounter history cleared. Movement learning was preserved."); });
        }

        private void BuildVoicePage(Page root)
        {
            var voice = root.CreatePage("Voice & TTS", Color.cyan);
            // This toggle reconfigures only the speech bridge, not the AI.
            voice.CreateBool("Windows TTS Enabled", Color.cyan, _data.Settings.ttsEnabled, v => { _data.Settings.ttsEnabled = v; ConfigureTTS(); Save(); });
            voice.CreateFunction("List Installed Windows Speech Voices", Color.white, ListTTSVoices);
            // The 0.5..1.5 range here matches the range MimicTTS.Configure clamps to, and
            // ChangeFloat also calls ConfigureTTS, so the new pitch applies immediately.
            voice.CreateFunction("Lower Voice Pitch", Color.magenta, () => ChangeFloat("TTS pitch", -.05f, .5f, 1.5f, v => _data.Settings.ttsPitch = v, () => _data.Settings.ttsPitch));
            voice.CreateFunction("Raise Voice Pitch", Color.magenta, () => ChangeFloat("TTS pitch", .05f, .5f, 1.5f, v => _data.Settings.ttsPitch = v, () => _data.Settings.ttsPitch));
            voice.CreateFunction("Lower Voice Frequency", Color.magenta, () => ChangeFloat("TTS frequency", -.05f, 0f, 1f, v => _data.Settings.ttsFrequency = v, () => _data.Settings.ttsFrequency));
            voice.CreateFunction("Raise Voice Frequency", Color.magenta, () => ChangeFloat("TTS frequency", .05f, 0f, 1f, v => _data.Settings.ttsFrequency = v, () => _data.Settings.ttsFrequency));
            // Because of short-circuit order, Speak is not attempted when TTS is missing or
            // disabled; all three failure cases log the same warning.
            voice.CreateFunction("Test Windows TTS", Color.green, () => { if (_tts == null || !_data.Settings.ttsEnabled || !_tts.Speak("Mimic voice test.")) LoggerInstance.Warning("TTS test failed. Enable TTS and check Windows SAPI and the default audio output."); });
            voice.CreateFunction("TTS Routing Note", Color.white, () => LoggerInstance.Msg("This version uses Windows default audio output; speech is not yet spatially positioned at the bot."));
        }

        private void BuildDiagnosticsPage(Page root)
        {
            var diagnostics = root.CreatePage("Diagnostics & Tools", Color.white);
            diagnostics.CreateFunction("Refresh Existing Doppel Bots", Color.white, () => _ai?.RefreshBots());
            diagnostics.CreateFunction("Show Encounter Counts", Color.white, () => LoggerInstance.Msg("Encounters=" + _data.Encounters.totalEncounters + ", rushes=" + _data.Encounters.totalRushes + ", attacks=" + _data.Encounters.totalAttacks + ", jumpscares=" + _data.Encounters.totalJumpscares));
            diagnostics.CreateFunction("Print Data Directory", Color.white, () => LoggerInstance.Msg("Mimic data path: " + _data.DirectoryPath));
            diagnostics.CreateFunction("Print Current Settings", Color.white, PrintSettings);
            diagnostics.CreateFunction("Save All JSON Files", Color.green, Save);
            // Unlike the reapply button on the AI Control page, this one does not save.
            diagnostics.CreateFunction("Reapply Settings to AI", Color.cyan, ApplySettingsToAI);
        }

        /// <summary>
        /// Always enables the AI; self-aware mode and the TTS settings keep their current values.
        /// </summary>
        private void ApplyProfile(MimicBehaviorMode mode, bool stalking, bool attacks, bool glitches, bool learning, float stalkDistance, float rushChance, float attackCooldown, float jumpscareCooldown)
        {
            var s = _data.Settings;
            s.behaviorMode = mode; s.enabled = true; s.stalkingEnabled = stalking; s.attacksEnabled = attacks; s.visualGlitchesEnabled = glitches; s.learningEnabled = learning;
            s.stalkDistance = stalkDistance; s.rushChance = rushChance; s.attackCooldown = attackCooldown; s.jumpscareCooldown = jumpscareCooldown;
            ApplySettingsToAI(); Save(); LoggerInstance.Msg("Applied Mimic profile: " + mode + ". Review the Behavior Tuning pages to customize it.");
        }

        /// <summary>
        /// Shared by every step button: reads the value through getter, adds delta, clamps it to
        /// min..max and writes it through setter, then clamps the whole settings object, pushes the
        /// settings to the AI and TTS, and saves. The logged value is the one computed here, not
        /// one re-read after ClampValues.
        /// </summary>
        private void ChangeFloat(string label, float delta, float min, float max, Action<float> setter, Func<float> getter, bool percent = false)
        {
            if (_data == null) return;
            float value = Mathf.Clamp(getter() + delta, min, max);
            setter(value);
            _data.Settings.ClampValues();
            ApplySettingsToAI();
            ConfigureTTS();
            Save();
            LoggerInstance.Msg("Mimic " + label + " set to " + (percent ? (value * 100f).ToString("F0") + "%" : value.ToString("F2")) + ".");
        }

        private void PrintLearningStats()
        {
            var l = _data.Learning;
            LoggerInstance.Msg("Mimic learning: sessions=" + l.sessions + ", average movement speed=" + l.AverageSpeed().ToString("F2") + ", average pause=" + l.AveragePause().ToString("F2") + "s, average turn=" + l.AverageTurn().ToString("F1") + " degrees, movement samples=" + l.walkingBursts.Count + ", observations=" + l.observations.Count + ". Data: " + _data.DirectoryPath);
        }

        private void PrintSettings()
        {
            var s = _data.Settings;
            LoggerInstance.Msg("Mimic settings: enabled=" + s.enabled + ", mode=" + s.behaviorMode + ", stalking=" + s.stalkingEnabled + ", attacks=" + s.attacksEnabled + ", selfAware=" + s.selfAwareEnabled + ", visualGlitches=" + s.visualGlitchesEnabled + ", learning=" + s.learningEnabled + ", stalkDistance=" + s.stalkDistance.ToString("F1") + ", rushChance=" + (s.rushChance * 100f).ToString("F0") + "%, attackCooldown=" + s.attackCooldown.ToString("F1") + "s, jumpscareCooldown=" + s.jumpscareCooldown.ToString("F1") + "s, TTS=" + s.ttsEnabled + ".");
        }

        private void ApplySettingsToAI()
        {
            if (_ai == null || _data == null) return;
            var s = _data.Settings;
            s.ClampValues();
            // The whole settings object goes in first, together with the learning and encounter
            // data, and the derived switches follow.
            _ai.Configure(s, _data.Learning, _data.Encounters);
            // Attacks run only if they are enabled and the mode is neither NonHostile nor
            // Jumpscare; for example, AdaptiveStalker with attacks on gives true, and Jumpscare
            // with attacks on gives false.
            bool attack = s.attacksEnabled && s.behaviorMode != MimicBehaviorMode.NonHostile && s.behaviorMode != MimicBehaviorMode.Jumpscare;
            // Cover is off under RuthlessAttacker whatever the stalking toggle says.
            bool cover = s.stalkingEnabled && s.behaviorMode != MimicBehaviorMode.RuthlessAttacker;
            _ai.SetEnabled(s.enabled);
            _ai.SetCoverEnabled(cover);
            _ai.SetAttacksEnabled(attack);
            _ai.SetSelfAware(s.selfAwareEnabled);
            _ai.SetVisualGlitches(s.visualGlitchesEnabled);
        }

        private void ConfigureTTS()
        {
            if (_tts != null && _data != null) _tts.Configure(_data.Settings.ttsEnabled, _data.Settings.ttsPitch, _data.Settings.ttsFrequency);
        }

        private void ListTTSVoices()
        {
            if (_tts == null) return;
            var voices = _tts.GetInstalledVoices();
            if (voices.Count == 0) { LoggerInstance.Warning("No installed Windows SAPI voices were returned, or SAPI enumeration failed."); return; }
            LoggerInstance.Msg("===== INSTALLED WINDOWS SPEECH VOICES =====");
            for (int i = 0; i < voices.Count; i++) LoggerInstance.Msg(i.ToString() + ": " + voices[i]);
            LoggerInstance.Msg("===========================================");
        }

        private void Save()
        {
            if (_data == null) return;
            // Clamping before SaveAll keeps out-of-range values from being written to disk.
            _data.Settings.ClampValues();
            _data.SaveAll();
        }

        /// <summary>
        /// Only the scene name is passed to the AI; the build index is not.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName) => _ai?.NotifySceneLoaded(sceneName);

        public override void OnUpdate()
        {
            _ai?.Update();
            // Unscaled time keeps the 30-second autosave interval running even when the game's
            // time scale is slowed or paused.
            if (_data != null && Time.unscaledTime >= _nextSaveAt) { _nextSaveAt = Time.unscaledTime + 30f; Save(); }
        }

        public override void OnDeinitializeMelon()
        {
            // Saves first, while _data is still set. The fields are nulled afterwards, so
            // OnUpdate, Save and the apply helpers do nothing if they are called later.
            Save();
            _ai?.Dispose();
            _tts?.Dispose();
            _ai = null; _tts = null; _data = null;
            LoggerInstance.Msg("Mimic Mod shut down.");
        }
    }
}
