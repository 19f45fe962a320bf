// Stand-in for the Unity engine (not rebuilt; no registry here serves it): only the types and members the
// mod calls. Vector math and Physics are computed for real; Physics tests rays and spheres against
// axis-aligned boxes that the host places. Time and Camera.main are set by the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public static Vector3 back => new(0f, 0f, -1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : new Vector3(); } }
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        /// <summary>The angle in degrees between two directions; 0 when either is near zero.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            return d < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * 57.29578f;
        }
        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color cyan => new(0f, 1f, 1f);
        public static Color white => new(1f, 1f, 1f);
        public static Color green => new(0f, 1f, 0f);
        public static Color red => new(1f, 0f, 0f);
        public static Color magenta => new(1f, 0f, 1f);
    }

    public static class Time
    {
        /// <summary>
        /// Unity's Time.time and unscaledTime are read-only and advance with frames; here they
        /// change only when assigned.
        /// </summary>
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        public static float value => (float)Source.NextDouble();
        public static float Range(float min, float max) => min + value * (max - min);
        /// <summary>The maximum is exclusive, as for an index.</summary>
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        /// <summary>The stand-in keeps no scene to remove an object from.</summary>
        public static void Destroy(Object obj) { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }
        public Transform transform { get; }
        public HideFlags hideFlags { get; set; }
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }
        internal IEnumerable<Component> Components => _components;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>A stand-in object has no children: this returns its own components of type T.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.Components.OfType<T>().ToArray();
    }

    public sealed class Transform : Component
    {
        private Vector3 _forward = new(0f, 0f, 1f);
        public Vector3 position { get; set; }
        public Vector3 forward { get => _forward; set => _forward = value.normalized; }
    }

    public sealed class Camera : Component
    {
        /// <summary>
        /// Unity finds Camera.main as the camera tagged MainCamera and has no setter; here it is
        /// whatever was last assigned, and null until then.
        /// </summary>
        public static Camera main { get; set; }
    }

    public sealed class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class Physics
    {
        private static readonly List<(Vector3 min, Vector3 max)> Boxes = new();

        /// <summary>Places a solid axis-aligned box in the world.</summary>
        public static void AddBox(Vector3 center, Vector3 size) => Boxes.Add((center - size / 2f, center + size / 2f));
        public static void ClearBoxes() => Boxes.Clear();

        /// <summary>The nearest box face that the ray enters within maxDistance. A ray that starts inside a box does not hit it.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored here, unlike Unity, which skips
            // colliders outside the mask, so every placed box can be hit.
            hitInfo = default;
            bool found = false;
            Vector3 dir = direction.normalized;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            foreach (var (min, max) in Boxes)
            {
                float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1; float sign = 0f; bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    if (MathF.Abs(d[a]) < 1e-8f) { miss = o[a] < lo[a] || o[a] > hi[a]; continue; }
                    float t1 = (lo[a] - o[a]) / d[a], t2 = (hi[a] - o[a]) / d[a];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; axis = a; sign = d[a] > 0f ? -1f : 1f; }
                    exit = MathF.Min(exit, t2);
                    miss = enter > exit;
                }
                if (miss || axis < 0 || enter < 0f || enter > maxDistance || (found && enter >= hitInfo.distance)) continue;
                float[] n = new float[3]; n[axis] = sign;
                hitInfo = new RaycastHit { point = origin + dir * enter, normal = new Vector3(n[0], n[1], n[2]), distance = enter };
                found = true;
            }
            return found;
        }

        /// <summary>True when the sphere overlaps any box.</summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // As in Raycast, the mask and trigger arguments are ignored here and every box counts,
            // unlike Unity, which filters by layer.
            foreach (var (min, max) in Boxes)
            {
                var closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                if ((closest - position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }
    }
}
