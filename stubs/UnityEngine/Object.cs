// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour). Not the engine: a small scene graph that lets the game's code run outside Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        public string name { get; set; }

        /// <summary>
        /// Destroys at once, unlike Unity, whose Destroy waits until the end of the current frame's
        /// update loop.
        /// </summary>
        public static void Destroy(Object target) => DestroyImmediate(target);
        public static void DestroyImmediate(Object target) {
            if (ReferenceEquals(target, null) || target.destroyed) return;
            target.OnDestroyed();
        }
        internal virtual void OnDestroyed() { destroyed = true; }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Returns only the name, unlike Unity, which appends the type in brackets.
        /// </summary>
        public override string ToString() => name;
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>Runs once the component is on its GameObject, before Awake.</summary>
        internal virtual void OnAdded() { }
        internal override void OnDestroyed() {
            if (destroyed) return;
            if (this is Behaviour behaviour && gameObject.activeInHierarchy && behaviour.enabled) StandInEngine.Send(this, "OnDisable");
            StandInEngine.Send(this, "OnDestroy");
            base.OnDestroyed();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component {
        bool _enabled = true;
        public bool enabled {
            get => _enabled;
            set {
                if (_enabled == value) return; _enabled = value;
                if (gameObject.activeInHierarchy) StandInEngine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        internal bool started;
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;

        public GameObject(string name) {
            this.name = name;
            var t = new Transform { gameObject = this, name = name };
            components.Add(t);
            StandInEngine.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) {
            if (value == activeSelfValue) return;
            bool before = activeInHierarchy; activeSelfValue = value;
            if (before != activeInHierarchy) StandInEngine.ActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this; component.name = name;
            components.Add(component);
            component.OnAdded();
            // Awake is sent even when the GameObject is inactive in the hierarchy, unlike Unity,
            // which delays Awake until the object is first activated.
            if (component is MonoBehaviour) {
                StandInEngine.Send(component, "Awake");
                if (activeInHierarchy && !component.destroyed) StandInEngine.Send(component, "OnEnable");
            }
            return component;
        }

        /// <summary>Only the cube is used: a unit cube mesh, a renderer and a unit box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject("Cube");
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.UnitCube();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T GetComponent<T>() {
            foreach (Component c in components) if (c is T match) return match;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
            var found = new List<T>(); Collect(this, found, includeInactive); return found.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> found, bool includeInactive) {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T match) found.Add(match);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, found, includeInactive);
        }

        internal override void OnDestroyed() {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) DestroyImmediate(child.gameObject);
            for (int i = components.Count - 1; i >= 1; i--) DestroyImmediate(components[i]);
            transform.SetParent(null, false);
            transform.destroyed = true;
            base.OnDestroyed();
            StandInEngine.objects.Remove(this);
        }
    }
}
