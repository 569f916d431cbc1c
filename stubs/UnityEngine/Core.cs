// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
// the frame loop. Plain, but each member does its plain job, as the engine would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        string ownName;
        internal bool destroyed;
        public virtual string name { get => ownName; set => ownName = value; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Scenes are not loaded in this stand-in, so every object already lives on.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        // The host's part: copies a template hierarchy, as spawning does in the game.
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            // The copy's root keeps the template's name in this stub, while Unity's Instantiate
            // appends "(Clone)" to it.
            GameObject copy = Copy(source, map);
            foreach (Component c in map.Values.OfType<Component>()) {
                foreach (FieldInfo f in Fields(c.GetType())) {
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped)) { f.SetValue(c, mapped); }
                }
            }
            copy.Wake();
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer };
            go.activeSelf = source.activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components.Where(c => !(c is Transform))) {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (FieldInfo f in Fields(c.GetType())) { f.SetValue(clone, f.GetValue(c)); }
                clone.gameObject = go;
                clone.awoken = false;
                go.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children) { Copy(child.gameObject, map).transform.SetParent(go.transform, false); }
            return go;
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != typeof(Component) && t != null; t = t.BaseType) {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) { yield return f; }
            }
        }

        // The host's part: removes an object; it then compares equal to null.
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once in this stub and no OnDestroy message is sent;
            // Unity delays the actual destruction until after the current frame's update loop and
            // calls OnDestroy.
            if (obj is GameObject go) {
                go.SetActive(false);
                foreach (Transform child in go.transform.children.ToList()) { Destroy(child.gameObject); }
                go.transform.parent?.children.Remove(go.transform);
                foreach (Component c in go.components) { c.destroyed = true; }
                GameObject.all.Remove(go);
            } else if (obj is Component c) {
                if (c is Behaviour b) { b.enabled = false; }
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;

        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelf) { return; }
            bool was = activeInHierarchy;
            activeSelf = value;
            // Activation only runs Awake here; Unity also calls OnEnable on enabled behaviours,
            // and Start before their first Update, and this stub never calls Start.
            if (!was && activeInHierarchy) { Wake(); }
            if (was && !activeInHierarchy) { Sleep(); }
        }

        internal void Wake()
        {
            if (!activeInHierarchy) { return; }
            foreach (MonoBehaviour m in components.OfType<MonoBehaviour>().ToList()) { m.RunAwake(); }
            foreach (Transform child in transform.children.ToList()) { child.gameObject.Wake(); }
        }

        void Sleep()
        {
            foreach (MonoBehaviour m in components.OfType<MonoBehaviour>().ToList()) {
                if (m.enabled) { m.Call("OnDisable"); }
            }
            foreach (Transform child in transform.children.ToList()) {
                if (child.gameObject.activeSelf) { child.gameObject.Sleep(); }
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour m && activeInHierarchy) { m.RunAwake(); }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(transform)
            .Where(t => includeInactive || t.gameObject.activeInHierarchy)
            .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        static IEnumerable<Transform> Walk(Transform t) => new[] { t }.Concat(t.children.SelectMany(Walk));
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set {
                if (on == value) { return; }
                on = value;
                // Setting enabled back to true calls nothing in this stub, unlike Unity, which
                // then calls OnEnable if the object is active.
                if (!value && gameObject.activeInHierarchy && this is MonoBehaviour m) { m.Call("OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void RunAwake()
        {
            if (awoken) { return; }
            awoken = true;
            Call("Awake");
        }

        // Calls a message method (Awake, Update, OnDisable...) the way the engine does: by name,
        // public or private, on the most derived type that declares it.
        internal void Call(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType) {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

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
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        // The setter is the host's part: it aims the camera (stand-in only).
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = (parent == null ? p : parent.InverseTransformPoint(p)) - localPosition;
            local = Quaternion.Inverse(localRotation) * local;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent) { if (t == other) { return true; } }
            return false;
        }

        /// <summary>
        /// Only a direct child's exact name is matched here; Unity's Find also takes a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any enabled camera on an active object counts here; Unity's Camera.main gives the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    // The host's frame loop (stand-in only: the engine's own loop does not run here). One frame is
    // one fixed step (FixedUpdate), then Update and LateUpdate of every active, enabled behaviour.
    public static class PlayerLoop
    {
        public static void RunFrame()
        {
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" }) {
                foreach (MonoBehaviour m in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)) {
                    if (m.isActiveAndEnabled && !m.destroyed) { m.Call(message); }
                }
            }
            InputManager.EndFrame();
        }
    }
}
