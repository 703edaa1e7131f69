// Stand-in for the Unity engine: only the members SoloCrates and the other stand-ins use, with the
// engine behaviour they need (object hierarchy, components, clone, destroy, frames, coroutines, events).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        static bool Gone(Object o) => (object)o == null || o.destroyed;
        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Calls a message such as Awake or Update by name, private allowed.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        // Copies the object with its children and components. References inside the copy that point
        // into the original point at their copies; run-time event listeners are not copied.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original as GameObject ?? ((Component)(Object)original).gameObject, parent, map);
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                        else if (v is UnityEvent e) f.SetValue(c, e.CopyFor(map));
                    }
            if (copy.activeInHierarchy) copy.Wake();
            return (T)map[original];
        }

        static GameObject Copy(GameObject o, Transform parent, Dictionary<Object, Object> map)
        {
            // The copy keeps the original's name, while Unity's Instantiate appends (Clone) to it.
            var c = (GameObject)o.MemberwiseClone();
            map[o] = c;
            GameObject.all.Add(c);
            c.components = new List<Component>();
            foreach (var k in o.components)
            {
                // Every field is copied here, private and unserialized ones included, and lists
                // and other objects are shared with the original; Unity copies only serialized
                // fields and gives the clone its own collections.
                var n = (Component)k.MemberwiseClone();
                n.gameObject = c;
                n.awoken = n.started = false;
                c.components.Add(n);
                map[k] = n;
            }
            c.transform = (Transform)map[o.transform];
            c.transform.children = new List<Transform>();
            c.transform.parent = parent;
            foreach (var child in o.transform.children) Copy(child.gameObject, c.transform, map);
            return c;
        }

        // Removes the object (with its children and components) or the component at once.
        public static void DestroyImmediate(Object o)
        {
            // No OnDisable or OnDestroy message is sent here, unlike Unity, which calls them on
            // the destroyed components.
            if (o is Component c) { c.gameObject.components.Remove(c); c.destroyed = true; return; }
            var go = (GameObject)o;
            go.transform.parent = null;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                GameObject.all.Remove(t.gameObject);
                t.gameObject.destroyed = true;
                foreach (var k in t.gameObject.components) k.destroyed = true;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal List<Component> components = new();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; internal set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // A component's Awake runs when its object first becomes active.
        public void SetActive(bool value)
        {
            // Only Awake is sent here, whereas Unity also calls OnEnable and OnDisable when
            // activity changes.
            active = value;
            if (activeInHierarchy) Wake();
        }

        internal void Wake()
        {
            foreach (var c in GetComponentsInChildren<Component>(false))
                if (!c.awoken) { c.awoken = true; c.Send("Awake"); }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) { c.awoken = true; c.Send("Awake"); }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        // Itself and its descendants, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!active && !includeInactive) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children.ToList()) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        Transform p;
        internal List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        // Setting the parent keeps the local position, rotation and scale.
        public Transform parent
        {
            get => p;
            // Unity's parent setter keeps the world position instead, as SetParent with
            // worldPositionStays true does.
            set { p?.children.Remove(this); p = value; value?.children.Add(this); }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Quaternion rotation => p == null ? localRotation : p.rotation * localRotation;
        public Vector3 lossyScale => p == null ? localScale : Vector3.Scale(p.lossyScale, localScale);
        public Vector3 position => p == null ? localPosition : p.position + p.rotation * Vector3.Scale(p.lossyScale, localPosition);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var s = lossyScale;
            return Vector3.Scale(Quaternion.Inverse(rotation) * (point - position), new Vector3(1 / s.x, 1 / s.y, 1 / s.z));
        }
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine up to its first yield now; Engine.RunFrames resumes it once a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            // Every yield here waits exactly one frame whatever it returns, so a WaitForSeconds is
            // not honoured as in Unity, and no Coroutine handle is returned.
            if (routine.MoveNext()) Engine.routines.Add((this, routine, Engine.frame));
        }
    }

    public class CanvasRenderer : Component { }

    // Not an engine class: the host's frame loop.
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine, int frame)> routines = new();
        internal static int frame;

        // Each frame: Start once for new active components, Update, coroutines started in an earlier
        // frame take one step, LateUpdate; then the clock moves on.
        public static void RunFrames(int count = 1)
        {
            for (var i = 0; i < count; i++, frame++)
            {
                var live = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
                bool Runs(MonoBehaviour b) => b != null && b.gameObject.activeInHierarchy;
                foreach (var b in live) if (Runs(b) && !b.started) { b.started = true; b.Send("Start"); }
                foreach (var b in live) if (Runs(b)) b.Send("Update");
                foreach (var r in routines.Where(r => r.frame < frame).ToList())
                {
                    routines.Remove(r);
                    if (Runs(r.owner) && r.routine.MoveNext()) routines.Add((r.owner, r.routine, frame));
                }
                foreach (var b in live) if (Runs(b)) b.Send("LateUpdate");
                // The clock moves by a fixed 1/60 second per frame, whereas Unity's unscaledTime
                // follows real elapsed time.
                Time.unscaledTime += 1 / 60f;
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int Abs(int value) => Math.Abs(value);
        public static float Abs(float value) => Math.Abs(value);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1, 1, 1);
        internal System.Numerics.Vector3 N => new(x, y, z);
        internal static Vector3 Of(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
        internal static Vector3 Scale(Vector3 a, Vector3 b) => Of(a.N * b.N);
        public static Vector3 operator +(Vector3 a, Vector3 b) => Of(a.N + b.N);
        public static Vector3 operator -(Vector3 a, Vector3 b) => Of(a.N - b.N);
    }

    public struct Quaternion
    {
        System.Numerics.Quaternion q;
        public static Quaternion identity => new() { q = System.Numerics.Quaternion.Identity };
        public static Quaternion Inverse(Quaternion a) => new() { q = System.Numerics.Quaternion.Inverse(a.q) };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new() { q = a.q * b.q };
        public static Vector3 operator *(Quaternion a, Vector3 v) => Vector3.Of(System.Numerics.Vector3.Transform(v.N, a.q));
        /// <summary>
        /// Comparison is exact here, whereas Unity's Quaternion equality treats rotations as equal
        /// when their dot product is within a small epsilon of one.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => a.q == b.q;
        public static bool operator !=(Quaternion a, Quaternion b) => a.q != b.q;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public class UnityEvent
    {
        readonly List<(Object target, string method, UnityEventCallState state)> persistent = new();
        readonly List<UnityAction> calls = new();

        public void AddListener(UnityAction call) => calls.Add(call);
        // Not an engine call: what the editor stores when a listener is wired up in a scene.
        public void AddPersistentListener(Object target, string method) => persistent.Add((target, method, UnityEventCallState.RuntimeOnly));
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].target;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index] = persistent[index] with { state = state };

        public void Invoke()
        {
            foreach (var (target, method, state) in persistent.ToList())
                if (state != UnityEventCallState.Off && target != null) target.Send(method);
            foreach (var call in calls.ToList()) call();
        }

        internal UnityEvent CopyFor(Dictionary<Object, Object> map)
        {
            var copy = new UnityEvent();
            foreach (var l in persistent)
                copy.persistent.Add(l with { target = map.TryGetValue(l.target, out var n) ? n : l.target });
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new();
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;
        public string Code { get; }
    }

    public class Locale
    {
        public LocaleIdentifier Identifier { get; private set; }
        public static Locale CreateLocale(string code) => new() { Identifier = new LocaleIdentifier(code) };
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        // Set by the host; null means none chosen.
        public static Locale SelectedLocale { get; set; }
    }
}

namespace TMPro
{
    public enum FontStyles { Normal, Bold }
    public enum TextOverflowModes { Overflow }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text;
        public FontStyles fontStyle;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public float fontSize = 24;
        public UnityEngine.Color color = new(1, 1, 1, 1);
    }
}
