// Stand-in for Unity's engine core (UnityEngine): objects, the scene graph, components, time,
// coroutines and the player loop, which the host (example or test) drives frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object o) => o is Object x ? this == x : o is null && !this;
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal virtual void DestroyNow() { destroyed = true; }
        /// <summary>
        /// Destroy takes effect at once here, so the object compares as null on the very next line,
        /// while Unity only marks it and destroys it at the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.DestroyNow(); }

        public static T Instantiate<T>(T original) where T : Object
        {
            switch (original)
            {
                case GameObject go: return (T)(Object)go.Clone();
                case Component c:
                    GameObject copy = c.gameObject.Clone();
                    return (T)(Object)copy.GetComponents<Component>()[Array.IndexOf(c.gameObject.GetComponents<Component>(), c)];
                case Material m: return (T)(Object)new Material(m);
                // Only GameObjects, components and materials can be copied here; any other type,
                // such as a Mesh or a Texture2D, throws NotSupportedException, while Unity's
                // Instantiate copies any Object.
                default: throw new NotSupportedException("Instantiate " + typeof(T).Name);
            }
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = copy is GameObject go ? go.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public struct Scene
    {
        internal bool valid;
        public string name { get; internal set; }
        public bool IsValid() => valid;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static bool BuildingPrefabs;
        internal static IEnumerable<GameObject> Live => All.Where(g => !g.isPrefab).ToArray();
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;
        bool active = true, dying;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            isPrefab = BuildingPrefabs;
            All.Add(this);
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene { valid = !isPrefab, name = isPrefab ? "" : SceneManagement.SceneManager.activeScene };

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake is sent here, to behaviours that have not yet woken; Unity also sends
            // OnEnable on activation and OnDisable on deactivation, and no such message is sent
            // anywhere in this engine.
            if (activeInHierarchy) foreach (Behaviour b in GetComponentsInChildren<Behaviour>(false)) b.EnsureAwake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.OnAdded();
            if (c is Behaviour b && activeInHierarchy) b.EnsureAwake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject g, bool inactive, List<T> found)
        {
            if (!inactive && !g.activeSelf) return;
            found.AddRange(g.components.OfType<T>());
            foreach (Transform child in g.transform.children.ToArray()) Collect(child.gameObject, inactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (dying) return;
            dying = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Enumerable.Reverse(components.ToArray())) c.Remove();
            destroyed = true;
            transform.parent?.children.Remove(transform);
            All.Remove(this);
        }

        // Copies the whole hierarchy; references inside it point to the copies, as Unity does.
        internal GameObject Clone()
        {
            var map = new Dictionary<object, object>();
            GameObject copy = CloneTree(this, null, map);
            foreach (object o in map.Values.ToArray())
                if (o is Component c && !(c is Transform)) Remap(c, c.GetType(), map);
            foreach (Behaviour b in copy.GetComponentsInChildren<Behaviour>(false)) b.EnsureAwake();
            return copy;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            bool was = BuildingPrefabs;
            BuildingPrefabs = parent != null && parent.gameObject.isPrefab;
            var copy = new GameObject(parent == null ? source.name + "(Clone)" : source.name) { tag = source.tag, active = source.active };
            BuildingPrefabs = was;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.CopyLocal(source.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in source.components.Skip(1))
            {
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                copy.components.Add(cc);
                cc.OnAdded();
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children.ToArray()) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        static void Remap(object target, Type type, Dictionary<object, object> map)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(target, RemapValue(f.GetValue(target), map));
                }
        }

        static object RemapValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out object mapped)) return mapped;
            Type t = v.GetType();
            if (v is Object || t.IsPrimitive || t.IsEnum || v is string || v is Delegate || t.IsValueType) return v;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapValue(copy.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list) copy.Add(RemapValue(item, map));
                return copy;
            }
            if (t.IsSerializable)
            {
                object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
                map[v] = copy;
                Remap(copy, t, map);
                return copy;
            }
            return v;
        }
    }

    public enum PrimitiveType { Sphere, Cube }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal virtual void OnAdded() { }
        internal virtual object Copy() => MemberwiseClone();
        internal override void DestroyNow() { if (!(this is Transform)) { gameObject.components.Remove(this); Remove(); } }
        internal virtual void Remove() { destroyed = true; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        internal bool awoken, started;
        internal List<(IEnumerator routine, float until)> routines = new List<(IEnumerator, float)>();
        internal void EnsureAwake()
        {
            if (awoken || gameObject.isPrefab) return;
            awoken = true;
            Engine.Call(this, "Awake");
        }
        internal override object Copy()
        {
            var b = (Behaviour)base.Copy();
            b.routines = new List<(IEnumerator, float)>();
            b.awoken = b.started = false;
            return b;
        }
        // OnDestroy runs while the object still compares as alive, as in Unity.
        internal override void Remove()
        {
            bool live = awoken && !destroyed;
            if (live) Engine.Call(this, "OnDestroy");
            destroyed = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            routines.Add((routine, 0f));
            Engine.Advance(this, routines.Count - 1);
            return new Coroutine();
        }
    }

    public sealed class Coroutine { }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Resources
    {
        /// <summary>
        /// Only components on GameObjects, prefabs included, are returned here, so asking for
        /// GameObject, Material or Texture finds nothing; Unity also returns loaded assets and
        /// GameObjects themselves.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.All.ToArray().SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    // The player loop. The host calls Step for each frame of 1/60 s of game time.
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static float fixedDebt;
        public static readonly List<string> Errors = new List<string>();
        public static string ScreenText { get; private set; } = "";

        public static void Reset()
        {
            foreach (GameObject g in GameObject.All.ToArray()) if (g) g.DestroyNow();
            GameObject.All.Clear();
            Physics.colliders.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = Time.unscaledDeltaTime = fixedDebt = 0f;
            Errors.Clear();
            ScreenText = "";
            GUI.color = Color.white;
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            Random.InitState(1);
        }

        public static void Run(float seconds)
        {
            for (int frames = Mathf.Max(1, (int)Math.Round(seconds / FrameSeconds)); frames > 0; frames--) Step();
        }

        public static void Step()
        {
            Time.deltaTime = Time.unscaledDeltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            InputSystem.Keyboard.current.BeginFrame();
            // Start runs before the first FixedUpdate of its frame, as in Unity, but no OnEnable
            // or OnDisable pass exists here between Awake and Start.
            Each(b => { if (!b.started) { b.started = true; Call(b, "Start"); } });
            for (fixedDebt += FrameSeconds; fixedDebt >= Time.fixedDeltaTime; fixedDebt -= Time.fixedDeltaTime)
            {
                Time.deltaTime = Time.fixedDeltaTime;
                Each(b => Call(b, "FixedUpdate"));
                Time.deltaTime = FrameSeconds;
            }
            Each(b => Call(b, "Update"));
            Each(b => { for (int i = 0; i < b.routines.Count; i++) if (Time.time >= b.routines[i].until) Advance(b, i--); });
            Each(b => Call(b, "LateUpdate"));
            GUI.lines.Clear();
            Each(b => Call(b, "OnGUI"));
            ScreenText = string.Join("\n", GUI.lines.Concat(Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None)
                .Where(t => t.enabled && t.GetComponentInParent<Canvas>() && t.GetComponentInParent<Canvas>().enabled).Select(t => t.text)));
        }

        static void Each(Action<Behaviour> phase)
        {
            foreach (Behaviour b in Object.FindObjectsByType<Behaviour>(FindObjectsSortMode.None))
                if (b && b.enabled && b.gameObject.activeInHierarchy) phase(b);
        }

        internal static void Advance(Behaviour b, int index)
        {
            IEnumerator routine = b.routines[index].routine;
            bool more;
            try { more = routine.MoveNext(); }
            catch (Exception e) { Report(e); more = false; }
            if (!more) { b.routines.RemoveAt(index); return; }
            // Only WaitForSeconds is honoured here: a yielded nested IEnumerator or Coroutine just
            // waits about one frame, while Unity waits for that coroutine to finish.
            b.routines[index] = (routine, routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time + FrameSeconds / 2);
        }

        internal static void Call(Behaviour b, string message)
        {
            Type type = b.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = m;
            }
            if (m == null) return;
            // Methods are invoked and their return value dropped, so a Start or other message
            // declared as IEnumerator never runs its body here, while Unity starts such a Start as
            // a coroutine.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        static void Report(Exception e)
        {
            Errors.Add(e.ToString());
            Console.Error.WriteLine("[Unity exception] " + e);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        internal static string activeScene = "";
        public static Scene GetActiveScene() => new Scene { valid = true, name = activeScene };
        /// <summary>
        /// Only the scene name changes here; Unity loads the scene on a later frame and destroys
        /// the objects of the scene it replaces, which this call leaves alive.
        /// </summary>
        public static void LoadScene(string name) { activeScene = name; }
    }
}
