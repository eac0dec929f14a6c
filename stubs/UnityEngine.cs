// Stand-in for the Unity engine (UnityEngine, Unity.Collections): the members that the plug-in
// and the stand-in game call. One scene of GameObjects, frames run by Engine.RunFrame, and
// physics over enabled colliders as axis-aligned boxes; rotation is not modelled.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags;

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        static bool Alive(Object o) => o is object && !o.destroyed;

        public static void DontDestroyOnLoad(Object target) => (target as GameObject ?? ((Component)target).gameObject).keep = true;
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Results come in the order the objects were created, then in the order their components
        /// were added. The numbered pieces rely on this; Unity promises no order.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.scene.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new();
        internal readonly List<Component> components = new();
        internal bool keep;
        public readonly Transform transform;
        public int layer;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            scene.Add(this);
        }

        /// <summary>
        /// Only this object's flag changes, and no OnEnable or OnDisable runs. Its children are
        /// still found and updated, whereas Unity hides a deactivated object's whole hierarchy.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs at once even on an inactive object, whereas Unity waits until the object
            // becomes active.
            Engine.Call(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // a path from a root object, such as "Environment/HangarShip"
        public static GameObject Find(string name)
        {
            // A name without a slash matches only root objects here, while Unity's GameObject.Find
            // searches active objects at any depth.
            var parts = name.Split(new[] { '/' }, 2);
            var root = scene.FirstOrDefault(g => g.activeSelf && g.transform.parent == null && g.name == parts[0]);
            return parts.Length == 1 || root == null ? root : root.transform.Find(parts[1])?.gameObject;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>()
        {
            var c = GetComponent<T>();
            foreach (var child in transform.children) if (c == null) c = child.GetComponentInChildren<T>();
            return c;
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) if (t.GetComponent<T>() is T c) return c;
            return default;
        }
    }

    /// <summary>
    /// Enabled is a plain field, so changing it calls no OnEnable or OnDisable, unlike Unity.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Camera : Behaviour { }
    public class Canvas : Behaviour { }
    public class Renderer : Component { public Material sharedMaterial; }
    public class Material : Object { }

    public sealed class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        // where a camera looks
        public Vector3 forward = Vector3.forward;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }
        // keeps the world position, as Unity does
        public Transform parent
        {
            get => _parent;
            set { var p = position; _parent?.children.Remove(this); _parent = value; value?.children.Add(this); position = p; }
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        /// <summary>
        /// A zero vector gives NaN components here, while Unity returns the zero vector.
        /// </summary>
        public Vector3 normalized => this * (1 / magnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion { public static Quaternion identity => default; }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public Vector3 ClosestPoint(Vector3 point) => Vector3.Max(min, Vector3.Min(max, point));
        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;
        // the faces count as inside
        public bool Contains(Vector3 point) => SqrDistance(point) == 0f;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public abstract Bounds bounds { get; }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size;
        public override Bounds bounds => new(transform.position + center, size);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q) =>
            GameObject.scene.Where(g => g.activeSelf && (layerMask & 1 << g.layer) != 0).SelectMany(g => g.components.OfType<Collider>())
                .Where(c => c.enabled && (!c.isTrigger || q != QueryTriggerInteraction.Ignore));

        // Unsorted, as in Unity. A ray that starts inside a box, or runs along one of its faces,
        // doesn't hit it.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                Vector3 lo = b.min, hi = b.max;
                float enter = float.NegativeInfinity, exit = maxDistance;
                for (int i = 0; i < 3; i++)
                {
                    float o = origin[i], d = direction[i];
                    if (d == 0f) { if (o <= lo[i] || o >= hi[i]) exit = -1f; continue; }
                    float t1 = (lo[i] - o) / d, t2 = (hi[i] - o) / d;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter >= 0f && enter <= exit)
                    hits.Add(new RaycastHit { point = b.ClosestPoint(origin + direction * enter), distance = enter, collider = c });
            }
            return hits.ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask, queryTriggerInteraction).Any(c => c.bounds.SqrDistance(position) < radius * radius);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layermask, queryTriggerInteraction).Any(c =>
            {
                var b = c.bounds;
                var d = b.center - center;
                return Math.Abs(d.x) < halfExtents.x + b.extents.x && Math.Abs(d.y) < halfExtents.y + b.extents.y && Math.Abs(d.z) < halfExtents.z + b.extents.z;
            });
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Counts from when this clock is created, not from start-up as Unity does.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    // Not Unity API: the engine's own part, run by the host program.
    public static class Engine
    {
        // one frame: Update, then LateUpdate, of every enabled component of every active object
        public static void RunFrame()
        {
            // Start is never called here, unlike Unity, which calls it once before a component's
            // first Update.
            foreach (var step in new[] { "Update", "LateUpdate" })
                foreach (var c in GameObject.scene.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<Behaviour>().Where(b => b.enabled).ToList())
                    Call(c, step);
        }
        // a new scene: every object not kept by DontDestroyOnLoad is destroyed
        public static void LoadScene()
        {
            foreach (var g in GameObject.scene.Where(g => !g.keep).ToList())
            {
                GameObject.scene.Remove(g);
                g.destroyed = g.transform.destroyed = true;
                g.components.ForEach(c => c.destroyed = true);
            }
        }
        internal static void Call(Component c, string method) =>
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
    }
}
