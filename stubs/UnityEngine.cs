// Plain stand-in for the Unity engine: objects, hierarchy maths and the frame loop that the plug-in
// and the other stand-ins call. Engine.Step is one frame; the host's part calls it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        public virtual string name { get; set; }

        // A destroyed object compares equal to null and converts to false, as in the engine.
        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (object)a == b || !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o) => Engine.doomed.Add(o);

        public static void DestroyImmediate(Object o) {
            if (!o) return;
            var parts = o is GameObject go ? go.GetComponentsInChildren<Component>(true) : o is Component c ? new[] { c } : new Component[0];
            // Only OnDisable is sent here, with no OnDestroy, which Unity also calls on a
            // destroyed behaviour.
            foreach (var b in parts.OfType<MonoBehaviour>()) if (b.awoken && b.gameObject.activeInHierarchy) b.Send("OnDisable");
            if (o is GameObject g) {
                g.transform.SetParent(null, false);
                foreach (var t in parts.OfType<Transform>()) t.gameObject.destroyed = true;
            } else if (o is Component k) k.gameObject.components.Remove(k);
            foreach (var p in parts) p.destroyed = true;
            o.destroyed = true;
        }

        // A deep copy: references to objects inside the copied hierarchy point at their copies.
        public static GameObject Instantiate(GameObject original, Transform parent) {
            var map = new Dictionary<Object, Object>();
            var copies = new List<Component>();
            Transform Clone(Transform t, Transform p) {
                var go = new GameObject(t.name) { active = t.gameObject.active };
                map[t.gameObject] = go; map[t] = go.transform;
                go.transform.SetParent(p, false);
                go.transform.localPosition = t.localPosition; go.transform.localRotation = t.localRotation; go.transform.localScale = t.localScale;
                foreach (var c in t.gameObject.components.Where(c => c is not Transform)) {
                    // MemberwiseClone copies every field, including private unserialized ones, and
                    // shares any collection except an Object array; Unity copies only serialized
                    // fields.
                    var k = (Component)c.MemberwiseClone();
                    k.gameObject = go; go.components.Add(k); map[c] = k; copies.Add(k);
                }
                foreach (Transform child in t) Clone(child, go.transform);
                return go.transform;
            }
            var root = Clone(original.transform, parent);
            foreach (var k in copies) {
                for (var type = k.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        var v = f.GetValue(k);
                        if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(k, m);
                        else if (v is Object[] list) {
                            list = (Object[])list.Clone();
                            for (int i = 0; i < list.Length; i++) if (list[i] is not null && map.TryGetValue(list[i], out m)) list[i] = m;
                            f.SetValue(k, list);
                        }
                    }
                // Awake is put off to the next Engine.Step, whereas Unity runs Awake during
                // Instantiate for active objects.
                if (k is MonoBehaviour b) b.awoken = b.started = false;
                Engine.all.Add(k);
            }
            return root.gameObject;
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public Transform transform { get; }

        public GameObject(string name) { this.name = name; transform = Add(new Transform()); }

        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here: no OnEnable, OnDisable or Awake is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new() {
            var c = Add(new T());
            (c as MonoBehaviour)?.Wake();
            return c;
        }

        private T Add<T>(T c) where T : Component { c.gameObject = this; components.Add(c); Engine.all.Add(c); return c; }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).OfType<T>().ToArray();

        private IEnumerable<Component> Walk(bool includeInactive) => !includeInactive && !active ? Enumerable.Empty<Component>()
            : components.Concat(transform.children.SelectMany(t => t.gameObject.Walk(includeInactive)));
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component {
        internal bool awoken, started;
        internal void Wake() { if (!awoken && gameObject.activeInHierarchy) { awoken = true; Send("Awake"); } }
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    public static class Engine {
        internal static readonly List<Component> all = new List<Component>();
        internal static readonly List<Object> doomed = new List<Object>();

        // One frame: Awake and Start where due, Update, the animators, LateUpdate by execution order,
        // then what Destroy queued.
        public static void Step(float deltaTime = 0.02f) {
            Time.frameCount++; Time.deltaTime = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime;
            all.RemoveAll(c => !c);
            var live = all.OfType<MonoBehaviour>().Where(b => b.gameObject.activeInHierarchy).ToList();
            foreach (var b in live) b.Wake();
            foreach (var b in live) if (b && !b.started) { b.started = true; b.Send("Start"); }
            foreach (var b in live) if (b) b.Send("Update");
            foreach (var a in all.OfType<Animator>().ToList()) if (a && a.gameObject.activeInHierarchy) a.Advance();
            // DefaultExecutionOrder orders LateUpdate only; in Unity it also orders Awake, Start
            // and Update.
            foreach (var b in live.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)) if (b) b.Send("LateUpdate");
            foreach (var o in doomed.ToList()) Object.DestroyImmediate(o);
            doomed.Clear();
        }
    }

    public static class Time {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class Transform : Component, IEnumerable {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public void SetParent(Transform p, bool worldPositionStays) {
            Vector3 pos = position; Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            // Only world position and rotation are kept; Unity's SetParent with worldPositionStays
            // also adjusts localScale to keep world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Quaternion rotation {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 position {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) {
            Vector3 s = lossyScale, local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
        public bool IsChildOf(Transform p) {
            for (var t = this; t; t = t.parent) if (t == p) return true;
            return false;
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal N.Vector3 num => new N.Vector3(x, y, z);

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 zero => default;
        public float magnitude => num.Length();
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.num + b.num);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.num - b.num);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.num * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.num / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).num.LengthSquared() < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.num * b.num);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.magnitude > max ? v * (max / v.magnitude) : v;
    }

    public struct Quaternion {
        internal N.Quaternion q;
        private const float Deg = MathF.PI / 180f;
        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };
        // Z first, then X, then Y, as the engine turns Euler angles.
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { q = N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg) };
        public static Quaternion Inverse(Quaternion r) => new Quaternion { q = N.Quaternion.Inverse(r.q) };
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new Quaternion { q = N.Quaternion.Slerp(a.q, b.q, Mathf.Clamp(t, 0f, 1f)) };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };
        public static Vector3 operator *(Quaternion r, Vector3 v) => new Vector3(N.Vector3.Transform(v.num, r.q));
        public static bool operator ==(Quaternion a, Quaternion b) => N.Quaternion.Dot(a.q, b.q) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    }

    public struct Bounds {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public void Encapsulate(Bounds b) {
            var min = N.Vector3.Min((center - size / 2f).num, (b.center - b.size / 2f).num);
            var max = N.Vector3.Max((center + size / 2f).num, (b.center + b.size / 2f).num);
            center = new Vector3((min + max) / 2f); size = new Vector3(max - min);
        }
    }

    public static class Mathf {
        public const float PI = MathF.PI;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Round(float f) => MathF.Round(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Min(float a, float b) => a < b ? a : b;
        /// <summary>
        /// An empty array throws here through LINQ, while Unity returns 0.
        /// </summary>
        public static float Max(params float[] values) => values.Max();
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    }

    // A renderer's extent in its own space is set by whoever builds it; bounds are that, placed and scaled.
    public class Renderer : Component {
        public Vector3 size;
        /// <summary>
        /// Rotation is ignored, whereas Unity's bounds enclose the rotated extent.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(size, transform.lossyScale));
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Transform[] bones = new Transform[0]; }
}

namespace UnityEngine.AddressableAssets {
    // The game's prefabs by key; the host's part registers them.
    public static class Addressables {
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static Handle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new Handle<T>(assets.TryGetValue((string)key, out var asset) ? asset as T : null);
    }
    public readonly struct Handle<T> {
        private readonly T result;
        public Handle(T result) => this.result = result;
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.Networking {
    public struct NetworkInstanceId {
        public uint Value;
        public NetworkInstanceId(uint value) => Value = value;
    }
}
