/*
 * Looks for one detour point around the first obstacle between start and target. It casts a ray
 * between raised points and proposes five spots around the hit: each side at the clearance, each
 * side at 1.65 times it, and one out along the surface normal. Each spot is snapped to the ground.
 * Spots that are too close, enclosed, or not visible from start are dropped, and the lowest score
 * wins. It returns false, leaving waypoint equal to target, when the horizontal distance is under
 * 1.25, the path is open, or no spot survives.
 */
using UnityEngine;

namespace MimicMod
{
    internal static class MimicPathfinder
    {
        public static bool TryFindWaypoint(Vector3 start, Vector3 target, float clearance, out Vector3 waypoint)
        {
            waypoint = target;
            var toTarget = target - start; toTarget.y = 0f;
            float distance = toTarget.magnitude; if (distance < 1.25f) return false;
            var forward = toTarget / distance;
            var origin = start + Vector3.up * 1.15f; var destination = target + Vector3.up * 1.0f;
            // No hit means the direct path is open, so no waypoint is needed.
            if (!Physics.Raycast(origin, (destination - origin).normalized, out var hit, Vector3.Distance(origin, destination), ~0, QueryTriggerInteraction.Ignore)) return false;
            // Example: a clearance of 5 clamps to 3.5, which puts the outer offsets 5.775 to each
            // side.
            var right = Vector3.Cross(Vector3.up, forward).normalized; float lateral = Mathf.Clamp(clearance, .65f, 3.5f);
            var point = hit.point;
            Vector3[] options = { point + right * lateral, point - right * lateral, point + right * (lateral * 1.65f), point - right * (lateral * 1.65f), point + hit.normal * lateral };
            float score = float.MaxValue; bool found = false;
            for (int i = 0; i < options.Length; i++)
            {
                var candidateRaw = options[i];
                if (!Physics.Raycast(candidateRaw + Vector3.up * 2.2f, Vector3.down, out var groundHit, 5f, ~0, QueryTriggerInteraction.Ignore)) continue;
                var candidate = groundHit.point + Vector3.up * .08f;
                if (Vector3.Distance(start, candidate) < .8f || Vector3.Distance(candidate, target) < .8f) continue;
                // A 0.28 sphere at 0.75 height rejects spots that overlap geometry.
                if (Physics.CheckSphere(candidate + Vector3.up * .75f, .28f, ~0, QueryTriggerInteraction.Ignore)) continue;
                var legA = start + Vector3.up; var legB = candidate + Vector3.up;
                if (Physics.Raycast(legA, (legB - legA).normalized, out var blocked, Vector3.Distance(legA, legB), ~0, QueryTriggerInteraction.Ignore)) continue;
                var directRay = target + Vector3.up - (candidate + Vector3.up); float directDistance = directRay.magnitude;
                bool reachesTarget = directDistance < .2f || !Physics.Raycast(candidate + Vector3.up, directRay.normalized, out blocked, directDistance, ~0, QueryTriggerInteraction.Ignore);
                // Example: legs of 3 and 4 score 3.72 with a clear view of the target, or 4.8
                // without one.
                float candidateScore = Vector3.Distance(start, candidate) + Vector3.Distance(candidate, target) * (reachesTarget ? .18f : .45f);
                if (candidateScore < score) { score = candidateScore; waypoint = candidate; found = true; }
            }
            return found;
        }
    }
}
