// Stand-in for the Unity engine (UnityEngine): game objects, components, a frame loop, input,
// time, flat-ground physics and JSON, with only the members that the plugin and the stand-in
// game call. It is not Unity: nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public enum KeyCode { None, Escape, Mouse0 }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Destruction happens at once here, including OnDestroy and removal from the live list.
        /// Unity only marks the object and destroys it after the current frame's Update loop, so
        /// code that still reads it later in the same frame sees a difference.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c && !c.destroyed) c.gameObject.RemoveComponent(c);
            else if (!(obj is null)) obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.keepOnLoad = true;
        }

        /// <summary>
        /// sortMode is ignored, and results come in the order the objects were created. Unity sorts
        /// by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<T>())
                .Where(c => !(c is Behaviour b) || b.enabled).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool activeSelf = true;
        internal bool keepOnLoad;

        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public bool activeInHierarchy =>
            !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Awake runs when a component is added to an active object, or when its object first
        // becomes active.
        public void SetActive(bool value)
        {
            // Only Awake is sent here. Unity also sends OnEnable and OnDisable when an object
            // becomes active or inactive, but neither ever runs in this stub.
            activeSelf = value;
            if (activeInHierarchy) Wake();
        }

        private void Wake()
        {
            foreach (Component c in Components.ToArray())
                if (!c.awoken && !c.destroyed) { c.awoken = true; Messages.Send(c, "Awake"); }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (activeInHierarchy) { c.awoken = true; Messages.Send(c, "Awake"); }
            return c;
        }

        public T GetComponent<T>() => Components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Inactive objects are searched too. Unity's GetComponentInParent without includeInactive
        /// returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void RemoveComponent(Component c)
        {
            Messages.Send(c, "OnDestroy");
            c.destroyed = true;
            Components.Remove(c);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray())
                if (c.awoken) Messages.Send(c, "OnDestroy");
            foreach (Component c in Components) c.destroyed = true;
            transform.SetParent(null);
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
            set => localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        // The world position and rotation are kept, as Unity's SetParent does by default.
        public void SetParent(Transform newParent)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            position = p;
            rotation = r;
        }
    }

    public sealed class Sprite : Object { }

    public sealed class Font : Object { }

    public struct LayerMask
    {
        public int value;
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        // The world is flat ground at y = 0.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            // The layer mask is ignored and no colliders exist, so every downward ray from at or
            // above the ground hits y = 0. Unity hits only colliders on layers in the mask.
            hitInfo = default;
            if (origin.y < 0f || direction.y >= 0f) return false;
            float distance = origin.y / -direction.y * direction.magnitude;
            if (distance > maxDistance) return false;
            hitInfo.point = origin + direction.normalized * distance;
            return true;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>Stand-in frame loop: advances time, takes the keys pressed since the last
        /// frame, and runs Start and Update on every active behaviour.</summary>
        public static void Step(float seconds = 1f / 60f)
        {
            time += seconds;
            unscaledTime += seconds;
            deltaTime = seconds;
            frameCount++;
            Input.NextFrame();
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; Messages.Send(b, "Start"); }
                if (!b.destroyed) Messages.Send(b, "Update");
            }
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>Stand-in for a key press: the key is down during the next frame.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void NextFrame()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }
    }

    public static class JsonUtility
    {
        // Public fields only, as Unity's serializer writes them.
        private static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly()
        };

        public static string ToJson(object obj) => Newtonsoft.Json.JsonConvert.SerializeObject(obj, Settings);

        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, Settings);

        private sealed class FieldsOnly : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            /// <summary>
            /// Private fields marked [SerializeField] are left out here, though Unity's JsonUtility
            /// writes them. Newtonsoft also writes dictionary fields, which Unity's serializer
            /// skips.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
                objectType.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>().ToList();
        }
    }

    /// <summary>Calls Unity's message methods (Awake, Start, Update, OnDestroy) by name.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!Cache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Cache[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
