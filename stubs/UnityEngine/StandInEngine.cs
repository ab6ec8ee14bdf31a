// Stand-in for the engine's player loop. Unity itself creates objects and sends their messages;
// here the host program (example/) and the tests drive it: Frame advances Time and sends Start,
// Update and LateUpdate, and runs what was posted to the main thread's SynchronizationContext.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
    public static class StandInEngine {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static MainThreadContext context;

        /// <summary>Starts a fresh scene on the calling thread, which becomes the main thread.</summary>
        public static void Reset() {
            foreach (GameObject go in objects.ToArray()) Object.DestroyImmediate(go);
            objects.Clear();
            Time.Reset();
            Graphics.StandInReset();
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
        }

        /// <summary>One frame: time advances by deltaTime, then Start, Update and LateUpdate run.</summary>
        public static void Frame(float deltaTime) {
            if (context == null) Reset();
            Time.Advance(deltaTime);
            RunPosted();
            foreach (MonoBehaviour b in Behaviours()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (MonoBehaviour b in Behaviours()) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            RunPosted();
        }

        /// <summary>The application quits: OnApplicationQuit, then every object is destroyed.</summary>
        public static void Quit() {
            foreach (MonoBehaviour b in Behaviours()) if (!b.destroyed) Send(b, "OnApplicationQuit");
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) Object.DestroyImmediate(go);
            RunPosted();
        }

        /// <summary>Runs the continuations posted to the main thread so far.</summary>
        static void RunPosted() { context?.Run(); }

        static List<MonoBehaviour> Behaviours() {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in objects.ToArray()) foreach (Component c in go.components) if (c is MonoBehaviour b) list.Add(b);
            return list;
        }

        internal static void ActivationChanged(GameObject go, bool active) {
            foreach (Component c in go.components.ToArray()) if (c is Behaviour b && b.enabled) Send(c, active ? "OnEnable" : "OnDisable");
            foreach (Transform child in go.transform.children.ToArray()) if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, active);
        }

        internal static void Send(Component target, string message) {
            if (!(target is MonoBehaviour)) return;
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method)) {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            method?.Invoke(target, null);
        }

        sealed class MainThreadContext : SynchronizationContext {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            public void Run() {
                var previous = Current; SetSynchronizationContext(this);
                try { while (queue.TryDequeue(out var item)) item.Item1(item.Item2); }
                finally { SetSynchronizationContext(previous); }
            }
        }
    }
}
