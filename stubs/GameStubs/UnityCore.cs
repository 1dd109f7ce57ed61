// Stand-in for Unity's object model (UnityEngine.CoreModule): objects that compare equal to null
// once destroyed, game objects with components and a transform hierarchy, scenes, the clocks the
// host advances each frame, and a few engine facts. Not an engine: nothing renders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps Unity's object model in plain managed lists driven by the host, and itself sends only
    /// the Awake and OnDestroy messages; the marks below show where it acts unlike the engine.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal bool _destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => (object)o == null || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Returns just the name, whereas Unity appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        // Destroyed at once: Unity waits for the end of the frame, nothing here depends on it.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyAll(); break;
                case Transform t: break; // a transform goes only with its object
                case Component c: c.gameObject?.RemoveComponent(c); c.Kill(); break;
                default: obj._destroyed = true; break;
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only game objects can be copied here; Unity also instantiates components and assets.
            if (original is GameObject go) return (T)(Object)go.CloneInto(parent);
            throw new NotSupportedException("Instantiate of " + original?.GetType().Name);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        /// <summary>
        /// Only components are gathered, so asking for GameObject gives an empty array, unlike
        /// Unity, which returns the active game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.Live.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.Components)
                .Where(c => includeInactive || !(c is Behaviour b) || b.enabled)
                .OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene { get; internal set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.ActiveScene;
            transform = new Transform();
            Attach(transform);
            Live.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, as Unity would send.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake runs at once even on an inactive object, while Unity waits until the object
            // first becomes active.
            if (c is MonoBehaviour mb) mb.SendMessage("Awake");
            return c;
        }

        internal void RemoveComponent(Component c) => Components.Remove(c);

        internal void DestroyAll()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var c in Components.ToArray()) c.Kill();
            transform.SetParent(null, true);
            Components.Clear();
            Live.Remove(this);
            _destroyed = true;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => Components.Where(type.IsInstanceOfType).ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        // A deep copy of this object, its children and components; references that point inside
        // the copied hierarchy are pointed at the copies.
        internal GameObject CloneInto(Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(this, parent, map);
            // Every field, private and non-serialized ones included, is copied, and no Awake is
            // sent to the copies; Unity copies only serialized fields and runs Awake on active
            // clones.
            foreach (var pair in map.ToArray())
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            // The root gets the (Clone) suffix only when it keeps its source's parent; Unity adds
            // it to every instantiated root.
            var go = new GameObject(src.name + (parent == src.transform.parent ? "(Clone)" : "")) { layer = src.layer, tag = src.tag, _active = src._active };
            go.scene = src.scene;
            map[src] = go; map[src.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            if (parent == null) { go.transform.position = src.transform.position; go.transform.rotation = src.transform.rotation; }
            foreach (var c in src.Components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.transform.Children.ToArray()) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    if (v != null && map.TryGetValue(v, out var mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal virtual void Kill()
        {
            if (_destroyed) return;
            _destroyed = true;
            if (this is MonoBehaviour mb) mb.SendMessage("OnDestroy");
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.CollectInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Calls a Unity message (Awake, LateUpdate, OnGUI, OnDestroy, ...) the way the engine does:
        // by name, whatever its access.
        public void SendMessage(string message)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(p, lossyScale);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public bool IsChildOf(Transform t)
        {
            for (var c = this; c != null; c = c._parent) if (c == t) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                cur = cur.Children.FirstOrDefault(c => c.name == part || c.gameObject.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(i, 0, _parent.Children.Count), this);
        }

        internal T[] CollectInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Walk(this, includeInactive, list);
            return list.ToArray();
        }

        static void Walk<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.Components.OfType<T>());
            foreach (var c in t.Children) Walk(c, includeInactive, list);
        }

        internal override void Kill() => _destroyed = true;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
    }

    public static class Resources
    {
        // Every live object, inactive ones too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    // The clocks; the host advances them once a frame.
    public static class Time
    {
        public static float time { get; set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; set; } = 1f / 60f;
        /// <summary>
        /// Equals deltaTime here instead of Unity's smoothed average over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float unscaledTime => time;
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }

        public static void Advance(float dt)
        {
            deltaTime = dt; time += dt; realtimeSinceStartup += dt; frameCount++;
        }
    }

    public static class Random
    {
        /// <summary>
        /// Fixed seed, so every run yields the same sequence, unlike Unity, which seeds from the
        /// clock at startup.
        /// </summary>
        static readonly System.Random Rng = new System.Random(1);
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These sizes are fixed values the host may set, not read from the machine as in Unity.
        /// </summary>
        public static int systemMemorySize { get; set; } = 16384;
        public static int graphicsMemorySize { get; set; } = 4096;
        public static Func<UnityEngine.Experimental.Rendering.GraphicsFormat, bool> FormatSupported = _ => true;
        public static bool IsFormatSupported(UnityEngine.Experimental.Rendering.GraphicsFormat format, UnityEngine.Experimental.Rendering.FormatUsage usage) => FormatSupported(format);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [3] = "Player", [4] = "Water", [5] = "UI",
            [8] = "Room", [9] = "InteractableObject", [10] = "Colliders", [11] = "Triggers", [30] = "Enemies",
        };
        /// <summary>
        /// Names come from the fixed table above, not from the project's layer settings as in
        /// Unity.
        /// </summary>
        public static string LayerToName(int layer) => Names.TryGetValue(layer, out var n) ? n : "";
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal string _name;
        internal bool _loaded;
        public string name => _name;
        public bool isLoaded => _loaded && SceneManager.Loaded.Contains(_name);
        public bool IsValid() => _name != null;
        public static bool operator ==(Scene a, Scene b) => a._name == b._name;
        public static bool operator !=(Scene a, Scene b) => a._name != b._name;
        public bool Equals(Scene o) => this == o;
        public override bool Equals(object o) => o is Scene s && this == s;
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        internal static readonly List<string> Loaded = new List<string>();
        // The scene new objects belong to.
        public static Scene ActiveScene;

        public static int sceneCount => Loaded.Count;
        public static Scene GetSceneAt(int i) => new Scene { _name = Loaded[i], _loaded = true };

        public static Scene Load(string name)
        {
            if (!Loaded.Contains(name)) Loaded.Add(name);
            return new Scene { _name = name, _loaded = true };
        }

        public static void Unload(string name)
        {
            Loaded.Remove(name);
            foreach (var go in GameObject.Live.Where(g => g.scene.name == name).ToArray()) Object.Destroy(go);
        }
    }
}
