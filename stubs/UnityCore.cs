// Stand-in for Unity's scene model (UnityEngine.Object, GameObject, Component, Transform,
// MonoBehaviour), its input, time and physics queries, and the player loop that Unity runs
// (Engine.Frame). Plain: no renderer; objects, components and colliders are kept in lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(original, (position, rotation));

        static Object Copy(Object original, (Vector3, Quaternion)? at)
        {
            GameObject go = original as GameObject ?? ((Component)original).gameObject;
            GameObject copy = go.Clone(null, at);
            copy.Wake();
            return original is GameObject ? copy : copy.components[go.components.IndexOf((Component)original)];
        }

        public static T FindObjectOfType<T>() where T : Object =>
            GameObject.All.Where(g => !g.destroyed).SelectMany(g => g.components).OfType<T>().FirstOrDefault(c => c);

        /// <summary>
        /// Destroys at once, children and OnDestroy included, where Unity delays the destruction
        /// until after the current frame's Update loop, so here the object tests false and leaves
        /// GameObject.All straight away.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) { c.gameObject.components.Remove(c); c.Kill(); }
            else obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        // Every live scene object; prefabs (Prefab: true) are not in it and never wake.
        public static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        public bool Prefab { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, bool prefab)
        {
            this.name = name;
            Prefab = prefab;
            transform = new Transform();
            Attach(transform);
            if (!prefab) All.Add(this);
        }

        void Attach(Component c) { c.go = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake runs even when the object is inactive, where Unity calls Awake only once the
            // object is active.
            if (!Prefab && c is MonoBehaviour b) b.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } c) return c;
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                list.AddRange(t.gameObject.components.OfType<T>());
                foreach (Transform child in t.children) Walk(child);
            }
            Walk(transform);
            return list.ToArray();
        }
        public void SetActive(bool value) => activeSelf = value;

        internal GameObject Clone(Transform parent, (Vector3 pos, Quaternion rot)? at)
        {
            // A copy of a clone keeps its name here, where Unity appends (Clone) again.
            var copy = new GameObject(name.EndsWith("(Clone)") || parent != null ? name : name + "(Clone)") { layer = layer, activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            if (parent != null) copy.transform.SetParent(parent, false);
            if (at is { } p) copy.transform.SetPositionAndRotation(p.pos, p.rot);
            foreach (Component c in components.Skip(1))
            {
                Component clone = c.CloneFor(copy);
                copy.Attach(clone);
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.Clone(copy.transform, null);
            return copy;
        }

        // Awake on every behaviour of a new instance and its children, once all are in place.
        internal void Wake()
        {
            // Includes inactive children, so Awake runs on behaviours that Unity would leave
            // asleep until they are activated.
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) b.Call("Awake");
        }

        internal void Kill()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
            foreach (Component c in components) c.Kill();
            transform.SetParent(null, true);
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public new string name { get => go.name; set => go.name = value; }

        internal virtual Component CloneFor(GameObject owner)
        {
            var c = (Component)MemberwiseClone();
            c.go = owner;
            return c;
        }
        internal void Kill()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b) b.Call("OnDestroy");
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Quaternion inv = Quaternion.Inverse(rotation);
                return Matrix4x4.TRS(inv * -position, inv);
            }
        }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }
        internal override Component CloneFor(GameObject owner) => throw new InvalidOperationException();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    // Unity's player loop, run by the host: Update on every live behaviour, then LateUpdate,
    // then OnGUI; time and the frame count advance and the input of the frame is consumed.
    public static class Engine
    {
        public static void Frame(float dt)
        {
            Time.time += dt;
            Time.deltaTime = dt;
            Time.frameCount++;
            // No Start or OnEnable is ever sent, and OnGUI runs once per frame, where Unity sends
            // Start before a behaviour's first Update and OnGUI once per GUI event.
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                if (message == "OnGUI") GUILayout.Drawn.Clear();
                foreach (GameObject go in GameObject.All.ToList())
                {
                    // Only the object's own flag is checked, so a child of an inactive parent
                    // still updates here, unlike Unity, which goes by activeInHierarchy.
                    if (go.destroyed || !go.activeSelf) continue;
                    foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
                        if (!b.destroyed && b.enabled) b.Call(message);
                }
            }
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size, unlike Unity, which reports the window's current size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    // Key state set by the host for the frame to come: a press shows as GetKeyDown for one
    // frame, a release as GetKeyUp; the wheel axis holds for one frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new(), down = new(), up = new();
        static float wheel;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static float GetAxis(string axis) => axis == "Mouse ScrollWheel" ? wheel : 0f;
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static void Scroll(float notch) => wheel = notch;
        internal static void EndFrame() { down.Clear(); up.Clear(); wheel = 0f; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "", "", "smoke", "viewblock", "WaterVolume", "weapon", "blocker", "pathblocker", "" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Physics
    {
        // Colliders of live, active objects whose bounds meet the oriented box.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction q)
        {
            Quaternion inv = Quaternion.Inverse(orientation);
            int n = 0;
            foreach (GameObject go in GameObject.All.ToList())
            {
                // As in the player loop, an inactive parent does not hide its children's colliders
                // here, unlike Unity.
                if (!go.activeSelf || (layerMask & 1 << go.layer) == 0) continue;
                foreach (Collider c in go.components.OfType<Collider>())
                {
                    if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore) || n >= results.Length) continue;
                    Bounds b = c.bounds;
                    Vector3 local = inv * (b.center - center);
                    // On each of the box's axes, the bounds reach as far as their extents projected on it.
                    float Reach(Vector3 axis) { axis = orientation * axis; return b.extents.x * Math.Abs(axis.x) + b.extents.y * Math.Abs(axis.y) + b.extents.z * Math.Abs(axis.z); }
                    // Tests each collider's axis-aligned bounds rather than its true shape, so a
                    // turned box collider can match where Unity's exact test would not.
                    if (Math.Abs(local.x) <= halfExtents.x + Reach(Vector3.right) && Math.Abs(local.y) <= halfExtents.y + Reach(Vector3.up)
                        && Math.Abs(local.z) <= halfExtents.z + Reach(Vector3.forward))
                        results[n++] = c;
                }
            }
            return n;
        }
        public static void SyncTransforms() { }
    }
}
