using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace MimicMod;

/// <summary>
/// Bridges settings/learning/encounters to Doppel bot mode + movement hints.
/// Controls modes, goals, rendering — does NOT replace Doppel's own AI loop.
/// </summary>
internal sealed partial class MimicAI : IDisposable
{
    private readonly MelonLogger.Instance _log;
    private MimicSettings _settings = new();
    private MimicLearning? _learning;
    private MimicEncounters? _encounters;

    private readonly ArrayList _bots = new();
    private readonly Dictionary<object, BotRuntime> _runtime = new();
    private readonly List<GameObject> _goalObjects = new();
    private readonly Dictionary<object, GameObject> _goalMarkers = new();
    private float _nextJumpscareAt;
    private float _nextLearningSampleAt;

    private Type? _managerType;
    private PropertyInfo? _allProperty;
    private bool _enabled;
    private bool _selfAware;
    private bool _coverEnabled = true;
    private bool _attacksEnabled = true;
    private bool _visualGlitches;
    private bool _disposed;
    private bool _coverWarningLogged;

    private float _nextRefresh;
    private float _nextDecision;
    private float _nextGlitch;
    private float _sceneRefreshUntil;
    private int _decision;

    private const BindingFlags Flags =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
        BindingFlags.Static;

    internal const float AttackRange = 2.15f;
    private const float AttackWindup = 0.55f;
    private const float CoverRadius = 5.5f;

    public MimicAI(MelonLogger.Instance logger)
    {
        _log = logger;
        ResolveDoppel();
    }

    public void NotifySceneLoaded(string sceneName)
    {
        // Bot objects, runtimes and goal markers all belong to the previous scene. The type lookup
        // is reset too, so ResolveDoppel searches the loaded assemblies again.
        _bots.Clear();
        _runtime.Clear();
        _goalMarkers.Clear();
        // Markers are destroyed explicitly here, because they served bots of the previous scene.
        for (int i = 0; i < _goalObjects.Count; i++)
        {
            try { if (_goalObjects[i] != null) UnityEngine.Object.Destroy(_goalObjects[i]); } catch { }
        }
        _goalObjects.Clear();
        // Clearing the cache makes the next refresh resolve BotManager again.
        _managerType = null;
        _allProperty = null;
        _nextRefresh = 0f;
        _nextDecision = 0f;
        _nextLearningSampleAt = 0f;
        // Bots may spawn some time after a load, so for 30 s refreshes retry every second instead
        // of every 8 s.
        _sceneRefreshUntil = Time.time + 30f;

        _log.Msg($"Mimic detected level load/reload ('{sceneName ?? "unknown"}'); refreshing Doppel bots.");
    }

    public void Configure(MimicSettings settings, MimicLearning? learning, MimicEncounters? encounters)
    {
        _settings = settings ?? new MimicSettings();
        _settings.ClampValues();
        _learning = learning;
        _encounters = encounters;

        _selfAware = _settings.selfAwareEnabled;
        _coverEnabled = _settings.stalkingEnabled;
        // NonHostile and Jumpscare modes never attack, whatever attacksEnabled says.
        _attacksEnabled = _settings.attacksEnabled &&
                          _settings.behaviorMode != MimicBehaviorMode.NonHostile &&
                          _settings.behaviorMode != MimicBehaviorMode.Jumpscare;
        // Jumpscare mode always turns glitches on.
        _visualGlitches = _settings.visualGlitchesEnabled ||
                          _settings.behaviorMode == MimicBehaviorMode.Jumpscare;
        _pathfindingEnabled = _settings.pathfindingEnabled;
        _pathRefreshInterval = _settings.pathRefreshInterval;
        _obstacleClearance = _settings.obstacleClearance;
        _waypointReachDistance = _settings.waypointReachDistance;
    }

    public void SetEnabled(bool enabled)
    {
        if (_enabled == enabled) return;
        _enabled = enabled;

        // Enabling refreshes right away and delays the first decision by 0.5 s.
        if (!enabled)
        {
            RestoreBots();
        }
        else
        {
            _nextRefresh = 0f;
            _sceneRefreshUntil = Time.time + 30f;
            RefreshBots();
            _nextDecision = Time.time + 0.5f;
        }

        _log.Msg("Mimic AI " + (enabled ? "enabled." : "disabled."));
    }

    public void SetSelfAware(bool enabled)
    {
        _selfAware = enabled;
        _log.Msg("Experimental self-aware behavior " + (enabled ? "enabled." : "disabled."));
    }

    public void SetCoverEnabled(bool enabled)
    {
        _coverEnabled = enabled;
        _log.Msg("Cover seeking and stalking " + (enabled ? "enabled." : "disabled."));
    }

    public void SetAttacksEnabled(bool enabled)
    {
        _attacksEnabled = enabled;
        _log.Msg("Close-range attacks " + (enabled ? "enabled." : "disabled."));
    }

    public void SetVisualGlitches(bool enabled)
    {
        _visualGlitches = enabled;
        if (!enabled) RestoreAllFlickers();
        _log.Msg("Visual glitches " + (enabled ? "enabled." : "disabled."));
    }

    public void RefreshBots()
    {
        RefreshBots(true);
    }

    private void RefreshBots(bool logResult)
    {
        ResolveDoppel();
        _bots.Clear();
        if (_allProperty == null)
        {
            if (logResult) _log.Warning("Doppel BotManager.All was not found. Ensure Doppel is installed and loaded.");
            return;
        }

        try
        {
            if (_allProperty.GetValue(null, null) is IEnumerable all)
            {
                foreach (object bot in all)
                {
                    if (bot == null) continue;
                    _bots.Add(bot);
                    if (!_runtime.ContainsKey(bot)) _runtime[bot] = new BotRuntime();
                }
            }
            List<object>? stale = null;
            // Stale keys are gathered first and removed after the loop, because removing from a
            // Dictionary during foreach throws.
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating its keys throws.
            foreach (object key in _runtime.Keys)
            {
                bool found = false;
                // Matches by reference or by Equals, so wrapper objects that compare equal keep
                // their runtime state.
                for (int i = 0; i < _bots.Count; i++)
                {
                    // Both identity and Equals are checked so the lookup works whether or not the
                    // bot type overrides equality.
                    if (object.ReferenceEquals(key, _bots[i]) || object.Equals(key, _bots[i]))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    stale ??= new List<object>();
                    stale.Add(key);
                }
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++) _runtime.Remove(stale[i]);
            }
            if (logResult) _log.Msg($"Mimic found {_bots.Count} existing Doppel bot(s).");
        }
        catch (Exception ex)
        {
            if (logResult) _log.Error("Doppel bot refresh failed: " + ex.Message);
        }
    }

    private void ResolveDoppel()
    {
        // The search runs only while nothing has been found. Once the type and property are found,
        // the assembly scan is skipped.
        // Lookups are cached only on success. Until Doppel is found, every refresh scans all
        // loaded assemblies again.
        if (_managerType != null && _allProperty != null) return;

        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            // An assembly that throws during type lookup is skipped rather than aborting the
            // search.
            try
            {
                Type? t = asm.GetType(
                    "ThirdEyeBonelabMod.Bots.BotManager", false);
                if (t == null) continue;

                _managerType = t;
                // Flags includes Static because All is read with a null instance in RefreshBots.
                _allProperty = t.GetProperty("All", Flags);
                break;
            }
            catch { }
        }
    }

    public void Update()
    {
        if (_disposed) return;

        // Flicker restores run before the enabled check so that renderers hidden by a flicker come
        // back even while the AI is off.
        // Flicker restores run even while disabled, so renderers hidden before disabling still
        // reappear.
        UpdateFlickerRestores();
        if (!_enabled) return;

        if (Time.time >= _nextRefresh)
        {
            // For up to 30 s after a scene load or enable, bots are polled every second because
            // the other mod may spawn them late. The first non-empty result ends the fast polling
            // and falls back to every 8 s.
            // Fast retries end as soon as any bot is found.
            bool fastPolling = Time.time < _sceneRefreshUntil;
            _nextRefresh = Time.time + (fastPolling ? 1.0f : 8f);
            RefreshBots(false);
            if (_bots.Count > 0) { _sceneRefreshUntil = 0f; _nextRefresh = Time.time + 8f; }
        }

        if (_visualGlitches && Time.time >= _nextGlitch)
        {
            _nextGlitch = Time.time + UnityEngine.Random.Range(8f, 18f);
            TryStartRandomFlicker();
        }

        // Decisions run at most every 0.35 s. With no bots, nothing below runs, including learning
        // samples.
        if (Time.time < _nextDecision || _bots.Count == 0) return;
        _nextDecision = Time.time + 0.35f;

        Transform? playerTransform = Camera.main != null ? Camera.main.transform : null;
        if (playerTransform == null) return;

        var learning = _settings.learningEnabled ? _learning : null;
        if (learning != null && Time.time >= _nextLearningSampleAt)
        {
            _nextLearningSampleAt = Time.time + 0.4f;
            learning.Observe(playerTransform.position, playerTransform.forward, Time.time);
        }

        int combatBots = 0;
        int coverAssigned = 0;
        int paused = 0;

        // Iterates backwards so RemoveAt does not skip the next bot.
        for (int i = _bots.Count - 1; i >= 0; i--)
        {
            object? bot = _bots[i];
            if (bot == null) { _bots.RemoveAt(i); continue; }

            var state = GetRuntime(bot);
            Transform? botTransform = GetBotTransform(bot);
            if (botTransform == null)
            { SetModeIfDifferent(bot, "Brain"); continue; }
            // Runs before this tick's decisions, so a goal set later in the same tick replaces the
            // refreshed waypoint.
            UpdatePathfinding(bot, botTransform, state);

            float distance = Vector3.Distance(botTransform.position, playerTransform.position);
            // "Looking" requires both a view cone and an unblocked ray, so a bot behind a wall is
            // never treated as watched.
            // Seen requires being within selfAwareDistance, within the look cone and unobstructed.
            bool playerLooking = IsPlayerLookingAt(playerTransform, botTransform.position, distance, _settings.selfAwareDistance, _settings.selfAwareLookDot) &&
                                 HasLineOfSight(playerTransform.position, botTransform.position);
            if (playerLooking) { state.LastKnownPlayerPosition = playerTransform.position; state.LastSeenPlayerAt = Time.time; state.HasLastKnownPlayerPosition = true; }
            // Investigation runs before any behaviour-mode branch, so while self-aware it
            // overrides every mode. It only happens within the memory window after a sighting and
            // beyond attack range, and is rate-limited to at least 0.5 s.
            if (_selfAware && !playerLooking && state.HasLastKnownPlayerPosition && Time.time - state.LastSeenPlayerAt <= _settings.selfAwareMemorySeconds && distance > AttackRange && Time.time >= state.NextInvestigationAt)
            {
                state.NextInvestigationAt = Time.time + Mathf.Max(0.5f, _settings.pathRefreshInterval);
                if (TrySetGoal(bot, state.LastKnownPlayerPosition)) SetModeIfDifferent(bot, "Brain"); else SetModeIfDifferent(bot, "Follow");
                continue;
            }

            if (_encounters != null && distance < 20f && !state.EncounterRecorded)
            { _encounters.Record("encounter", "Mimic entered player proximity; distance=" + distance.ToString("F1")); state.EncounterRecorded = true; }
            // The gap between 20 and 25 prevents the encounter from being recorded repeatedly when
            // a bot hovers around the 20 m mark. A new encounter is recorded only after the bot
            // has left 25 m.
            // Hysteresis: an encounter is recorded under 20 m and re-armed only beyond 25 m, so
            // hovering near one threshold does not flood the log.
            if (distance > 25f) state.EncounterRecorded = false;

            if (_settings.behaviorMode == MimicBehaviorMode.Jumpscare)
            {
                if (distance <= 5f && playerLooking && Time.time >= _nextJumpscareAt)
                {
                    // The jumpscare cooldown is shared by all bots, not tracked per bot.
                    // One cooldown is shared by all bots, so only one jumpscare can fire per
                    // cooldown.
                    _nextJumpscareAt = Time.time + _settings.jumpscareCooldown;
                    if (_visualGlitches) TryStartFlickerForBot(bot);
                    if (_encounters != null) _encounters.Record("jumpscare", "Close-range jumpscare trigger; recorded audio feature is disabled.");
                }
                // Inside AttackRange the Jumpscare mode only stands. It never punches, which
                // matches Configure turning attacks off for this mode.
                if (distance > AttackRange)
                {
                    if (!TrySetRushMode(bot)) SetModeIfDifferent(bot, "Follow");
                }
                else SetModeIfDifferent(bot, "Stand");
                continue;
            }

            if (_settings.behaviorMode == MimicBehaviorMode.NonHostile)
            {
                state.AttackPending = false;
                state.AttackModeUntil = 0f;
                // If Wander cannot be set, for example because the enum lacks it, the bot falls
                // back to Stand.
                if (!SetModeIfDifferent(bot, "Wander")) SetModeIfDifferent(bot, "Stand");
                continue;
            }

            // Ruthless bots rush from any distance above AttackRange and skip self-aware pausing.
            // Only within range do they reach the attack logic below.
            if (_settings.behaviorMode == MimicBehaviorMode.RuthlessAttacker && distance > AttackRange)
            {
                if (!TrySetRushMode(bot)) SetModeIfDifferent(bot, "Follow");
                continue;
            }

            if (_settings.behaviorMode == MimicBehaviorMode.AdaptiveStalker)
            {
                // Line of sight is passed separately from seen, because seen also requires the
                // player to be looking. Actions not handled below fall through to the shared
                // logic.
                MimicAction action = state.Behavior.Decide(_settings, learning, Time.time, distance,
                    playerLooking, HasLineOfSight(playerTransform.position, botTransform.position),
                    learning != null && learning.AverageSpeed() > 0.12f,
                    distance <= AttackRange, Time.time >= _nextJumpscareAt, _encounters);
                // Rush, Stalk and Investigate are honoured only when cover/stalking is enabled.
                // Otherwise they fall through to the shared rules below.
                if (_coverEnabled && action == MimicAction.Rush)
                {
                    if (!TrySetRushMode(bot)) SetModeIfDifferent(bot, "Follow");
                    if (_encounters != null && Time.time >= state.NextRushRecordAt) { _encounters.Record("rush", "Adaptive behavior selected a rush."); state.NextRushRecordAt = Time.time + 5f; }
                    continue;
                }
                if (_coverEnabled && action == MimicAction.Stalk)
                {
                    SetModeIfDifferent(bot, "Follow");
                    continue;
                }
                if (_coverEnabled && action == MimicAction.Investigate)
                {
                    if (TrySetGoal(bot, playerTransform.position)) { SetModeIfDifferent(bot, "Brain"); continue; }
                    SetModeIfDifferent(bot, "Follow"); continue;
                }
                // When no cover is found or the goal cannot be written, TakeCover falls through to
                // the generic logic.
                if (action == MimicAction.TakeCover && _coverEnabled && TryFindCover(botTransform.position, playerTransform.position, out Vector3 adaptiveCover) && TrySetGoal(bot, adaptiveCover))
                { state.LastGoal = adaptiveCover; state.HasGoal = true; SetModeIfDifferent(bot, "Brain"); continue; }
            }

            // Watched bots freeze only within selfAwareDistance, the same limit IsPlayerLookingAt uses.
            // While observed within selfAwareDistance, a self-aware bot freezes and skips attacks and cover.
            if (_selfAware && playerLooking && distance < _settings.selfAwareDistance)
            {
                SetModeIfDifferent(bot, "Stand");
                paused++;
                continue;
            }

            // The attack state machine winds up by standing for AttackWindup (0.55 s), then uses
            // Fists for 0.8 s. The cooldown starts at wind-up. Example: wind-up at t=10 gives
            // Fists from 10.55 to 11.35, and with attackCooldown=1 the next wind-up may start at
            // 11.35, when Fists ends.
            if (_attacksEnabled && distance <= AttackRange)
            {
                // Wind-up phase: the bot stands still for AttackWindup seconds (0.55) before Fists
                // is entered, so the player sees a pause before the punch.
                if (state.AttackPending)
                {
                    if (Time.time < state.AttackWindupUntil) { SetModeIfDifferent(bot, "Stand"); continue; }
                    state.AttackPending = false;
                    // Fists is then held for 0.8 s. The branch below keeps it while the bot stays
                    // in range, and the cleanup after this block drops back to Brain once the time
                    // has passed.
                    state.AttackModeUntil = Time.time + 0.8f;
                    SetModeIfDifferent(bot, "Fists");
                        if (_encounters != null) _encounters.Record("attack", "Doppel Fists mode entered after wind-up.");
                    combatBots++;
                    continue;
                }

                if (state.AttackModeUntil > Time.time)
                {
                    SetModeIfDifferent(bot, "Fists");
                    combatBots++;
                    continue;
                }

                // The cooldown starts when the wind-up begins, not when the punch lands, and is
                // never shorter than 0.5 s. With attackCooldown 2, a new wind-up can start 2 s
                // after the previous one began.
                if (Time.time >= state.NextAttackAt)
                {
                    state.AttackPending = true;
                    state.AttackWindupUntil = Time.time + AttackWindup;
                    state.NextAttackAt = Time.time +
                                         Mathf.Max(0.5f, _settings.attackCooldown);
                    SetModeIfDifferent(bot, "Stand");
                    continue;
                }

                SetModeIfDifferent(bot, "Brain");
                continue;
            }

            // Runs only once the bot is out of range or attacks are off. It clears an expired
            // Fists window so the bot does not stay in Fists after leaving range.
            // Runs once after Fists expires out of range, clearing the timer and returning the bot
            // to Brain.
            if (state.AttackModeUntil > 0f && state.AttackModeUntil <= Time.time)
            {
                state.AttackModeUntil = 0f;
                SetModeIfDifferent(bot, "Brain");
            }

            // A wind-up that was interrupted by leaving range is dropped. The bot must start a
            // fresh wind-up when it comes back.
            if (distance > AttackRange && state.AttackPending)
                state.AttackPending = false;

            // Distant/mid bots occasionally pursue a BoneLab physical cover point.
            bool assignedCover = false;
            // Cover is retried every 2.8 to 4.8 s per bot. The random interval keeps bots from all
            // re-routing on the same tick.
            // A random interval keeps bots from searching for cover on the same tick.
            if (_coverEnabled && Time.time >= state.NextCoverAt)
            {
                state.NextCoverAt = Time.time + UnityEngine.Random.Range(2.8f, 4.8f);
                if (TryFindCover(botTransform.position, playerTransform.position, out Vector3 cover) &&
                    TrySetGoal(bot, cover))
                {
                    state.LastGoal = cover;
                    state.HasGoal = true;
                    if (_encounters != null) _encounters.Record("cover", "Assigned cover goal.");
                    SetModeIfDifferent(bot, "Brain");
                    coverAssigned++;
                    assignedCover = true;
                }
            }

            if (!assignedCover)
            {
                // With 9 slots, cycle 0 is Wander and cycle 5 is Follow, so each bot spends two of
                // every nine decision ticks off Brain. Adding the bot index staggers bots so they
                // do not all switch on the same tick.
                // Staggers the idle modes. Each bot spends one tick in nine on Wander, one on
                // Follow and the rest on Brain, offset by its index so bots differ. At 0.35 s per
                // tick a full cycle takes about 3.15 s.
                int cycle = (_decision + i) % 9;
                string modeName = _coverEnabled
                    ? (cycle == 5 ? "Follow" : (cycle == 0 ? "Wander" : "Brain"))
                    : "Brain";
                SetModeIfDifferent(bot, modeName);
            }
        }

        // Advanced after every decision tick so the mode cycle above keeps rotating. The 0.35 s
        // decision interval means a full 9-step cycle takes about 3.15 s.
        _decision++;
        // Only the highest-priority summary is logged, and it repeats every decision tick while it
        // stays true.
        if (combatBots > 0) _log.Msg($"Mimic: close-range Doppel combat active for {combatBots} bot(s).");
        else if (coverAssigned > 0) _log.Msg($"Mimic: assigned physics-tested cover goal to {coverAssigned} bot(s).");
        else if (paused > 0) _log.Msg("Mimic self-aware behavior: pausing while observed.");
    }

    private BotRuntime GetRuntime(object bot)
    {
        if (!_runtime.TryGetValue(bot, out BotRuntime? state))
        { state = new BotRuntime(); _runtime[bot] = state; }
        return state;
    }

    /// <summary>
    /// Physics-validated cover: floor sample near the player, a blocked ray to the
    /// player's eyes, and free space for the bot to stand in.
    /// Samples 20 points (4 radii × 5 lateral offsets) on the bot's side of the player.
    /// A point counts as cover only if ground lies below it, a ray toward the player is blocked,
    /// and a small sphere above it is empty. The lowest score wins.
    /// </summary>
    private bool TryFindCover(Vector3 botPosition, Vector3 playerPosition, out Vector3 result)
    {
        result = botPosition;
        Vector3 fromPlayer = botPosition - playerPosition;
        fromPlayer.y = 0f;
        // If the bot stands almost on the player, any fixed direction is used so that Normalize
        // does not act on a near-zero vector.
        // When the bot stands on the player, the direction falls back to a fixed one instead of
        // normalizing a near-zero vector.
        if (fromPlayer.sqrMagnitude < 0.1f) fromPlayer = Vector3.back;
        fromPlayer.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, fromPlayer).normalized;

        // 4 distances × 5 lateral offsets gives 20 candidate spots behind the player-to-bot line,
        // searched from the player outward.
        float[] distances = { 2.0f, 3.2f, 4.5f, CoverRadius };
        float[] lateral = { 0f, 1.3f, -1.3f, 2.4f, -2.4f };
        float best = float.MaxValue;
        bool found = false;

        for (int d = 0; d < distances.Length; d++)
        {
            for (int l = 0; l < lateral.Length; l++)
            {
                Vector3 candidate = playerPosition + fromPlayer * distances[d] + side * lateral[l];
                // The ground probe starts 2.2 m above the candidate and reaches 5 m down, so floors up
                // to 2.8 m below the sampled height are found.

                if (Physics.Raycast(candidate + Vector3.up * 2.2f, Vector3.down,
                        out RaycastHit floor, 5f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Candidates are snapped onto the real floor, with a 0.1 m lift so later
                    // sphere checks do not touch the ground.
                    candidate = floor.point + Vector3.up * 0.10f;

                    Vector3 blockerOrigin = candidate + Vector3.up * 1.1f;
                    Vector3 toEye = (playerPosition + Vector3.up * 1.0f) - blockerOrigin;
                    float eyeDist = toEye.magnitude;
                    if (eyeDist < 0.2f) continue;

                    // A candidate is kept only if something blocks the ray from about chest height
                    // to the player's head.
                    // A hit on the way to the player means the candidate is hidden. An unobstructed ray
                    // rejects it.
                    if (!Physics.Raycast(blockerOrigin, toEye / eyeDist, out RaycastHit hit, eyeDist,
                            ~0, QueryTriggerInteraction.Ignore))
                        continue;
                    // The sphere checks for standing room at about waist height. Any overlap
                    // rejects the spot.
                    if (Physics.CheckSphere(candidate + Vector3.up * 0.7f, 0.28f, ~0,
                            QueryTriggerInteraction.Ignore))
                        continue;

                    // Nearness to the bot counts four times as much as nearness to the player. For
                    // example, 3 m from the bot and 4 m from the player scores 3 + 1 = 4. Spots
                    // within 1 m of the bot are skipped so the goal always causes movement.
                    // Distance from the bot dominates, and distance from the player adds a quarter weight
                    // as a tie-breaker. Points within 1 m of the bot are rejected so the bot actually
                    // moves.
                    float score = Vector3.Distance(botPosition, candidate) +
                                  Vector3.Distance(playerPosition, candidate) * 0.25f;
                    if (score < best && Vector3.Distance(botPosition, candidate) > 1.0f)
                    {
                        best = score;
                        result = candidate;
                        found = true;
                    }
                }
            }
        }
        return found;
    }

    private static bool HasLineOfSight(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        float distance = delta.magnitude;
        // Points closer than 0.1 m count as visible without a raycast.
        if (distance < 0.1f) return true;
        return !Physics.Raycast(from, delta / distance, out _, distance, ~0,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Tries a "goal" field first, then a writable property. Only Vector3, Transform and GameObject
    /// types can be written.
    /// </summary>
    private bool TrySetGoalRaw(object bot, Vector3 goal)
    {
        try
        {
            Type type = bot.GetType();
            FieldInfo? field = type.GetField("goal", Flags);
            if (field != null && TryConvertGoal(bot, field.FieldType, goal, out object? value))
            {
                field.SetValue(bot, value);
                return true;
            }

            PropertyInfo? property = type.GetProperty("goal", Flags);
            if (property != null && property.CanWrite &&
                TryConvertGoal(bot, property.PropertyType, goal, out object? propertyValue))
            {
                property.SetValue(bot, propertyValue);
                return true;
            }
        }
        catch (Exception ex)
        {
            if (!_coverWarningLogged)
            {
                _log.Warning("Doppel goal assignment failed; using built-in AI modes instead. " + ex.Message);
                _coverWarningLogged = true;
            }
        }

        // The warning is logged only once, whether the member is missing or assignment threw, so
        // failing goals do not spam the log every tick.
        // Warns once. The flag is shared with the exception path above.
        if (!_coverWarningLogged)
        {
            _log.Warning("This Doppel build does not expose a writable compatible 'goal' member. " +
                         "Cover positions can be detected, but custom goal navigation is unavailable; using Doppel Brain/Wander instead.");
            _coverWarningLogged = true;
        }
        return false;
    }

    private bool TryConvertGoal(object bot, Type targetType, Vector3 goal, out object? value)
    {
        value = null;
        if (targetType == typeof(Vector3)) { value = goal; return true; }
        if (targetType == typeof(Transform) || targetType == typeof(GameObject))
        {
            // One marker is created per bot and moved on later calls. Markers are also listed in
            // _goalObjects so scene loads and Dispose can destroy them.
            // Keeps one reused marker per bot and recreates it if Unity has destroyed it.
            if (!_goalMarkers.TryGetValue(bot, out GameObject? marker) || marker == null)
            {
                marker = new GameObject("MimicMod_CoverGoal");
                // The marker is hidden and not saved, so it never shows in the hierarchy or
                // persists with the scene.
                marker.hideFlags = HideFlags.HideAndDontSave;
                _goalMarkers[bot] = marker;
                _goalObjects.Add(marker);
            }
            marker.transform.position = goal;
            value = targetType == typeof(Transform) ? marker.transform : marker;
            return true;
        }
        return false;
    }

    private static Transform? GetBotTransform(object bot)
    {
        try
        {
            if (bot is Component c) return c.transform;
            if (bot is GameObject go) return go.transform;

            Type type = bot.GetType();
            // Members are tried in this order. A member that is not itself a Transform is searched
            // for a nested "transform".
            // Looks up members in this order, and also tries each member's own "transform", so
            // rig-like objects that are not Components still resolve.
            foreach (string name in new[] { "rig", "transform", "gameObject" })
            {
                object? member = ReadMember(type, bot, name);
                Transform? t = AsTransform(member);
                if (t != null) return t;
                if (member != null)
                {
                    Transform? nested = AsTransform(ReadMember(member.GetType(), member, "transform"));
                    if (nested != null) return nested;
                }
            }
        }
        catch { }
        return null;
    }

    private static object? ReadMember(Type type, object instance, string name)
    {
        FieldInfo? field = type.GetField(name, Flags);
        if (field != null) return field.GetValue(instance);
        PropertyInfo? property = type.GetProperty(name, Flags);
        // Indexers are skipped because they need arguments.
        if (property != null && property.GetIndexParameters().Length == 0)
            return property.GetValue(instance, null);
        return null;
    }

    private static Transform? AsTransform(object? value)
    {
        if (value is Transform t) return t;
        if (value is Component c) return c.transform;
        if (value is GameObject go) return go.transform;
        return null;
    }

    private bool SetModeIfDifferent(object bot, string modeName)
    {
        try
        {
            Type type = bot.GetType();
            MethodInfo? method = type.GetMethod("SetMode", Flags);
            if (method == null) return false;

            ParameterInfo[] parameters = method.GetParameters();
            // Only a single enum parameter is supported. Mode names are parsed case-insensitively
            // against that enum, and an unknown name throws and returns false.
            // Parsing ignores case. A name missing from the enum throws and returns false, which
            // lets callers chain fallback modes.
            if (parameters.Length != 1 || !parameters[0].ParameterType.IsEnum) return false;

            object target = Enum.Parse(parameters[0].ParameterType, modeName, true);
            object? current = ReadMember(type, bot, "mode");
            // SetMode is skipped when the bot is already in the target mode, so a mode is not
            // restarted on every tick.
            // SetMode is skipped when the bot is already in the requested mode, so repeated
            // decision ticks do not re-invoke it. A bot without a readable "mode" member gets
            // SetMode on every call.
            if (current != null && current.Equals(target)) return true;

            method.Invoke(bot, new[] { target });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Uses the first of these mode names that the bot's enum accepts.
    /// </summary>
    private bool TrySetRushMode(object bot)
    {
        // Keep this fallback list defensively API-shaped; not every Doppel build exposes all modes.
        return SetModeIfDifferent(bot, "Run") || SetModeIfDifferent(bot, "Sprint") ||
               SetModeIfDifferent(bot, "Chase") || SetModeIfDifferent(bot, "Follow");
    }

    private void TryStartFlickerForBot(object? bot)
    {
        Transform? root = bot == null ? null : GetBotTransform(bot);
        if (root == null) return;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        if (renderers == null || renderers.Length == 0) return;
        var state = GetRuntime(bot!);
        // The previous flicker must have ended first. Starting again would overwrite the saved
        // renderer states with the already-hidden ones.
        // A flicker in progress must not be restarted. The renderers are hidden then, so
        // re-recording their state would save false and they would never come back.
        if (state.RestoreVisualAt > Time.time) return;
        state.FlickerRenderers = renderers;
        state.RendererStates = new bool[renderers.Length];
        // Each renderer's prior enabled state is saved so a restore does not enable renderers that
        // were already off.
        // Records each renderer's previous enabled flag so that only renderers that were visible
        // are re-enabled afterwards.
        for (int i = 0; i < renderers.Length; i++) { state.RendererStates[i] = renderers[i] != null && renderers[i].enabled; if (renderers[i] != null) renderers[i].enabled = false; }
        state.RestoreVisualAt = Time.time + UnityEngine.Random.Range(0.08f, 0.16f);
    }

    private void TryStartRandomFlicker()
    {
        if (_bots.Count == 0) return;
        // Makes at most Count random picks, skipping bots without a transform. The first bot that
        // has a transform ends the attempt, even if it has no renderers or is already flickering.
        for (int tries = 0; tries < _bots.Count; tries++)
        {
            object? bot = _bots[UnityEngine.Random.Range(0, _bots.Count)];
            Transform? root = bot == null ? null : GetBotTransform(bot);
            if (root == null) continue;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            // This leaves the method entirely rather than trying another bot, so one bot without
            // renderers or still flickering cancels this glitch round.
            if (renderers == null || renderers.Length == 0) return;
            var state = GetRuntime(bot!);
            if (state.RestoreVisualAt > Time.time) return;
            state.FlickerRenderers = renderers;
            state.RendererStates = new bool[renderers.Length];
            for (int i = 0; i < renderers.Length; i++) { state.RendererStates[i] = renderers[i] != null && renderers[i].enabled; if (renderers[i] != null) renderers[i].enabled = false; }
            state.RestoreVisualAt = Time.time + UnityEngine.Random.Range(0.07f, 0.14f);
            return;
        }
    }

    private void UpdateFlickerRestores()
    {
        foreach (var entry in _runtime)
        {
            BotRuntime state = entry.Value;
            if (state.RestoreVisualAt > 0f && Time.time >= state.RestoreVisualAt) RestoreFlicker(state);
        }
    }

    private void RestoreFlicker(BotRuntime state)
    {
        // Renderers destroyed in the meantime are skipped. The state is cleared even so, which
        // ends the flicker.
        // Restores the saved flags rather than enabling every renderer.
        if (state.FlickerRenderers != null && state.RendererStates != null)
            for (int i = 0; i < state.FlickerRenderers.Length && i < state.RendererStates.Length; i++)
                if (state.FlickerRenderers[i] != null) state.FlickerRenderers[i].enabled = state.RendererStates[i];
        state.FlickerRenderers = null; state.RendererStates = null; state.RestoreVisualAt = 0f;
    }

    private void RestoreAllFlickers()
    {
        foreach (BotRuntime state in _runtime.Values) RestoreFlicker(state);
    }

    /// <summary>
    /// Parks every bot in Stand when the AI is disabled or disposed.
    /// </summary>
    private void RestoreBots()
    {
        RestoreAllFlickers();
        foreach (object bot in _bots)
        {
            // Stand is used as the neutral mode when the mod is turned off. Any earlier mode is
            // not remembered.
            if (bot != null) SetModeIfDifferent(bot, "Stand");
        }
    }

    public void Dispose()
    {
        // Dispose can be called more than once; only the first call does any work.
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        RestoreBots();
        _bots.Clear();
        foreach (GameObject marker in _goalObjects)
            if (marker != null) UnityEngine.Object.Destroy(marker);
        _goalObjects.Clear();
        _goalMarkers.Clear();
        _runtime.Clear();
        _log.Msg("Mimic AI disposed.");
    }
}
