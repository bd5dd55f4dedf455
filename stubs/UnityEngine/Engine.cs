// Stand-in for Unity's player loop, which the real engine runs natively: Time, the order of a frame (Start, Update,
// coroutines, LateUpdate, OnGUI, then the frame's Destroy calls), Instantiate's copy and unloading the scene.
// Engine is the stand-in's own entry point; the example's loader and the tests drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Only RunFrame advances these fields, and it adds the same deltaTime to each. So
        /// realtimeSinceStartup follows simulated frames rather than the wall clock as in Unity,
        /// and unscaledTime always equals time, because there is no timeScale here.
        /// </summary>
        public static float time, deltaTime, unscaledTime, realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            var behaviours = new List<MonoBehaviour>();
            foreach (var gameObject in objects.ToArray())
                foreach (var component in gameObject.components) if (component is MonoBehaviour behaviour) behaviours.Add(behaviour);
            foreach (var behaviour in behaviours) if (Running(behaviour) && !behaviour.started) { behaviour.started = true; Send(behaviour, "Start"); }
            foreach (var behaviour in behaviours) if (Running(behaviour) && behaviour.started) Send(behaviour, "Update");
            foreach (var routine in routines.ToArray())
            {
                if (routine.done || !routine.owner || !routine.owner.gameObject.activeInHierarchy) { routine.done = true; routines.Remove(routine); }
                else if (routine.startFrame != Time.frameCount && routine.resumeAt <= Time.time && (routine.waitingFor == null || routine.waitingFor.done)) Step(routine);
            }
            foreach (var behaviour in behaviours) if (Running(behaviour) && behaviour.started) Send(behaviour, "LateUpdate");
            GUI.NewFrame();
            foreach (var behaviour in behaviours) if (Running(behaviour) && behaviour.started) Send(behaviour, "OnGUI");
            foreach (var entry in doomed.ToArray())
                if (entry.Value <= Time.time) { doomed.Remove(entry); DestroyNow(entry.Key); }
        }

        /// <summary>Makes a root object a prefab, as the game loads them: outside the scene, so that neither it nor
        /// anything under it wakes up or runs, and kept when the scene unloads. Its Instantiate copies are scene objects.</summary>
        public static void MakePrefab(GameObject root) { root.prefab = true; }

        /// <summary>Destroys every root object that was not kept with DontDestroyOnLoad, as a scene change does.</summary>
        public static void UnloadScene() { Clear(false); }

        /// <summary>Destroys every object, as quitting the application does.</summary>
        public static void Quit() { Clear(true); }

        private static void Clear(bool all)
        {
            foreach (var gameObject in objects.ToArray())
                if (gameObject && gameObject.transform.parent == null && (all || !(gameObject.keepOnLoad || gameObject.prefab))) DestroyNow(gameObject);
        }

        private static bool Running(MonoBehaviour behaviour) { return behaviour && behaviour.awoken && behaviour.isActiveAndEnabled; }

        private static void Send(Component target, string message)
        {
            for (var type = target.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, Members, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException error) { Debug.LogException(error.InnerException); }
                return;
            }
        }

        internal static void Awaken(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy || gameObject.inPrefab) return;
            foreach (var component in gameObject.components.ToArray()) Awaken(component);
            foreach (var child in gameObject.transform.children.ToArray()) Awaken(child.gameObject);
        }

        internal static void Awaken(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.awoken && behaviour.gameObject.activeInHierarchy && !behaviour.gameObject.inPrefab)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator body)
        {
            var routine = new Coroutine(owner, body) { startFrame = Time.frameCount };
            routines.Add(routine);
            Step(routine);
            return routine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var routine in routines) if (ReferenceEquals(routine.owner, owner)) routine.done = true;
        }

        private static void Step(Coroutine routine)
        {
            routine.waitingFor = null;
            while (routine.stack.Count > 0 && !routine.done)
            {
                var top = routine.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception error) { Debug.LogException(error); break; }
                if (!more) { routine.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { routine.stack.Push(nested); continue; }
                // Any other yielded value only waits until the next frame's coroutine pass. That
                // includes any Unity yield instruction other than WaitForSeconds, such as
                // WaitForEndOfFrame, which Unity would resume at the end of the current frame.
                if (top.Current is WaitForSeconds wait) routine.resumeAt = Time.time + wait.seconds;
                else if (top.Current is Coroutine other) routine.waitingFor = other;
                return;
            }
            routine.done = true;
            routines.Remove(routine);
        }

        internal static void Destroy(Object target, float delay)
        {
            if (target) doomed.Add(new KeyValuePair<Object, float>(target, Time.time + delay));
        }

        private static void DestroyNow(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                // As in Unity, each component's OnDestroy still reaches its siblings: all are told before any is marked destroyed.
                var components = gameObject.components.ToArray();
                foreach (var component in components) SendOnDestroy(component);
                foreach (var component in components) component.destroyed = true;
                gameObject.transform.parent?.children.Remove(gameObject.transform);
                gameObject.destroyed = true;
                objects.Remove(gameObject);
            }
            else if (target is Component component)
            {
                // Destroying a Transform is silently ignored here, while Unity refuses it and logs
                // an error.
                if (component is Transform) return;
                SendOnDestroy(component);
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            else target.destroyed = true;
        }

        private static void SendOnDestroy(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.awoken) Send(behaviour, "OnDestroy");
        }

        // Instantiate: copies the hierarchy, creates each component anew and copies its serialized fields (public or
        // [SerializeField]), deep-copying arrays, lists and [Serializable] classes, and pointing references to objects
        // inside the copied hierarchy at their copies. The copy is named "(Clone)" and awakes when active.
        internal static Object Clone(Object original, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            if (original is Component component)
            {
                var owner = (GameObject)Clone(component.gameObject, parent, position, rotation);
                return owner.components[component.gameObject.components.IndexOf(component)];
            }
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree((GameObject)original, map);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position ?? copy.transform.position;
            copy.transform.rotation = rotation ?? copy.transform.rotation;
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, pair.Value, map);
            if (parent != null) { copy.transform.parentNode = parent; parent.children.Add(copy.transform); }
            Awaken(copy);
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType()) { active = source.activeSelf };
            CopyFields(source.transform, copy.transform, map);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components)
            {
                if (component is Transform) continue;
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                made.gameObject = copy;
                copy.components.Add(made);
                map[component] = made;
            }
            foreach (var child in source.transform.children)
            {
                var made = CopyTree(child.gameObject, map);
                made.transform.parentNode = copy.transform;
                copy.transform.children.Add(made.transform);
            }
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(Members))
                    if ((field.IsPublic && !field.IsDefined(typeof(NonSerializedAttribute), false) && !field.IsInitOnly) || field.IsDefined(typeof(SerializeField), false))
                        field.SetValue(target, Copy(field.GetValue(source), map));
        }

        private static object Copy(object value, Dictionary<Object, Object> map)
        {
            if (value == null || value is string) return value;
            if (value is Object unityObject) return map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) copy.Add(Copy(item, map));
                return copy;
            }
            // A value whose type comes from the core library, such as a Dictionary or HashSet, or
            // a class without [Serializable], is returned as it is, so the copy shares that very
            // object with the original. Unity does not serialize such fields, so there the copy
            // keeps its own field initializer's value instead.
            if (type.IsValueType || type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
