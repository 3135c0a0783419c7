// Stand-in for the UnityEngine core (UnityEngine.CoreModule and friends): the object model
// (objects, components, the hierarchy, Instantiate, Destroy and the null rule, the lifecycle
// messages), the frame loop, Time, Application.dataPath, the input table and UnityEngine.Random.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    /// <summary>The component another needs on its object: Unity refuses to destroy it while that one is there.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public Type m_Type0;
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId = 1;
        private readonly int m_instanceId = s_nextId++;
        internal bool m_destroyed;

        private string m_name = string.Empty;

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;

        public override int GetHashCode() => m_instanceId;

        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Instantiate(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, null, false, (position, rotation));


        private static T Instantiate<T>(T original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose) where T : Object
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject go ? go : (original as Component)?.gameObject;
            if (source == null)
                throw new ArgumentException("Only GameObjects and Components can be instantiated here.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = Cloner.CopyTree(source, map);
            copy.name = source.name + "(Clone)";
            if (parent != null)
                copy.transform.SetParent(parent, worldStays);
            if (pose.HasValue)
                copy.transform.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            copy.Activate();
            return original is GameObject ? copy as T : map[original] as T;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null)
                return;
            PlayerLoop.s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
                go.DestroyNow();
            else if (obj is Component c)
                c.DestroyNow();
            else
                obj.m_destroyed = true;
        }


        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy || go.IsAsset)
                    continue;
                if (typeof(GameObject) == typeof(T))
                    found.Add(go as T);
                else
                    foreach (Component c in go.m_components)
                        if (c is T t && c)
                            found.Add(t);
            }
            return found.ToArray();
        }
    }

    /// <summary>Deep copy of a hierarchy: each component's fields copied, references into the copy remapped.</summary>
    internal static class Cloner
    {
        internal static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var pairs = new List<(Component, Component)>();
            GameObject copy = CopyObject(source, null, map, pairs);
            foreach (var (from, to) in pairs)
                CopyFields(from, to, map);
            return copy;
        }

        private static GameObject CopyObject(GameObject source, Transform parent, Dictionary<object, object> map,
            List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name, source.transform.GetType());
            copy.m_activeSelf = source.m_activeSelf;
            copy.layer = source.layer;
            map[source] = copy;
            if (parent != null)
                copy.transform.SetParent(parent, false);
            map[source.transform] = copy.transform;
            pairs.Add((source.transform, copy.transform));
            foreach (Component c in source.m_components)
            {
                if (c is Transform || !c)
                    continue;
                Component made = copy.AddComponentSilently(c.GetType());
                map[c] = made;
                pairs.Add((c, made));
            }
            foreach (Transform child in source.transform.m_children.ToArray())
                CopyObject(child.gameObject, copy.transform, map, pairs);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A readonly plain reference keeps what the new component's constructor made.
                    if (field.IsInitOnly && !field.FieldType.IsValueType && !IsContainer(field.FieldType) && !typeof(Object).IsAssignableFrom(field.FieldType))
                        continue;
                    if (t == typeof(Transform) && (field.Name == nameof(Transform.m_children) || field.Name == nameof(Transform.m_parent)))
                        continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static bool IsContainer(Type type) => type.IsArray || typeof(IList).IsAssignableFrom(type) || typeof(IDictionary).IsAssignableFrom(type);

        internal static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null)
                return null;
            if (value is Object)
                return map.TryGetValue(value, out object mapped) ? mapped : value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && value is IList list)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                    copy.Add(Remap(item, map));
                return copy;
            }
            if (type.IsGenericType && value is IDictionary dict)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in dict)
                    copy[e.Key] = Remap(e.Value, map);
                return copy;
            }
            // A serializable class is copied with its object, as Unity serializes it.
            if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !(value is string) && !(value is Delegate))
            {
                object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        /// <summary>A prefab: it lives outside the scene, so it never wakes, updates or is found.</summary>
        internal bool m_asset;
        internal bool m_dying;
        private Transform m_transform;

        internal bool IsAsset => m_asset || (m_transform.m_parent != null && m_transform.m_parent.gameObject.IsAsset);

        public int layer { get; set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_transform = (Transform)AddComponentSilently(transformType);
            s_all.Add(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf)
                    return false;
                Transform parent = m_transform.m_parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        internal Component AddComponentSilently(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = AddComponentSilently(type);
            if (activeInHierarchy)
                PlayerLoop.Wake(component);
            return component;
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value)
                return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (!wasActive && activeInHierarchy)
                Activate();
            else if (wasActive && !activeInHierarchy)
                PlayerLoop.Disable(this);
        }

        internal void Activate()
        {
            if (!activeInHierarchy)
                return;
            foreach (Component c in m_components.ToArray())
                if (c)
                    PlayerLoop.Wake(c);
            foreach (Transform child in m_transform.m_children.ToArray())
                child.gameObject.Activate();
        }

        internal void DestroyNow()
        {
            if (m_destroyed)
                return;
            m_dying = true;
            foreach (Transform child in m_transform.m_children.ToArray())
                child.gameObject.DestroyNow();
            if (activeInHierarchy)
                PlayerLoop.Disable(this);
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform))
                    c.DestroyNow();
            m_transform.SetParent(null);
            m_transform.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c) && c)
                    return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_components)
                if (c.GetType().Name == type && c)
                    return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => m_components.Where(c => c is T && c).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(type, includeInactive, found, true);
            return found.FirstOrDefault();
        }

        public T GetComponentInParent<T>() => m_transform.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<Component>();
            Collect(typeof(T), includeInactive, found, false);
            return found.Cast<T>().ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(GetComponentsInChildren<T>(includeInactive));
        }


        internal void Collect(Type type, bool includeInactive, List<Component> found, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c) && c)
                {
                    found.Add(c);
                    if (firstOnly)
                        return;
                }
            }
            foreach (Transform child in m_transform.m_children)
            {
                child.gameObject.Collect(type, includeInactive, found, firstOnly);
                if (firstOnly && found.Count > 0)
                    return;
            }
        }

        public static GameObject Find(string name) => s_all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enabledCalled;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        /// <summary>A component's name is its object's.</summary>
        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set
            {
                if (m_gameObject != null)
                    m_gameObject.name = value;
            }
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_gameObject.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }


        internal void DestroyNow()
        {
            if (m_destroyed)
                return;
            if (this is Transform && !m_gameObject.m_destroyed)
            {
                m_gameObject.DestroyNow();
                return;
            }
            Component needing = m_gameObject.m_dying ? null : m_gameObject.m_components.FirstOrDefault(c => c != this
                && c.GetType().GetCustomAttributes(typeof(RequireComponent), true).Any(a => ((RequireComponent)a).m_Type0.IsInstanceOfType(this)));
            if (needing != null)
            {
                Console.WriteLine($"Can't remove {GetType().Name} because {needing.GetType().Name} depends on it");
                return;
            }
            if (m_enabledCalled)
                PlayerLoop.Send(this, "OnDisable");
            if (m_awoken)
                PlayerLoop.Send(this, "OnDestroy");
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
                if (m_gameObject == null || !m_gameObject.activeInHierarchy || !m_awoken)
                    return;
                if (value)
                    PlayerLoop.Wake(this);
                else if (m_enabledCalled)
                {
                    m_enabledCalled = false;
                    PlayerLoop.Send(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// The frame loop: Start, Update, LateUpdate for every active enabled behaviour, then the
    /// destroys queued during the frame. The host (the example and the tests) calls Frame().
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        public const float FrameStep = 1f / 50f;

        private static MethodInfo Message(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                    return method;
            }
            return null;
        }

        internal static void Send(Component component, string message)
        {
            if (!(component is MonoBehaviour))
                return;
            MethodInfo method = Message(component.GetType(), message);
            if (method == null)
                return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine(ex.InnerException);
            }
        }

        internal static void Wake(Component component)
        {
            if (!component || !component.gameObject.activeInHierarchy || component.gameObject.IsAsset)
                return;
            if (!component.m_awoken)
            {
                component.m_awoken = true;
                Send(component, "Awake");
            }
            if (!component || component.m_enabledCalled)
                return;
            if (component is Behaviour b && !b.enabled)
                return;
            component.m_enabledCalled = true;
            Send(component, "OnEnable");
        }

        internal static void Disable(GameObject go)
        {
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf)
                    Disable(child.gameObject);
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_enabledCalled)
                {
                    c.m_enabledCalled = false;
                    Send(c, "OnDisable");
                }
            }
        }

        private static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_all.ToArray())
                if (go.activeInHierarchy && !go.IsAsset)
                    foreach (Component c in go.m_components)
                        if (c is MonoBehaviour mb && mb.enabled && mb.m_enabledCalled)
                            list.Add(mb);
            return list;
        }

        /// <summary>Runs one frame and advances the clocks by FrameStep.</summary>
        public static void Frame()
        {
            Time.Advance(FrameStep);
            foreach (MonoBehaviour mb in Running())
            {
                if (!mb.m_started && mb && mb.enabled)
                {
                    mb.m_started = true;
                    Send(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in Running())
                if (mb && mb.m_started)
                    Send(mb, "Update");
            foreach (MonoBehaviour mb in Running())
                if (mb && mb.m_started)
                    Send(mb, "LateUpdate");
            FlushDestroys();
            Input.EndFrame();
        }

        /// <summary>The end of the frame: every queued Destroy takes effect.</summary>
        public static void FlushDestroys()
        {
            foreach (Object obj in s_pendingDestroy.ToArray())
                Object.DestroyImmediate(obj);
            s_pendingDestroy.Clear();
        }

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameStep));
            for (int i = 0; i < frames; i++)
                Frame();
        }
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; } = 0.02f;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            deltaTime = step;
        }
    }

    public static class Application
    {
        /// <summary>The game's data folder: the stand-in's content, beside the build.</summary>
        public static string dataPath { get; } = System.IO.Path.Combine(AppContext.BaseDirectory, "valheim_Data");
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

    /// <summary>The input table the host fills: a key goes down, is held, and comes up.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Host side: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key)
        {
            if (s_held.Add(key))
                s_down.Add(key);
        }

        /// <summary>Host side: the key comes up.</summary>
        public static void Release(KeyCode key) => s_held.Remove(key);

        public static void ReleaseAll() => s_held.Clear();

        internal static void EndFrame()
        {
            s_down.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0;
        }

        private static State s_state = new State { s0 = 0x9E3779B9u };

        public static State state
        {
            get => s_state;
            set => s_state = value;
        }

        public static void InitState(int seed) => s_state = new State { s0 = (uint)seed * 2654435761u + 1u };

        private static uint Next()
        {
            // xorshift32: a fixed generator whose state can be saved and restored.
            uint x = s_state.s0 == 0 ? 1u : s_state.s0;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            s_state.s0 = x;
            return x;
        }

        public static float value => (Next() & 0xFFFFFF) / (float)0x1000000;


        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
    }
}
