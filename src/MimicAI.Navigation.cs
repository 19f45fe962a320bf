/*
 * Steers a bot toward a goal in hops. TrySetGoal records the target in the bot's BotRuntime and
 * hands the bot a first waypoint from MimicPathfinder. UpdatePathfinding, given that same state,
 * then hands it fresh waypoints until the bot gets within reach of the target. IsPlayerLookingAt
 * separately tests whether a bot's position lies in the player's view cone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace MimicMod;

internal sealed partial class MimicAI : IDisposable
{
    private bool _pathfindingEnabled = true;
    private float _pathRefreshInterval = 0.8f;
    private float _obstacleClearance = 1.4f;
    private float _waypointReachDistance = 1.1f;
    private static bool IsPlayerLookingAt(Transform player, Vector3 target, float distance, float maxDistance, float lookDot)
    {
        // Bots beyond maxDistance (selfAwareDistance, 20 m by default) are never counted as watched.
        if (distance > maxDistance) return false;
        // Aims 0.8 units above the given position.
        Vector3 toBot = (target + Vector3.up * 0.8f) - player.position;
        // A player standing at that point counts as looking, and a zero vector is never
        // normalized.
        if (toBot.sqrMagnitude < 0.001f) return true;
        // With a lookDot of 0.9, the bot must lie within about 26 degrees of the view direction.
        return Vector3.Dot(player.forward, toBot.normalized) > lookDot;
    }
    private bool TrySetGoal(object bot, Vector3 goal)
    {
        Transform botTransform = GetBotTransform(bot);
        // Without a transform, the goal goes straight to the bot and no runtime state is kept for
        // it.
        if (botTransform == null) return TrySetGoalRaw(bot, goal);
        BotRuntime state = GetRuntime(bot);
        state.NavigationTarget = goal; state.HasNavigationTarget = _pathfindingEnabled; state.NextPathUpdateAt = 0f;
        Vector3 waypoint = goal;
        // With pathfinding off, the waypoint stays the goal and HasNavigationTarget is false, so
        // UpdatePathfinding leaves this bot alone.
        if (_pathfindingEnabled) MimicPathfinder.TryFindWaypoint(botTransform.position, goal, _obstacleClearance, out waypoint);
        state.CurrentWaypoint = waypoint; state.HasCurrentWaypoint = true; state.NextPathUpdateAt = Time.time + _pathRefreshInterval;
        return TrySetGoalRaw(bot, waypoint);
    }
    private void UpdatePathfinding(object bot, Transform botTransform, BotRuntime state)
    {
        if (!_pathfindingEnabled || !state.HasNavigationTarget || botTransform == null) return;
        // Within reach of the final target, steering stops and the bot keeps the last waypoint it
        // was given.
        if (Vector3.Distance(botTransform.position, state.NavigationTarget) <= _waypointReachDistance)
        {
            state.HasNavigationTarget = false;
            return;
        }
        // Replans early once the current waypoint is reached, otherwise waits: if the waypoint was
        // set at 5.0 s with the default 0.8 s interval, the next plan comes at 5.8 s.
        if (!(state.HasCurrentWaypoint && Vector3.Distance(botTransform.position, state.CurrentWaypoint) <= _waypointReachDistance) && Time.time < state.NextPathUpdateAt) return;
        Vector3 waypoint = state.NavigationTarget;
        MimicPathfinder.TryFindWaypoint(botTransform.position, state.NavigationTarget, _obstacleClearance, out waypoint);
        state.CurrentWaypoint = waypoint; state.HasCurrentWaypoint = true; state.NextPathUpdateAt = Time.time + _pathRefreshInterval;
        TrySetGoalRaw(bot, waypoint);
    }
    private sealed class BotRuntime
    {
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
