// Stand-in for Unity's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// ScriptableObject and coroutines. A destroyed object equals null; the frame loop lives in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        internal bool keepOnLoad;
        private string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public HideFlags hideFlags;
        public int GetInstanceID() { return id; }
        public override string ToString() { return name; }
        public override int GetHashCode() { return id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        private static bool Dead(Object o) { return o is null || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }

        public static void Destroy(Object obj) { Engine.Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { Engine.Destroy(obj, t); }
        public static void DontDestroyOnLoad(Object target) { (target is Component c ? c.gameObject : target).keepOnLoad = true; }

        public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Clone(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Engine.Clone(original, parent); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Engine.Clone(original, null, position, rotation);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52 }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, unlike Unity's CreateInstance, which also calls the new
        /// instance's Awake and OnEnable and does not require a public parameterless constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool prefab;
        public int layer;

        /// <summary>A new object; a RectTransform among the component types takes the Transform's place.</summary>
        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            var rect = Array.Exists(components, type => typeof(RectTransform).IsAssignableFrom(type));
            this.components.Add(rect ? new RectTransform { gameObject = this } : new Transform { gameObject = this });
            Engine.objects.Add(this);
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        internal bool inPrefab { get { return prefab || (transform.parent != null && transform.parent.gameObject.inPrefab); } }

        public void SetActive(bool value)
        {
            // Deactivating only clears the flag, while Unity calls OnDisable on the enabled
            // behaviours of the object and its children.
            active = value;
            if (value) Engine.Awaken(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) Engine.Awaken(component);
            return component;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (var component in components) if (component && type.IsInstanceOfType(component)) return component;
            return null;
        }
        public T[] GetComponents<T>() { var list = new List<T>(); Collect(list, true, true); return list.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { var all = GetComponentsInChildren<T>(includeInactive); return all.Length > 0 ? all[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(list, includeInactive, false); return list.ToArray(); }
        public T GetComponentInParent<T>()
        {
            // Every object up the chain is searched whether active or not, unlike Unity's
            // GetComponentInParent with no argument, which returns only components on active
            // objects.
            for (var node = transform; node != null; node = node.parent)
            {
                var found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        private void Collect<T>(List<T> into, bool includeInactive, bool selfOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var component in components) if (component && component is T match) into.Add(match);
            if (selfOnly) return;
            foreach (var child in transform.children) child.gameObject.Collect(into, includeInactive, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentNode;
        [SerializeField] private Vector3 place;
        /// <summary>The rotation in the world (a child does not turn with its parent).</summary>
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        /// <summary>Where the object's origin lies in the world; it moves with its parent.</summary>
        public Vector3 position { get { return Origin(); } set { Place(value); } }
        public Vector3 localPosition { get { return place; } set { place = value; } }
        public Vector3 lossyScale { get { return parentNode == null ? localScale : Vector3.Scale(parentNode.lossyScale, localScale); } }

        /// <summary>The rotation as angles in degrees (0 to 360) about x, y and z, applied z, x, then y.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                Quaternion q = rotation;
                float x = MathF.Asin(Math.Clamp(2f * (q.w * q.x - q.y * q.z), -1f, 1f));
                float y = MathF.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y));
                float z = MathF.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z));
                return new Vector3(Degrees(x), Degrees(y), Degrees(z));
            }
        }

        private static float Degrees(float radians) { float degrees = radians * 57.29578f % 360f; return degrees < 0f ? degrees + 360f : degrees; }

        public Transform parent { get { return parentNode; } }

        /// <summary>The local position placed by the parent (a RectTransform places its origin by its layout).</summary>
        internal virtual Vector3 Origin() { return parentNode == null ? place : parentNode.TransformPoint(place); }
        internal virtual void Place(Vector3 value) { place = parentNode == null ? value : parentNode.InverseTransformPoint(value); }

        /// <summary>Local to world: scaled, rotated, then moved to the origin.</summary>
        public Vector3 TransformPoint(Vector3 point) { return Origin() + TransformVector(point); }
        public Vector3 InverseTransformPoint(Vector3 point) { return InverseTransformVector(point - Origin()); }
        public Vector3 TransformVector(Vector3 vector) { return rotation * Vector3.Scale(lossyScale, vector); }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 scale = lossyScale, turned = Quaternion.Inverse(rotation) * vector;
            return new Vector3(turned.x / scale.x, turned.y / scale.y, turned.z / scale.z);
        }
        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        public void SetAsLastSibling()
        {
            // A root transform keeps its place and nothing happens, unlike Unity, where a root
            // object is moved to the end of the scene's root order.
            if (parentNode == null) return;
            parentNode.children.Remove(this);
            parentNode.children.Add(this);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parentNode?.children.Remove(this);
            parentNode = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            if (gameObject.activeInHierarchy) Engine.Awaken(gameObject);
        }

        public Transform Find(string path)
        {
            var node = this;
            foreach (var part in path.Split('/'))
            {
                node = node.children.Find(child => child.name == part);
                if (node == null) return null;
            }
            return node;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled changes only this field and runs no callback, unlike Unity's enabled
        /// property, which calls OnEnable or OnDisable when the value changes.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.Start(this, routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { Engine.StopAll(this); }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal float resumeAt;
        internal int startFrame;
        internal Coroutine waitingFor;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }
}
