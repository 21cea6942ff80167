// Stand-in for the Unity engine (UnityEngine): a plain object model with no rendering. It keeps
// the GameObject/Component/Transform hierarchy, drives MonoBehaviour messages and coroutines frame
// by frame through StubEngine.RunFrame, and simulates time and keyboard input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every created object in one shared list that lookups, teardown and each simulated
    /// frame read from; destruction and messages run at once, and coroutines advance when started
    /// and then once per RunFrame.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        protected Object() { Live.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once in this stub, unlike Unity, whose Destroy waits until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
                    foreach (Component c in go.Components.ToArray()) DestroyImmediate(c);
                    go.transform.SetParent(null);
                    break;
                case Component component:
                    if (component is Behaviour b && b.enabled && component.gameObject.activeInHierarchy) b.SendMessage("OnDisable");
                    if (component is MonoBehaviour mb) mb.SendMessage("OnDestroy");
                    component.gameObject.Components.Remove(component);
                    break;
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// Only GameObjects and Components can be copied here, unlike Unity, which also clones
        /// other objects such as ScriptableObjects. The copy keeps the source's name, while Unity
        /// adds a "(Clone)" suffix.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Only GameObjects and Components can be instantiated.");
            GameObject copy = source.CloneInto(parent);
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Awake and OnEnable have already run on the copy before the position and rotation
            // below are set, unlike Unity, where they see the new transform.
            T copy = Instantiate(original, null);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            go.transform.position = position;
            go.transform.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only calls the parameterless constructor, so no Awake or OnEnable runs, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy) transform.BroadcastActivation(!wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            if (component is MonoBehaviour mb && activeInHierarchy)
            {
                mb.SendMessage("Awake");
                if (mb.enabled) mb.SendMessage("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal GameObject CloneInto(Transform parent)
        {
            var copy = new GameObject(name);
            copy._activeSelf = _activeSelf;
            // Local rotation is not copied to the clone, unlike Unity, which copies the whole
            // transform.
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (Component component in Components)
            {
                if (component is Transform) continue;
                Component clone = copy.GetComponent(component.GetType()) ?? copy.AddComponentUninitialized(component.GetType());
                foreach (FieldInfo field in AllFields(component.GetType())) field.SetValue(clone, field.GetValue(component));
                clone.Attach(copy);
            }
            foreach (Transform child in transform.Children) child.gameObject.CloneInto(copy.transform);
            foreach (MonoBehaviour mb in copy.Components.OfType<MonoBehaviour>())
            {
                if (!copy.activeInHierarchy) continue;
                mb.SendMessage("Awake");
                if (mb.enabled) mb.SendMessage("OnEnable");
            }
            return copy;
        }

        private Component AddComponentUninitialized(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            return component;
        }

        private static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsInitOnly) yield return f;
                }
            }
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        internal void Attach(GameObject go) { _gameObject = go; name = go.name; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) SendMessage(value ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>Runs a message or coroutine step in this component's context.</summary>
        internal virtual void RunMessage(Action message) => message();

        /// <summary>Calls the named Unity message on this component, declared at any level.</summary>
        internal void SendMessage(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(Behaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                RunMessage(() =>
                {
                    try { method.Invoke(this, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                });
                return;
            }
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal object Waiting;
        internal bool Done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Until;
        public WaitForSecondsRealtime(float seconds) { Until = Time.realtimeSinceStartup + seconds; }
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Until;
        /// <summary>
        /// The end time is fixed when the object is built, unlike Unity, where the wait starts when
        /// it is yielded, so a cached instance here stops waiting after its first use.
        /// </summary>
        public WaitForSeconds(float seconds) { Until = Time.time + seconds; }
    }
    /// <summary>
    /// Gives no wait here, so the coroutine resumes on its next step in a later frame, unlike
    /// Unity, which resumes it at the end of the same frame.
    /// </summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.Frames.Push(routine);
            Coroutines.Add(coroutine);
            StepCoroutine(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null) return;
            coroutine.Done = true;
            Coroutines.Remove(coroutine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutines) c.Done = true;
            Coroutines.Clear();
        }

        internal static bool IsWaiting(object waiting) => waiting switch
        {
            WaitForSecondsRealtime w => Time.realtimeSinceStartup < w.Until,
            WaitForSeconds w => Time.time < w.Until,
            Coroutine c => !c.Done,
            _ => false,
        };

        internal void StepCoroutine(Coroutine coroutine)
        {
            while (!coroutine.Done && coroutine.Frames.Count > 0)
            {
                if (IsWaiting(coroutine.Waiting)) return;
                coroutine.Waiting = null;
                IEnumerator top = coroutine.Frames.Peek();
                bool moved;
                try { bool step = false; RunMessage(() => step = top.MoveNext()); moved = step; }
                catch (Exception e) { Debug.LogException(e); coroutine.Frames.Clear(); break; }
                if (!moved) { coroutine.Frames.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { coroutine.Frames.Push(nested); continue; }
                coroutine.Waiting = current;
                return;
            }
            coroutine.Done = true;
            Coroutines.Remove(coroutine);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static Vector3 mousePosition { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Returns the system temp folder, unlike Unity, which gives a folder specific to the
        /// application.
        /// </summary>
        public static string persistentDataPath => System.IO.Path.GetTempPath();
    }

    public static class Debug
    {
        public static readonly List<string> Messages = new List<string>();
        public static void Log(object message) { Messages.Add(message?.ToString()); Console.WriteLine(message); }
        public static void LogWarning(object message) => Log("[Warning] " + message);
        public static void LogError(object message) => Log("[Error] " + message);
        public static void LogException(Exception exception) => Log("[Exception] " + exception);
    }

    /// <summary>
    /// The stand-in's player loop: runs Start, Update, coroutines and LateUpdate on every active
    /// MonoBehaviour, advances the simulated clock and clears the frame's key presses.
    /// </summary>
    public static class StubEngine
    {
        public static void PressKey(KeyCode key) { Input.Held.Add(key); Input.Down.Add(key); }
        public static void HoldKey(KeyCode key) => Input.Held.Add(key);
        public static void ReleaseKey(KeyCode key) => Input.Held.Remove(key);

        public static void RunFrame(float deltaTime = 0.1f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            // Real time moves by the simulated step here, unlike Unity, where it follows the wall
            // clock.
            Time.realtimeSinceStartup += deltaTime;
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour mb in ActiveBehaviours())
            {
                if (mb.Started) continue;
                mb.Started = true;
                mb.SendMessage("Start");
            }
            foreach (MonoBehaviour mb in ActiveBehaviours()) mb.SendMessage("Update");
            foreach (MonoBehaviour mb in ActiveBehaviours())
            {
                foreach (Coroutine c in mb.Coroutines.ToArray()) mb.StepCoroutine(c);
            }
            foreach (MonoBehaviour mb in ActiveBehaviours()) mb.SendMessage("LateUpdate");
            Input.Down.Clear();
        }

        public static void RunFrames(int count, float deltaTime = 0.1f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        /// <summary>Destroys every live object, as unloading the scene would.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray()) Object.DestroyImmediate(go);
            foreach (Object o in Object.Live.ToArray()) Object.DestroyImmediate(o);
            Input.Held.Clear();
            Input.Down.Clear();
        }

        private static MonoBehaviour[] ActiveBehaviours() =>
            Object.Live.OfType<MonoBehaviour>().Where(mb => !mb.destroyed && mb.isActiveAndEnabled).ToArray();
    }
}
