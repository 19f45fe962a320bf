/*
 * Runs the mod end to end. Each test opens a disposable Session, may seed JSON files in its data
 * folder, and starts the mod with bots at given positions. From then on it acts only as a player
 * would, setting and pressing menu paths and stepping frames. Results are read back from bot modes
 * and goals, the log text and the JSON files in the data folder. Timing checks are made in frame
 * counts or in differences of Time.time, which the host sets.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;
using Xunit;

namespace MimicMod.Tests
{
    /// <summary>One test a job, through the mod as the host starts it and the player's menu.</summary>
    public class JobTests
    {
        /// <summary>
        /// Menu paths name each page from the root, joined with " &gt; ". This is the form
        /// Program's menu listing prints and that Host.Set and Press take.
        /// </summary>
        private const string Enabled = "Mimic > AI Control > Mimic AI Enabled";
        private const string Mode = "Mimic > AI Control > Behavior Mode";
        /// <summary>
        /// The tests put bots at positive z, so this facing turns the player's view away from them.
        /// </summary>
        private static readonly Vector3 AwayFromBots = new(0f, 0f, -1f);

        [Fact]
        public void Load_CreatesFilesFallsBackClampsAndCountsSessions()
        {
            using var s = new Session();
            // DataFile("x") is used only for its folder, which is created here so that the seed
            // files exist before Start reads them.
            Directory.CreateDirectory(Path.GetDirectoryName(s.DataFile("x")));
            // The out-of-range seeds must come back clamped: 99 to the 25 m cap and −1 to 0.
            File.WriteAllText(s.DataFile("MimicSettings.json"), "{\"stalkDistance\": 99, \"rushChance\": -1}");
            // A malformed learning file must be logged and replaced, and a literal null encounters
            // file must load as zero counts; neither may stop Start.
            File.WriteAllText(s.DataFile("MimicLearning.json"), "{ broken");
            File.WriteAllText(s.DataFile("MimicEncounters.json"), "null");
            s.Start();

            // All four files must exist after Start, including MimicBrain.json, which was never
            // seeded.
            foreach (var name in new[] { "MimicSettings.json", "MimicLearning.json", "MimicEncounters.json", "MimicBrain.json" })
                Assert.True(File.Exists(s.DataFile(name)), name);
            Assert.Equal(25f, s.Setting("stalkDistance"));
            Assert.Equal(0f, s.Setting("rushChance"));
            Assert.Contains("Could not load MimicLearning.json", s.Log);
            Assert.Equal(0, s.Read("MimicEncounters.json").GetProperty("totalEncounters").GetInt32());

            // Each run is counted when it ends. The first Quit saves sessions 1, and Restart over
            // the same folder followed by Quit saves 2, so the count carries through the file.
            s.Host.Quit();
            Assert.Equal(1, s.Read("MimicLearning.json").GetProperty("sessions").GetInt32());
            s.Restart();
            s.Host.Quit();
            Assert.Equal(2, s.Read("MimicLearning.json").GetProperty("sessions").GetInt32());
        }

        [Fact]
        public void Menu_HoldsEveryPageOnce()
        {
            using var s = new Session();
            s.Start();
            foreach (var page in new[] { "AI Control > Quick Profiles", "Behavior Tuning > Stalking & Movement", "Behavior Tuning > Combat & Cooldowns",
                "Behavior Tuning > Experimental", "Learning & Memory", "Voice & TTS", "Diagnostics & Tools" })
                Assert.IsType<Page>(s.Host.Find("Mimic > " + page));

            // A second OnLateInitializeMelon must not build the menu again. Root keeps its one
            // Mimic page, and that page keeps its five sections: AI Control, Behavior Tuning,
            // Learning & Memory, Voice & TTS and Diagnostics & Tools.
            s.Host.Mod.OnLateInitializeMelon();
            Assert.Single(Page.Root.Elements);
            Assert.Equal(5, ((Page)s.Host.Find("Mimic")).Elements.Count);
        }

        [Fact]
        public void AiSwitch_FindsBotsAndParksThemInStand()
        {
            using var s = new Session();
            // Start returns the bots it placed, in order, and the assertions index them directly.
            var bots = s.Start(new Vector3(-4f, 0f, 12f), new Vector3(5f, 0f, 15f));
            s.Host.Set(Enabled, "true");
            s.Host.Frames(10);
            Assert.Contains("Mimic found 2 existing Doppel bot(s).", s.Log);
            // Ending the expected text with NewLine checks that nothing else follows the message
            // on its line.
            Assert.Contains("[Mimic] Mimic AI enabled." + System.Environment.NewLine, s.Log);
            Assert.All(bots, bot => Assert.NotEqual(BotMode.Stand, bot.mode));
            Assert.DoesNotContain("close-range Doppel combat active", s.Log);

            // Turning the switch off must park every bot in Stand at once, without stepping any
            // frames.
            s.Host.Set(Enabled, "false");
            Assert.All(bots, bot => Assert.Equal(BotMode.Stand, bot.mode));
        }

        [Fact]
        public void NonHostile_Wanders()
        {
            using var s = new Session();
            var bot = s.Start(new Vector3(0f, 0f, 6f))[0];
            // The mode is set before the switch, so the bot is never driven in the default mode.
            s.Host.Set(Mode, "NonHostile");
            s.Host.Set(Enabled, "true");
            s.Host.Frames(10);
            Assert.Equal(BotMode.Wander, bot.mode);
        }

        [Fact]
        public void RuthlessAttacker_RushesThenWindsUpBeforeFists()
        {
            using var s = new Session();
            var bot = s.Start(new Vector3(0f, 0f, 10f))[0];
            s.Host.Set(Mode, "RuthlessAttacker");
            s.Host.Set(Enabled, "true");
            s.Host.Frames(10);
            // From 10 m the ruthless mode must rush, which the bot shows as Run.
            Assert.Equal(BotMode.Run, bot.mode);

            // Moving the bot to 1 m must bring a Stand wind-up before Fists. standAt keeps the
            // first Stand frame through ??=, and the loop stops at the first Fists or after 20
            // frames.
            bot.transform.position = new Vector3(0f, 0f, 1f);
            float? standAt = null, fistsAt = null;
            for (int i = 0; i < 20 && fistsAt == null; i++)
            {
                s.Host.Frames(1);
                if (bot.mode == BotMode.Stand) standAt ??= Time.time;
                if (bot.mode == BotMode.Fists) fistsAt = Time.time;
            }
            Assert.NotNull(standAt);
            Assert.NotNull(fistsAt);
            // The wind-up must last between 0.55 and 1 second of Time.time, and the attack must be
            // counted exactly once in the saved encounters.
            Assert.InRange(fistsAt.Value - standAt.Value, 0.55f, 1f);
            Assert.Equal(1, s.Saved("MimicEncounters.json").GetProperty("totalAttacks").GetInt32());
        }

        [Fact]
        public void Jumpscare_FiresOncePerCooldownWhenWatchedClose()
        {
            using var s = new Session();
            // The bot is placed straight ahead of the player's side at 3 m, close enough for a
            // jumpscare.
            s.Start(new Vector3(0f, 0f, 3f));
            s.Host.Set(Mode, "Jumpscare");
            s.Host.Set(Enabled, "true");
            // The first 100 frames must give exactly one jumpscare, and 210 more frames exactly
            // one more, so repeats are held off by the cooldown and not suppressed for good.
            s.Host.Frames(100);
            Assert.Equal(1, s.Saved("MimicEncounters.json").GetProperty("totalJumpscares").GetInt32());
            s.Host.Frames(210);
            Assert.Equal(2, s.Saved("MimicEncounters.json").GetProperty("totalJumpscares").GetInt32());
        }

        [Fact]
        public void AdaptiveStalker_WithFullRushChanceRushesFromBeyondStalkDistance()
        {
            using var s = new Session();
            var bot = s.Start(new Vector3(0f, 0f, 12f))[0];
            // With the player turned away and the bot at 12 m, it is beyond the 7 m fallback stalk
            // distance that the DataManager rule test shows.
            s.Host.Player.forward = AwayFromBots;
            // Sixteen +5% steps add 0.8, which the test counts on to reach the 1.0 clamp.
            s.Press("Mimic > Behavior Tuning > Stalking & Movement > Increase Rush Chance (+5%)", 16);
            s.Host.Set(Enabled, "true");
            // rushed collects over all ten frames, since the bot may leave Run after rushing.
            // Exactly one rush must be counted.
            bool rushed = false;
            for (int i = 0; i < 10; i++)
            {
                s.Host.Frames(1);
                rushed |= bot.mode == BotMode.Run;
            }
            Assert.True(rushed);
            Assert.Equal(1, s.Saved("MimicEncounters.json").GetProperty("totalRushes").GetInt32());
        }

        [Fact]
        public void QuickProfile_SetsAndSavesAllItsValues()
        {
            using var s = new Session();
            s.Start();
            // Pressing a profile must save at once, since the file is read with no save press or
            // frames in between.
            s.Host.Press("Mimic > AI Control > Quick Profiles > Aggressive Pursuer");
            var saved = s.Read("MimicSettings.json");
            Assert.Equal((int)MimicBehaviorMode.RuthlessAttacker, saved.GetProperty("behaviorMode").GetInt32());
            Assert.True(saved.GetProperty("enabled").GetBoolean());
            Assert.True(saved.GetProperty("attacksEnabled").GetBoolean());
            Assert.False(saved.GetProperty("visualGlitchesEnabled").GetBoolean());
            Assert.Equal(5f, saved.GetProperty("stalkDistance").GetSingle());
            Assert.Equal(.55f, saved.GetProperty("rushChance").GetSingle());
            Assert.Equal(2f, saved.GetProperty("attackCooldown").GetSingle());
            Assert.Equal(20f, saved.GetProperty("jumpscareCooldown").GetSingle());
        }

        [Fact]
        public void Tuning_StepsStopAtTheirLimits()
        {
            using var s = new Session();
            s.Start();
            // The asserted results below equal the limits that ClampValues keeps in RuleTests, so
            // each menu step must clamp its value the same way loading does.
            s.Press("Mimic > Behavior Tuning > Stalking & Movement > Increase Stalk Distance (+1m)", 20);
            s.Press("Mimic > Behavior Tuning > Stalking & Movement > Decrease Rush Chance (-5%)", 6);
            s.Press("Mimic > Behavior Tuning > Combat & Cooldowns > Faster Attacks (-0.5s cooldown)", 8);
            s.Press("Mimic > Behavior Tuning > Combat & Cooldowns > Longer Jumpscare Cooldown (+5s)", 60);
            Assert.Equal(25f, s.Setting("stalkDistance"));
            Assert.Equal(0f, s.Setting("rushChance"));
            Assert.Equal(.5f, s.Setting("attackCooldown"));
            Assert.Equal(300f, s.Setting("jumpscareCooldown"));

            s.Host.Press("Mimic > Behavior Tuning > Stalking & Movement > Show Movement Tuning");
            // The report must print the stalk distance with one decimal and the rush chance as a
            // whole percent.
            Assert.Contains("Stalk distance=25.0m; rush chance=0%.", s.Log);
        }

        [Fact]
        public void SelfAware_FreezesWhileWatchedThenInvestigatesWhereThePlayerWasSeen()
        {
            using var s = new Session();
            Directory.CreateDirectory(Path.GetDirectoryName(s.DataFile("x")));
            // Seeding selfAwareDistance 30 puts both bots, about 10 m and 25 m from the origin,
            // inside self-aware range. Both must stand still.
            File.WriteAllText(s.DataFile("MimicSettings.json"), "{\"selfAwareDistance\": 30}");
            var bots = s.Start(new Vector3(0f, 0f, 10f), new Vector3(3f, 0f, 25f));
            var bot = bots[0];
            s.Host.Set("Mimic > Behavior Tuning > Experimental > Self-Aware Mode", "true");
            s.Host.Set(Enabled, "true");
            s.Host.Frames(10);
            Assert.Equal(BotMode.Stand, bot.mode);
            Assert.Equal(BotMode.Stand, bots[1].mode);

            // The player's position is saved before it moves. Once the player is elsewhere and
            // turned away, the bot must take that old position as its goal and switch to Brain.
            var lastSeen = s.Host.Player.position;
            s.Host.Player.position = new Vector3(3f, 1.6f, 0f);
            s.Host.Player.forward = AwayFromBots;
            s.Host.Frames(5);
            Assert.Equal(lastSeen, bot.goal);
            Assert.Equal(BotMode.Brain, bot.mode);
        }

        [Fact]
        public void VisualGlitches_HideRenderersThatComeBackAndResetTurnsThemOff()
        {
            using var s = new Session();
            var bot = s.Start(new Vector3(0f, 0f, 10f))[0];
            // Single also checks that the bot carries exactly one renderer.
            var renderer = bot.GetComponentsInChildren<Renderer>(true).Single();
            s.Host.Set("Mimic > Behavior Tuning > Experimental > Visual Glitches", "true");
            s.Host.Set(Enabled, "true");
            // A glitch must hide the renderer on the first frame and show it again two frames
            // later.
            s.Host.Frames(1);
            Assert.False(renderer.enabled);
            s.Host.Frames(2);
            Assert.True(renderer.enabled);

            // Self-Aware is turned on first so that the reset has two toggles to clear, and both
            // must be saved as false.
            s.Host.Set("Mimic > Behavior Tuning > Experimental > Self-Aware Mode", "true");
            s.Host.Press("Mimic > Behavior Tuning > Experimental > Reset Experimental Toggles");
            var saved = s.Read("MimicSettings.json");
            Assert.False(saved.GetProperty("selfAwareEnabled").GetBoolean());
            Assert.False(saved.GetProperty("visualGlitchesEnabled").GetBoolean());
        }

        [Fact]
        public void Learning_ObservesMovesAndPausesAndForgetsEachHistoryApart()
        {
            using var s = new Session();
            // NonHostile keeps the bot from acting on the player while movement is learned.
            s.Start(new Vector3(0f, 0f, 15f));
            s.Host.Set(Mode, "NonHostile");
            s.Host.Set(Enabled, "true");
            WalkThenPause(s);
            s.Host.Press("Mimic > Learning & Memory > Save Learning & Settings");
            var learned = s.Read("MimicLearning.json");
            Assert.NotEmpty(learned.GetProperty("walkingBursts").EnumerateArray());
            Assert.NotEmpty(learned.GetProperty("pauses").EnumerateArray());
            Assert.Contains(learned.GetProperty("observations").EnumerateArray(), o => o.GetString().StartsWith("move-start:"));
            s.Host.Press("Mimic > Learning & Memory > Show Learning Statistics");
            Assert.Contains("Mimic learning: sessions=1, average movement speed=", s.Log);

            // Each forget command must clear only its own history. Movement bursts go while the
            // one encounter stays, and then encounters reset to 0 while the newly walked bursts
            // stay.
            s.Host.Press("Mimic > Learning & Memory > Forget Learned Movement History");
            Assert.Empty(s.Read("MimicLearning.json").GetProperty("walkingBursts").EnumerateArray());
            Assert.Equal(1, s.Read("MimicEncounters.json").GetProperty("totalEncounters").GetInt32());

            WalkThenPause(s);
            s.Host.Press("Mimic > Learning & Memory > Forget Encounter History");
            Assert.Equal(0, s.Read("MimicEncounters.json").GetProperty("totalEncounters").GetInt32());
            Assert.NotEmpty(s.Read("MimicLearning.json").GetProperty("walkingBursts").EnumerateArray());
        }

        /// <summary>
        /// Twenty frames of 0.2 m steps move the player 4 m along x. Twenty still frames then end
        /// the walk, giving a walking burst and a pause to learn.
        /// </summary>
        private static void WalkThenPause(Session s)
        {
            for (int i = 0; i < 20; i++)
            {
                s.Host.Player.position += new Vector3(0.2f, 0f, 0f);
                s.Host.Frames(1);
            }
            s.Host.Frames(20);
        }

        [Fact]
        public void Encounters_AreRecordedOnceUntilTheBotLeavesBeyond25m()
        {
            using var s = new Session();
            var bot = s.Start(new Vector3(0f, 0f, 15f))[0];
            s.Host.Set(Mode, "NonHostile");
            s.Host.Set(Enabled, "true");
            // At z = 15 the first encounter is recorded. The moves to 22 and back to 15 stay
            // within 25 m and add none, 30 leaves, and the last 15 records the second, for a total
            // of 2.
            foreach (var z in new[] { 15f, 22f, 15f, 30f, 15f })
            {
                bot.transform.position = new Vector3(0f, 0f, z);
                s.Host.Frames(5);
            }
            Assert.Equal(2, s.Saved("MimicEncounters.json").GetProperty("totalEncounters").GetInt32());
            s.Host.Press("Mimic > Diagnostics & Tools > Show Encounter Counts");
            Assert.Contains("Encounters=2, rushes=0, attacks=0, jumpscares=0", s.Log);
        }

        [Fact]
        public void Cover_GoalIsHiddenFromThePlayerBehindABox()
        {
            using var s = new Session();
            // The box spans x −1 to 1, y 0 to 3 and z 1.75 to 2.25.
            Physics.AddBox(new Vector3(0f, 1.5f, 2f), new Vector3(2f, 3f, 0.5f));
            var bot = s.Start(new Vector3(0f, 0f, 8f))[0];
            s.Host.Player.forward = AwayFromBots;
            s.Host.Set(Enabled, "true");
            // Frames are stepped one at a time until the cover message appears, for at most 40.
            for (int i = 0; i < 40 && !s.Log.Contains("assigned physics-tested cover goal"); i++) s.Host.Frames(1);

            Assert.Contains("Mimic: assigned physics-tested cover goal to 1 bot(s).", s.Log);
            // The goal counts as hidden when a ray from 1.1 m above it, aimed at a point 1 m above
            // the player, hits a box before reaching the player.
            var eyes = bot.goal + Vector3.up * 1.1f;
            var toPlayer = s.Host.Player.position + Vector3.up - eyes;
            // ~0 selects all layers.
            Assert.True(Physics.Raycast(eyes, toPlayer, out _, toPlayer.magnitude, ~0, QueryTriggerInteraction.Ignore));
            Assert.Contains(s.Saved("MimicEncounters.json").GetProperty("history").EnumerateArray(), e => e.GetProperty("eventType").GetString() == "cover");
        }

        [Fact]
        public void Voice_TestWarnsWhenOffAndPitchStopsAtItsLimits()
        {
            using var s = new Session();
            s.Start();
            // The voice test is pressed without the test turning voice output on, and it must log
            // a warning.
            s.Host.Press("Mimic > Voice & TTS > Test Windows TTS");
            Assert.Contains("[Warning] TTS test failed.", s.Log);

            // Twenty raises and thirty lowers both overrun the 0.5–1.5 pitch range, so the saved
            // value must sit at each end in turn.
            s.Press("Mimic > Voice & TTS > Raise Voice Pitch", 20);
            Assert.Equal(1.5f, s.Setting("ttsPitch"));
            s.Press("Mimic > Voice & TTS > Lower Voice Pitch", 30);
            Assert.Equal(.5f, s.Setting("ttsPitch"));
            // The private _tts field is read by reflection to check that the new pitch reached the
            // voice object and not only the settings. Renaming that field breaks this line.
            var voice = (MimicTTS)typeof(Mod).GetField("_tts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.Host.Mod);
            Assert.Equal(.5f, voice.Pitch);
            // Thirty raises must stop the frequency at its cap of 1.
            s.Press("Mimic > Voice & TTS > Raise Voice Frequency", 30);
            Assert.Equal(1f, s.Setting("ttsFrequency"));
        }

        [Fact]
        public void Diagnostics_SaveAllWritesWhatTheMenuChanged()
        {
            using var s = new Session();
            s.Start();
            s.Host.Set(Mode, "Jumpscare");
            // Every file in the data folder is deleted, so Save All must rewrite them from memory.
            // The mode set through the menu must appear in both the settings file and the brain
            // file.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(s.DataFile("x")))) File.Delete(file);
            s.Host.Press("Mimic > Diagnostics & Tools > Save All JSON Files");
            Assert.Equal((int)MimicBehaviorMode.Jumpscare, s.Read("MimicSettings.json").GetProperty("behaviorMode").GetInt32());
            Assert.Equal("Jumpscare", s.Read("MimicBrain.json").GetProperty("mode").GetString());

            s.Host.Press("Mimic > Diagnostics & Tools > Print Current Settings");
            s.Host.Press("Mimic > Diagnostics & Tools > Print Data Directory");
            // The settings dump must show the mode by name and enabled as False.
            Assert.Contains("Mimic settings: enabled=False, mode=Jumpscare,", s.Log);
            Assert.Contains("Mimic data path: " + Path.GetDirectoryName(s.DataFile("x")), s.Log);
        }

        [Fact]
        public void Lifecycle_SceneLoadRefreshesBotsAutosavesAndShutdownParks()
        {
            using var s = new Session();
            var first = s.Start(new Vector3(0f, 0f, 12f))[0];
            s.Host.Set(Enabled, "true");
            s.Host.Frames(5);
            var late = s.Host.AddBot(new Vector3(3f, 0f, 12f));
            // The bot added after Start must be picked up after the scene-load call and leave
            // Stand within six frames.
            s.Host.Mod.OnSceneWasLoaded(1, "NextScene");
            s.Host.Frames(6);
            Assert.Contains("Mimic detected level load/reload ('NextScene')", s.Log);
            Assert.NotEqual(BotMode.Stand, late.mode);

            // After the settings file is deleted, it must still be missing 280 frames later and be
            // back 30 frames after that. This places the next autosave inside that window.
            File.Delete(s.DataFile("MimicSettings.json"));
            s.Host.Frames(280);
            Assert.False(File.Exists(s.DataFile("MimicSettings.json")));
            s.Host.Frames(30);
            Assert.True(File.Exists(s.DataFile("MimicSettings.json")));

            // Quit must save learning again and park every bot in Stand, the late one too.
            File.Delete(s.DataFile("MimicLearning.json"));
            s.Host.Quit();
            Assert.True(File.Exists(s.DataFile("MimicLearning.json")));
            Assert.Equal(BotMode.Stand, first.mode);
            Assert.Equal(BotMode.Stand, late.mode);
            Assert.Contains("Mimic Mod shut down.", s.Log);
        }
    }
}
