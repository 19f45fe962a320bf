using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace MimicMod;

/// <summary>
/// Drives Doppel bots purely through reflection. Bots come from the static BotManager.All property,
/// and behaviour is steered by calling SetMode with enum names and by writing a member named
/// "goal", so any Doppel build that lacks these members degrades to fewer features.
/// </summary>
internal sealed class MimicAI : IDisposable
{
    private readonly MelonLogger.Instance _log;
    private MimicSettings _settings = new();
    private MimicLearning _learning;
    private MimicEncounters _encounters;
    private readonly ArrayList _bots = new();
    private readonly Dictionary<object, BotRuntime> _runtime = new();
    private readonly List<GameObject> _goalObjects = new();
    private readonly Dictionary<object, GameObject> _goalMarkers = new();
    private float _nextJumpscareAt;
    private float _nextLearningSampleAt;
    private Type _managerType;
    private PropertyInfo _allProperty;
    private bool _enabled;
    private bool _selfAware;
    private bool _visualGlitches;
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private const float AttackRange = 2.15f;
    private const float AttackWindup = 0.55f;
    private const float CoverRadius = 5.5f;
    private bool _coverEnabled = true;
    private bool _attacksEnabled = true;
    private bool _disposed;
    private bool _coverWarningLogged;
    private float _nextRefresh;
    private float _nextDecision;
    private float _nextGlitch;
    private float _sceneRefreshUntil;
    private int _decision;
    private bool _pathfindingEnabled = true;
    private float _pathRefreshInterval = 0.8f;
    private float _obstacleClearance = 1.4f;
    private float _waypointReachDistance = 1.1f;
    public MimicAI(MelonLogger.Instance logger) { _log = logger; ResolveDoppel(); }
    public void NotifySceneLoaded(string sceneName)
    {
        _bots.Clear();
        _runtime.Clear();
        _goalMarkers.Clear();
        // Markers are destroyed explicitly here, because they served bots of the previous scene.
        for (int i = 0; i < _goalObjects.Count; i++) { try { if (_goalObjects[i] != null) UnityEngine.Object.Destroy(_goalObjects[i]); } catch { } }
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
        _log.Msg("Mimic detected level load/reload ('" + (sceneName ?? "unknown") + "'); refreshing Doppel bots.");
    }
    public void Configure(MimicSettings settings, MimicLearning learning, MimicEncounters encounters)
    {
        _settings = settings ?? new MimicSettings();
        _settings.ClampValues();
        _learning = learning; _encounters = encounters; _selfAware = _settings.selfAwareEnabled;
        _coverEnabled = _settings.stalkingEnabled;
        // NonHostile and Jumpscare modes never attack, whatever attacksEnabled says.
        _attacksEnabled = _settings.attacksEnabled && _settings.behaviorMode != MimicBehaviorMode.NonHostile && _settings.behaviorMode != MimicBehaviorMode.Jumpscare;
        // Jumpscare mode always turns glitches on.
        _visualGlitches = _settings.visualGlitchesEnabled || _settings.behaviorMode == MimicBehaviorMode.Jumpscare;
        _pathfindingEnabled = _settings.pathfindingEnabled;
        _pathRefreshInterval = _settings.pathRefreshInterval;
        _obstacleClearance = _settings.obstacleClearance;
        _waypointReachDistance = _settings.waypointReachDistance;
    }
    public void SetEnabled(bool enabled)
    {
        if (_enabled == enabled) return; _enabled = enabled;
        // Enabling refreshes right away and delays the first decision by 0.5 s.
        if (!enabled) RestoreBots(); else { _nextRefresh = 0f; _sceneRefreshUntil = Time.time + 30f; RefreshBots(); _nextDecision = Time.time + 0.5f; }
        _log.Msg("Mimic AI " + (enabled ? "enabled." : "disabled."));
    }
    public void SetSelfAware(bool enabled) { _selfAware = enabled; _log.Msg("Experimental self-aware behavior " + (enabled ? "enabled." : "disabled.")); }
    public void SetCoverEnabled(bool enabled) { _coverEnabled = enabled; _log.Msg("Cover seeking and stalking " + (enabled ? "enabled." : "disabled.")); }
    public void SetAttacksEnabled(bool enabled) { _attacksEnabled = enabled; _log.Msg("Close-range attacks " + (enabled ? "enabled." : "disabled.")); }
    public void SetVisualGlitches(bool enabled) { _visualGlitches = enabled; if (!enabled) RestoreAllFlickers(); _log.Msg("Visual glitches " + (enabled ? "enabled." : "disabled.")); }
    public void RefreshBots() { RefreshBots(true); }
    private void RefreshBots(bool logResult)
    {
        ResolveDoppel(); _bots.Clear();
        if (_allProperty == null) { if (logResult) _log.Warning("Doppel BotManager.All was not found. Ensure Doppel is installed and loaded."); return; }
        try
        {
            if (_allProperty.GetValue(null, null) is IEnumerable all)
            {
                foreach (object bot in all) if (bot != null)
                {
                    _bots.Add(bot);
                    if (!_runtime.ContainsKey(bot)) _runtime[bot] = new BotRuntime();
                }
            }
            List<object> stale = null;
            // Stale keys are gathered first and removed after the loop, because removing from a
            // Dictionary during foreach throws.
            foreach (object key in _runtime.Keys)
            {
                bool active = false;
                // Matches by reference or by Equals, so wrapper objects that compare equal keep
                // their runtime state.
                for (int i = 0; i < _bots.Count; i++) if (key == _bots[i] || object.Equals(key, _bots[i])) { active = true; break; }
                if (!active) { stale ??= new List<object>(); stale.Add(key); }
            }
            if (stale != null) for (int i = 0; i < stale.Count; i++) _runtime.Remove(stale[i]);
            if (logResult) _log.Msg("Mimic found " + _bots.Count + " existing Doppel bot(s).");
        }
        catch (Exception ex) { if (logResult) _log.Error("Doppel bot refresh failed: " + ex.Message); }
    }
    private void ResolveDoppel()
    {
        // Lookups are cached only on success. Until Doppel is found, every refresh scans all
        // loaded assemblies again.
        if (_managerType != null && _allProperty != null) return;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // An assembly that throws during type lookup is skipped rather than aborting the
            // search.
            try
            {
                Type type = assembly.GetType("ThirdEyeBonelabMod.Bots.BotManager", false);
                if (type == null) continue;
                _managerType = type; _allProperty = type.GetProperty("All", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance); break;
            }
            catch { }
        }
    }
    public void Update()
    {
        if (_disposed) return;
        // Flicker restores run even while disabled, so renderers hidden before disabling still
        // reappear.
        UpdateFlickerRestores();
        if (!_enabled) return;
        if (Time.time >= _nextRefresh)
        {
            // Fast retries end as soon as any bot is found.
            bool fastRetry = Time.time < _sceneRefreshUntil;
            _nextRefresh = Time.time + (fastRetry ? 1f : 8f);
            RefreshBots(false);
            if (_bots.Count > 0) { _sceneRefreshUntil = 0f; _nextRefresh = Time.time + 8f; }
        }
        if (_visualGlitches && Time.time >= _nextGlitch) { _nextGlitch = Time.time + UnityEngine.Random.Range(8f, 18f); TryStartRandomFlicker(); }
        if (Time.time < _nextDecision || _bots.Count == 0) return;
        _nextDecision = Time.time + 0.35f;
        Transform player = Camera.main != null ? Camera.main.transform : null;
        if (player == null) return;
        MimicLearning learning = _settings.learningEnabled ? _learning : null;
        if (learning != null && Time.time >= _nextLearningSampleAt) { _nextLearningSampleAt = Time.time + 0.4f; learning.Observe(player.position, player.forward, Time.time); }
        int combat = 0, cover = 0, observations = 0, closeBots = 0;
        // Iterates backwards so RemoveAt does not skip the next bot.
        for (int i = _bots.Count - 1; i >= 0; i--)
        {
            object bot = _bots[i];
            if (bot == null) { _bots.RemoveAt(i); continue; }
            BotRuntime state = GetRuntime(bot);
            Transform t = GetBotTransform(bot);
            if (t == null) { SetModeIfDifferent(bot, "Brain"); continue; }
            // Runs before this tick's decisions, so a goal set later in the same tick replaces the
            // refreshed waypoint.
            UpdatePathfinding(bot, t, state);
            float distance = Vector3.Distance(t.position, player.position);
            // Seen requires being within selfAwareDistance, within the look cone and unobstructed.
            bool seen = IsPlayerLookingAt(player, t.position, distance, _settings.selfAwareDistance, _settings.selfAwareLookDot) && HasLineOfSight(player.position, t.position);
            if (seen) { state.LastKnownPlayerPosition = player.position; state.LastSeenPlayerAt = Time.time; state.HasLastKnownPlayerPosition = true; }
            // Investigation runs before any behaviour-mode branch, so while self-aware it
            // overrides every mode. It only happens within the memory window after a sighting and
            // beyond attack range, and is rate-limited to at least 0.5 s.
            if (_selfAware && !seen && state.HasLastKnownPlayerPosition && Time.time - state.LastSeenPlayerAt <= _settings.selfAwareMemorySeconds && distance > AttackRange && Time.time >= state.NextInvestigationAt)
            {
                state.NextInvestigationAt = Time.time + Mathf.Max(0.5f, _settings.pathRefreshInterval);
                if (TrySetGoal(bot, state.LastKnownPlayerPosition)) SetModeIfDifferent(bot, "Brain"); else SetModeIfDifferent(bot, "Follow");
                continue;
            }
            // Hysteresis: an encounter is recorded under 20 m and re-armed only beyond 25 m, so
            // hovering near one threshold does not flood the log.
            if (_encounters != null && distance < 20f && !state.EncounterRecorded) { _encounters.Record("encounter", "Mimic entered player proximity; distance=" + distance.ToString("F1")); state.EncounterRecorded = true; }
            if (distance > 25f) state.EncounterRecorded = false;
            if (_settings.behaviorMode == MimicBehaviorMode.Jumpscare)
            {
                if (distance <= 5f && seen && Time.time >= _nextJumpscareAt)
                {
                    // One cooldown is shared by all bots, so only one jumpscare can fire per
                    // cooldown.
                    _nextJumpscareAt = Time.time + _settings.jumpscareCooldown;
                    if (_visualGlitches) TryStartFlickerForBot(bot);
                    if (_encounters != null) _encounters.Record("jumpscare", "Close-range jumpscare trigger; recorded audio feature is disabled.");
                }
                if (distance > AttackRange) { if (!TrySetRushMode(bot)) SetModeIfDifferent(bot, "Follow"); } else SetModeIfDifferent(bot, "Stand");
                continue;
            }
            if (_settings.behaviorMode == MimicBehaviorMode.NonHostile)
            {
                state.AttackPending = false; state.AttackModeUntil = 0f;
                if (!SetModeIfDifferent(bot, "Wander")) SetModeIfDifferent(bot, "Stand");
                continue;
            }
            if (_settings.behaviorMode == MimicBehaviorMode.RuthlessAttacker && distance > AttackRange)
            {
                if (!TrySetRushMode(bot)) SetModeIfDifferent(bot, "Follow");
                continue;
            }
            if (_settings.behaviorMode == MimicBehaviorMode.Adaptive)
            {
                // Line of sight is passed separately from seen, because seen also requires the
                // player to be looking. Actions not handled below fall through to the shared
                // logic.
                MimicAction action = state.Behavior.Decide(_settings, learning, Time.time, distance, seen, HasLineOfSight(player.position, t.position), learning != null && learning.AverageSpeed() > 0.12f, distance <= AttackRange, Time.time >= _nextJumpscareAt);
                if (_coverEnabled && action == MimicAction.Rush)
                {
                    if (!TrySetRushMode(bot)) SetModeIfDifferent(bot, "Follow");
                    if (_encounters != null && Time.time >= state.NextRushRecordAt) { _encounters.Record("rush", "Adaptive behavior selected a rush."); state.NextRushRecordAt = Time.time + 5f; }
                    continue;
                }
                if (_coverEnabled && action == MimicAction.Stalk) { SetModeIfDifferent(bot, "Follow"); continue; }
                if (_coverEnabled && action == MimicAction.Investigate)
                {
                    if (TrySetGoal(bot, player.position)) SetModeIfDifferent(bot, "Brain"); else SetModeIfDifferent(bot, "Follow");
                    continue;
                }
                // When no cover is found or the goal cannot be written, TakeCover falls through to
                // the generic logic.
                if (action == MimicAction.TakeCover && _coverEnabled && TryFindCover(t.position, player.position, out Vector3 adaptiveCover) && TrySetGoal(bot, adaptiveCover))
                {
                    state.LastGoal = adaptiveCover; state.HasGoal = true; SetModeIfDifferent(bot, "Brain"); continue;
                }
            }
            // While observed within 20 m, a self-aware bot freezes and skips attacks and cover.
            if (_selfAware && seen && distance < 20f) { SetModeIfDifferent(bot, "Stand"); observations++; continue; }

            // The attack state machine winds up by standing for AttackWindup (0.55 s), then uses
            // Fists for 0.8 s. The cooldown starts at wind-up. Example: wind-up at t=10 gives
            // Fists from 10.55 to 11.35, and with attackCooldown=1 the next wind-up may start at
            // 11.35, when Fists ends.
            if (_attacksEnabled && distance <= AttackRange)
            {
                if (state.AttackPending)
                {
                    if (Time.time < state.AttackWindupUntil) { SetModeIfDifferent(bot, "Stand"); }
                    else { state.AttackPending = false; state.AttackModeUntil = Time.time + 0.8f; SetModeIfDifferent(bot, "Fists"); if (_encounters != null) _encounters.Record("attack", "Doppel Fists mode entered after wind-up."); combat++; }
                }
                else if (state.AttackModeUntil > Time.time) { SetModeIfDifferent(bot, "Fists"); combat++; }
                else if (Time.time >= state.NextAttackAt) { state.AttackPending = true; state.AttackWindupUntil = Time.time + AttackWindup; state.NextAttackAt = Time.time + Mathf.Max(0.5f, _settings.attackCooldown); SetModeIfDifferent(bot, "Stand"); }
                else SetModeIfDifferent(bot, "Brain");
                continue;
            }
            // Runs once after Fists expires out of range, clearing the timer and returning the bot
            // to Brain.
            if (state.AttackModeUntil > 0f && state.AttackModeUntil <= Time.time) { state.AttackModeUntil = 0f; SetModeIfDifferent(bot, "Brain"); }
            if (distance > AttackRange && state.AttackPending) state.AttackPending = false;

            bool usedGoal = false;
            if (_coverEnabled && Time.time >= state.NextCoverAt)
            {
                // A random interval keeps bots from searching for cover on the same tick.
                state.NextCoverAt = Time.time + UnityEngine.Random.Range(2.8f, 4.8f);
                if (TryFindCover(t.position, player.position, out Vector3 coverPoint) && TrySetGoal(bot, coverPoint))
                {
                    state.LastGoal = coverPoint; state.HasGoal = true;
                    if (_encounters != null) _encounters.Record("cover", "Assigned cover goal.");
                    SetModeIfDifferent(bot, "Brain");
                    cover++; usedGoal = true;
                }
            }
            if (!usedGoal)
            {
                // Staggers the idle modes. Each bot spends one tick in nine on Wander, one on
                // Follow and the rest on Brain, offset by its index so bots differ. At 0.35 s per
                // tick a full cycle takes about 3.15 s.
                int phase = (_decision + i) % 9;
                string mode = !_coverEnabled ? "Brain" : phase == 0 ? "Wander" : phase == 5 ? "Follow" : "Brain";
                SetModeIfDifferent(bot, mode);
                closeBots++;
            }
        }
        _decision++;
        // Only the highest-priority summary is logged, and it repeats every decision tick while it
        // stays true.
        if (combat > 0) _log.Msg("Mimic: close-range Doppel combat active for " + combat + " bot(s).");
        else if (cover > 0) _log.Msg("Mimic: assigned physics-tested cover goal to " + cover + " bot(s).");
        else if (observations > 0) _log.Msg("Mimic self-aware behavior: pausing while observed.");
    }

    private BotRuntime GetRuntime(object bot)
    {
        if (!_runtime.TryGetValue(bot, out BotRuntime state)) { state = new BotRuntime(); _runtime[bot] = state; }
        return state;
    }
    /// <summary>
    /// Samples 20 points (4 radii × 5 lateral offsets) on the far side of the player from the bot.
    /// A point counts as cover only if ground lies below it, a ray toward the player is blocked,
    /// and a small sphere above it is empty. The lowest score wins.
    /// </summary>
    private bool TryFindCover(Vector3 botPosition, Vector3 playerPosition, out Vector3 result)
    {
        result = botPosition;
        Vector3 away = botPosition - playerPosition; away.y = 0f;
        // When the bot stands on the player, the direction falls back to a fixed one instead of
        // normalizing a near-zero vector.
        if (away.sqrMagnitude < 0.1f) away = Vector3.back;
        away.Normalize();
        Vector3 side = Vector3.Cross(Vector3.up, away).normalized;
        float[] radii = { 2.0f, 3.2f, 4.5f, CoverRadius };
        float[] offsets = { 0f, 1.3f, -1.3f, 2.4f, -2.4f };
        float best = float.MaxValue; bool found = false;
        for (int r = 0; r < radii.Length; r++) for (int o = 0; o < offsets.Length; o++)
        {
            Vector3 candidate = playerPosition + away * radii[r] + side * offsets[o];
            // The ground probe starts 2.2 m above the candidate and reaches 5 m down, so floors up
            // to 2.8 m below the sampled height are found.
            if (!Physics.Raycast(candidate + Vector3.up * 2.2f, Vector3.down, out RaycastHit ground, 5f, ~0, QueryTriggerInteraction.Ignore)) continue;
            candidate = ground.point + Vector3.up * 0.1f;
            Vector3 hiddenFrom = candidate + Vector3.up * 1.1f;
            Vector3 toPlayer = (playerPosition + Vector3.up * 1f) - hiddenFrom;
            float playerDistance = toPlayer.magnitude;
            // A hit on the way to the player means the candidate is hidden. An unobstructed ray
            // rejects it.
            if (playerDistance < 0.2f || !Physics.Raycast(hiddenFrom, toPlayer / playerDistance, out RaycastHit toward, playerDistance, ~0, QueryTriggerInteraction.Ignore)) continue;
            if (Physics.CheckSphere(candidate + Vector3.up * 0.7f, 0.28f, ~0, QueryTriggerInteraction.Ignore)) continue;
            // Distance from the bot dominates, and distance from the player adds a quarter weight
            // as a tie-breaker. Points within 1 m of the bot are rejected so the bot actually
            // moves.
            float score = Vector3.Distance(botPosition, candidate) + Vector3.Distance(playerPosition, candidate) * 0.25f;
            if (score >= best || Vector3.Distance(botPosition, candidate) <= 1.0f) continue;
            best = score; result = candidate; found = true;
        }
        return found;
    }
    private static bool HasLineOfSight(Vector3 from, Vector3 to)
    {
        Vector3 direction = to - from;
        float distance = direction.magnitude;
        // Points closer than 0.1 m count as visible without a raycast.
        if (distance < 0.1f) return true;
        return !Physics.Raycast(from, direction / distance, out _, distance, ~0, QueryTriggerInteraction.Ignore);
    }
    private static bool IsPlayerLookingAt(Transform player, Vector3 target, float distance, float maxDistance, float lookDot)
    {
        if (distance > maxDistance) return false;
        // Aims 0.8 m above the bot's transform position.
        Vector3 toBot = (target + Vector3.up * 0.8f) - player.position;
        if (toBot.sqrMagnitude < 0.001f) return true;
        return Vector3.Dot(player.forward, toBot.normalized) > lookDot;
    }
    private bool TrySetGoal(object bot, Vector3 goal)
    {
        Transform botTransform = GetBotTransform(bot);
        if (botTransform == null) return TrySetGoalRaw(bot, goal);
        BotRuntime state = GetRuntime(bot);
        // HasNavigationTarget stays false when pathfinding is off, which makes UpdatePathfinding
        // do nothing.
        state.NavigationTarget = goal; state.HasNavigationTarget = _pathfindingEnabled; state.NextPathUpdateAt = 0f;
        Vector3 waypoint = goal;
        if (_pathfindingEnabled) MimicPathfinder.TryFindWaypoint(botTransform.position, goal, _obstacleClearance, out waypoint);
        state.CurrentWaypoint = waypoint; state.HasCurrentWaypoint = true; state.NextPathUpdateAt = Time.time + _pathRefreshInterval;
        return TrySetGoalRaw(bot, waypoint);
    }
    private void UpdatePathfinding(object bot, Transform botTransform, BotRuntime state)
    {
        if (!_pathfindingEnabled || !state.HasNavigationTarget || botTransform == null) return;
        // On arrival the target is dropped, and the bot keeps its last written goal.
        if (Vector3.Distance(botTransform.position, state.NavigationTarget) <= _waypointReachDistance)
        {
            state.HasNavigationTarget = false;
            return;
        }
        // A new waypoint is computed only when the current one is reached or the refresh interval
        // has elapsed.
        if (!(state.HasCurrentWaypoint && Vector3.Distance(botTransform.position, state.CurrentWaypoint) <= _waypointReachDistance) && Time.time < state.NextPathUpdateAt) return;
        Vector3 waypoint = state.NavigationTarget;
        MimicPathfinder.TryFindWaypoint(botTransform.position, state.NavigationTarget, _obstacleClearance, out waypoint);
        state.CurrentWaypoint = waypoint; state.HasCurrentWaypoint = true; state.NextPathUpdateAt = Time.time + _pathRefreshInterval;
        TrySetGoalRaw(bot, waypoint);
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
            FieldInfo field = type.GetField("goal", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null && TryConvertGoal(bot, field.FieldType, goal, out object converted)) { field.SetValue(bot, converted); return true; }
            PropertyInfo property = type.GetProperty("goal", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (property != null && property.CanWrite && TryConvertGoal(bot, property.PropertyType, goal, out object converted2)) { property.SetValue(bot, converted2, null); return true; }
        }
        catch (Exception ex) { if (!_coverWarningLogged) _log.Warning("Doppel goal assignment failed; using built-in AI modes instead. " + ex.Message); _coverWarningLogged = true; }
        // Warns once. The flag is shared with the exception path above.
        if (!_coverWarningLogged) _log.Warning("This Doppel build does not expose a writable compatible 'goal' member. Custom waypoint navigation is unavailable; using Doppel Brain/Wander instead.");
        _coverWarningLogged = true;
        return false;
    }
    private bool TryConvertGoal(object bot, Type targetType, Vector3 goal, out object value)
    {
        value = null;
        if (targetType == typeof(Vector3)) { value = goal; return true; }
        if (targetType == typeof(Transform) || targetType == typeof(GameObject))
        {
            // Keeps one reused marker per bot and recreates it if Unity has destroyed it.
            if (!_goalMarkers.TryGetValue(bot, out GameObject marker) || marker == null)
            {
                marker = new GameObject("MimicMod_CoverGoal"); marker.hideFlags = HideFlags.HideAndDontSave;
                _goalMarkers[bot] = marker; _goalObjects.Add(marker);
            }
            marker.transform.position = goal; value = targetType == typeof(Transform) ? (object)marker.transform : marker;
            return true;
        }
        return false;
    }
    private static Transform GetBotTransform(object bot)
    {
        try
        {
            if (bot is Component component) return component.transform;
            if (bot is GameObject gameObject) return gameObject.transform;
            Type type = bot.GetType();
            // Looks up members in this order, and also tries each member's own "transform", so
            // rig-like objects that are not Components still resolve.
            foreach (string name in new[] { "rig", "transform", "gameObject" })
            {
                object member = ReadMember(type, bot, name);
                Transform direct = AsTransform(member); if (direct != null) return direct;
                if (member != null) { Transform nested = AsTransform(ReadMember(member.GetType(), member, "transform")); if (nested != null) return nested; }
            }
        }
        catch { }
        return null;
    }
    private static object ReadMember(Type type, object instance, string name)
    {
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (field != null) return field.GetValue(instance);
        PropertyInfo property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        // Indexers are skipped because they need arguments.
        if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(instance, null);
        return null;
    }
    private static Transform AsTransform(object value)
    {
        if (value is Transform transform) return transform;
        if (value is Component component) return component.transform;
        if (value is GameObject gameObject) return gameObject.transform;
        return null;
    }
    private bool SetModeIfDifferent(object bot, string modeName)
    {
        try
        {
            Type type = bot.GetType();
            MethodInfo method = type.GetMethod("SetMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (method == null) return false;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 1 || !parameters[0].ParameterType.IsEnum) return false;
            // Parsing ignores case. A name missing from the enum throws and returns false, which
            // lets callers chain fallback modes.
            object newMode = Enum.Parse(parameters[0].ParameterType, modeName, true);
            // SetMode is skipped when the bot is already in the requested mode, so repeated
            // decision ticks do not re-invoke it. A bot without a readable "mode" member gets
            // SetMode on every call.
            object current = ReadMember(type, bot, "mode");
            if (current != null && current.Equals(newMode)) return true;
            method.Invoke(bot, new object[] { newMode }); return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Uses the first of these mode names that the bot's enum accepts.
    /// </summary>
    private bool TrySetRushMode(object bot) { return SetModeIfDifferent(bot, "Run") || SetModeIfDifferent(bot, "Sprint") || SetModeIfDifferent(bot, "Chase") || SetModeIfDifferent(bot, "Follow"); }
    private void TryStartFlickerForBot(object bot)
    {
        Transform root = bot == null ? null : GetBotTransform(bot); if (root == null) return;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        if (renderers == null || renderers.Length == 0) return;
        // A flicker in progress must not be restarted. The renderers are hidden then, so
        // re-recording their state would save false and they would never come back.
        BotRuntime state = GetRuntime(bot); if (state.RestoreVisualAt > Time.time) return;
        state.FlickerRenderers = renderers; state.RendererStates = new bool[renderers.Length];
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
        for (int attempt = 0; attempt < _bots.Count; attempt++)
        {
            object candidate = _bots[UnityEngine.Random.Range(0, _bots.Count)]; Transform root = candidate == null ? null : GetBotTransform(candidate); if (root == null) continue;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) return;
            BotRuntime state = GetRuntime(candidate); if (state.RestoreVisualAt > Time.time) return;
            state.FlickerRenderers = renderers; state.RendererStates = new bool[renderers.Length];
            for (int i = 0; i < renderers.Length; i++) { state.RendererStates[i] = renderers[i] != null && renderers[i].enabled; if (renderers[i] != null) renderers[i].enabled = false; }
            state.RestoreVisualAt = Time.time + UnityEngine.Random.Range(0.07f, 0.14f); return;
        }
    }
    private void UpdateFlickerRestores()
    {
        foreach (KeyValuePair<object, BotRuntime> pair in _runtime)
        {
            BotRuntime state = pair.Value;
            if (state.RestoreVisualAt > 0f && Time.time >= state.RestoreVisualAt) RestoreFlicker(state);
        }
    }
    private void RestoreFlicker(BotRuntime state)
    {
        // Restores the saved flags rather than enabling every renderer.
        if (state.FlickerRenderers != null && state.RendererStates != null) for (int i = 0; i < state.FlickerRenderers.Length && i < state.RendererStates.Length; i++) if (state.FlickerRenderers[i] != null) state.FlickerRenderers[i].enabled = state.RendererStates[i];
        state.FlickerRenderers = null; state.RendererStates = null; state.RestoreVisualAt = 0f;
    }
    private void RestoreAllFlickers() { foreach (BotRuntime state in _runtime.Values) RestoreFlicker(state); }
    /// <summary>
    /// Parks every bot in Stand when the AI is disabled or disposed.
    /// </summary>
    private void RestoreBots() { RestoreAllFlickers(); foreach (object bot in _bots) if (bot != null) SetModeIfDifferent(bot, "Stand"); }
    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return; _disposed = true;
        RestoreBots(); _bots.Clear();
        foreach (GameObject obj in _goalObjects) if (obj != null) UnityEngine.Object.Destroy(obj);
        _goalObjects.Clear(); _goalMarkers.Clear(); _runtime.Clear(); _log.Msg("Mimic AI disposed.");
    }
    private sealed class BotRuntime
    {
        /// <summary>
        /// LastSeenPlayerAt starts far in the past, so the memory window fails before the first
        /// sighting.
        /// </summary>
        public float NextAttackAt, AttackModeUntil, AttackWindupUntil, NextCoverAt, LastSeenPlayerAt = -1000f, NextRushRecordAt;
        public bool AttackPending, EncounterRecorded;
        public Vector3 LastGoal, NavigationTarget, CurrentWaypoint, LastKnownPlayerPosition;
        public float NextInvestigationAt;
        public bool HasLastKnownPlayerPosition;
        public MimicBehavior Behavior = new();
        public bool HasGoal;
        public float RestoreVisualAt;
        public Renderer[] FlickerRenderers;
        public bool[] RendererStates;
        public bool HasNavigationTarget, HasCurrentWaypoint;
        public float NextPathUpdateAt;
    }
}
