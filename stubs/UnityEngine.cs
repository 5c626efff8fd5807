// Stand-in for the Unity engine's object model (UnityEngine): objects live in memory, nothing is
// drawn, and a frame loop that the host calls runs the behaviours. Written from this plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    /// <summary>Base of every engine object; <c>== null</c> is true once it is destroyed.</summary>
    public class Object
    {
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>
        /// Does nothing, since this stub has no scene loads for an object to survive.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Destruction happens at once, and OnDestroy runs inside this call. Unity defers both to
        /// the end of the frame, so later code in the same frame sees the object gone here but
        /// still alive in Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.Destroy();
            else if (obj is Component c && !(c is Transform)) { c.destroyed = true; c.gameObject.components.Remove(c); }
            else if (!(obj is null)) obj.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, parent, false);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// Copies a GameObject with its children and components (references inside the copy point at
        /// the copy), a component's whole GameObject, or any other object's fields.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.Copy();
            var map = new Dictionary<object, object>();
            GameObject copy = source.CloneTree(map);
            // Remap redirects single references and arrays of components. List fields and
            // GameObject arrays keep pointing at the original, whereas Unity redirects any
            // serialized reference into the copied hierarchy.
            foreach (Component c in map.Values.OfType<Component>()) Remap(c, map);
            copy.transform.SetParent(parent, worldPositionStays);
            copy.Wake();
            return (T)map[original];
        }

        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out object mapped)) f.SetValue(c, mapped);
                    else if (v is Object[] arr && f.FieldType.GetElementType().IsSubclassOf(typeof(Component)))
                    {
                        var copy = (Object[])arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (!(copy[i] is null) && map.TryGetValue(copy[i], out object m)) copy[i] = (Object)m;
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        internal bool asset;
        public bool activeSelf { get; private set; } = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            Live.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public bool activeInHierarchy =>
            !destroyed && !asset && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is ever sent, either here or when enabled changes. Unity sends
        /// both whenever activity changes.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b) b.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>This object's components and its children's, depth first; inactive children only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
                if (includeInactive || child.gameObject.activeSelf)
                    foreach (GameObject g in child.gameObject.Tree(includeInactive))
                        yield return g;
        }

        /// <summary>Runs Awake on the behaviours that have not had it, once they are active in the hierarchy.</summary>
        internal void Wake()
        {
            foreach (GameObject g in Tree())
                foreach (Behaviour b in g.components.OfType<Behaviour>().ToList())
                    b.Wake();
        }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var copy = (GameObject)Copy();
            map[this] = copy;
            copy.asset = false;
            copy.components = new List<Component>();
            foreach (Component c in components)
            {
                // MemberwiseClone copies private and non-serialized fields too, whereas Unity's
                // Instantiate copies only serialized fields and leaves the rest at their initial
                // values.
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                cc.OnCopied();
                map[c] = cc;
                copy.components.Add(cc);
            }
            copy.transform._parent = null;
            foreach (Transform child in transform.children)
            {
                GameObject cg = child.gameObject.CloneTree(map);
                cg.transform._parent = copy.transform;
                copy.transform.children.Add(cg.transform);
            }
            Live.Add(copy);
            return copy;
        }

        internal void Destroy()
        {
            foreach (GameObject g in Tree().ToList())
            {
                foreach (Behaviour b in g.components.OfType<Behaviour>().ToList()) b.Destroyed();
                g.destroyed = true;
                foreach (Component c in g.components) c.destroyed = true;
                Live.Remove(g);
            }
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Called on a fresh copy made by Instantiate, before references are pointed at the copy.</summary>
        internal virtual void OnCopied() { }
    }

    /// <summary>A component with an enabled flag; Awake, Start, Update and LateUpdate are found by name.</summary>
    public class Behaviour : Component
    {
        public bool enabled = true;
        private bool _awoken, _started;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal override void OnCopied() => _awoken = _started = false;

        internal void Wake()
        {
            if (_awoken || !gameObject.activeInHierarchy) return;
            _awoken = true;
            Send("Awake");
        }

        /// <summary>OnDestroy, for a behaviour that has had its Awake.</summary>
        internal void Destroyed()
        {
            if (_awoken && !destroyed) Send("OnDestroy");
        }

        internal void Send(string message)
        {
            if (!Messages.TryGetValue((GetType(), message), out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(GetType(), message)] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Unity] exception in {GetType().Name}.{message}: {e.InnerException}"); }
        }

        /// <summary>One frame: Start for the behaviours that have not started, then Update, then LateUpdate.</summary>
        internal static void RunFrame()
        {
            Func<Behaviour, bool> running = b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;
            List<Behaviour> all = GameObject.Live.ToList().SelectMany(g => g.components.OfType<Behaviour>()).ToList();
            foreach (Behaviour b in all.Where(b => !b._started).ToList())
                if (running(b)) { b._started = true; b.Send("Start"); }
            foreach (Behaviour b in all) if (running(b) && b._started) b.Send("Update");
            foreach (Behaviour b in all) if (running(b) && b._started) b.Send("LateUpdate");
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        internal override void OnCopied() => children = new List<Transform>();
        /// <summary>
        /// Looks only among direct children, by exact name. Unity's Find also takes a path such as
        /// "a/b".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            gameObject.Wake();
        }

        public Matrix4x4 localToWorldMatrix =>
            _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale)
                            : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    /// <summary>The frame loop that the host drives, one call a frame.</summary>
    public static class PlayerLoop
    {
        public const float FrameTime = 1f / 60f;

        /// <summary>Destroys every object, as a fresh start of the game would find it.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject g in GameObject.Live.ToList()) Object.Destroy(g);
        }

        public static void RunFrame()
        {
            // Each frame counts as exactly 1/60 s, whatever time has passed, unlike Unity, which
            // measures real elapsed time.
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Time.time += FrameTime;
            Behaviour.RunFrame();
            InputSystem.Keyboard.current.ReleaseAll();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Gives values from 0 up to but not including 1, where Unity's Random.value can also
        /// return 1.
        /// </summary>
        public static float value => (float)Rng.NextDouble();
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    }
}
