// Stand-in for Unity's player loop (and Time, coroutines, RuntimeInitializeOnLoadMethod), written from the
// View's calls. StandIn is the entry the stand-in player and the tests drive: Start, then Frame after Frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad }

    // AfterSceneLoad is the only time the View asks for: StandIn.Start runs these once the first scene has loaded.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    // One clock: frames advance it by a fixed step, scaled and unscaled alike.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime => StandIn.FrameTime;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => StandIn.FrameTime;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitFor;
        internal float until;
        internal bool done;
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
    }

    // Yielded from a coroutine, it resumes it once done.
    public class AsyncOperation
    {
        internal Task task;
        public bool isDone => task == null || task.IsCompleted;
    }

    public static class StandIn
    {
        public const float FrameTime = 1f / 60f;

        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static bool quitting, loadScene;
        static bool over;
        static int frame;
        static FrameContext context = new FrameContext();
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();

        /// <summary>End an earlier run as Quit would, forget its objects, load the empty first scene and
        /// run the [RuntimeInitializeOnLoadMethod] methods of the given script assemblies.</summary>
        public static void Start(params Assembly[] scripts)
        {
            if (!over) OnFrameThread(() => { loadScene = false; quitting = true; EndOfFrame(); });
            foreach (var go in objects)
                foreach (var c in go.components) c.destroyed = go.destroyed = true;
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            quitting = loadScene = over = false;
            frame = 0;
            Time.time = 0;
            context = new FrameContext();
            SceneManager.loaded = null;
            PlayerPrefs.Forget();
            Random.Reseed();
            OnFrameThread(() =>
            {
                Guard(SceneManager.Loaded);
                Initialize(scripts);
            });
        }

        /// <summary>One frame, a fixed step on the clock. False once the game has quit.</summary>
        public static bool Frame()
        {
            if (over) return false;
            OnFrameThread(() =>
            {
                Time.time = ++frame * FrameTime;
                Guard(global::UnityEngine.InputSystem.InputSystem.Update);
                Starts();
                Each(Msg.Update);
                foreach (var co in coroutines.ToArray())
                    if (!co.done && Ready(co)) Step(co);
                coroutines.RemoveAll(co => co.done);
                context.Pump();
                Starts();
                Each(Msg.LateUpdate);
                foreach (var cam in Object.FindObjectsByType<Camera>())
                    if (cam.enabled) Guard(() => Rendering.RenderPipelineManager.Raise(cam));
                EndOfFrame();
            });
            return !over;
        }

        /// <summary>Frames until the game quits or maxFrames have run; false once it has quit.</summary>
        public static bool Run(int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
                if (!Frame()) return false;
            return !over;
        }

        // async continuations in the View come back to this thread through the context, pumped each frame.
        static void OnFrameThread(Action body)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try { body(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        static void Initialize(Assembly[] scripts)
        {
            const BindingFlags statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var a in scripts)
                foreach (var t in a.GetTypes())
                    foreach (var m in t.GetMethods(statics))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null)
                            Guard(() => m.Invoke(null, null));
        }

        // Like Unity, an exception in game code is logged and the loop goes on.
        static void Guard(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Send(MonoBehaviour mb, Msg m)
        {
            var type = mb.GetType();
            if (!messages.TryGetValue(type, out var found)) messages[type] = found = FindMessages(type);
            // A message declared as IEnumerator, such as a coroutine Start, only returns an
            // iterator here, and that iterator is dropped, so its body never runs; Unity runs such
            // a Start as a coroutine.
            if (found[(int)m] != null) Guard(() => found[(int)m].Invoke(mb, null));
        }

        static MethodInfo[] FindMessages(Type type)
        {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var names = Enum.GetNames(typeof(Msg));
            var found = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (var t = type; found[i] == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found[i] = t.GetMethod(names[i], any, null, Type.EmptyTypes, null);
            return found;
        }

        // Awake the first time the component is on an active object, then OnEnable if enabled.
        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, Msg.Awake);
            }
            if (mb.isActiveAndEnabled) Send(mb, Msg.OnEnable);
        }

        static void Starts()
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.started && mb.awoken && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    Send(mb, Msg.Start);
                }
        }

        static void Each(Msg m)
        {
            foreach (var mb in behaviours.ToArray())
                if (mb.started && mb.isActiveAndEnabled) Send(mb, m);
        }

        static bool Ready(Coroutine co)
        {
            switch (co.waitFor)
            {
                // Here the wait counts seconds on the frame clock, not wall-clock time as in
                // Unity, so a one-second wait always takes 60 frames however fast they run.
                case WaitForSecondsRealtime _: return Time.unscaledTime >= co.until;
                case AsyncOperation op: return op.isDone;
                // Anything else resumes on the next frame, null and a yielded Coroutine alike; in
                // Unity, yielding a Coroutine waits until it has finished.
                default: return true;
            }
        }

        internal static void Step(Coroutine co)
        {
            bool more = false;
            Guard(() => more = co.routine.MoveNext());
            if (!more) { co.done = true; return; }
            co.waitFor = co.routine.Current;
            if (co.waitFor is WaitForSecondsRealtime w) co.until = Time.unscaledTime + w.seconds;
        }

        internal static void StopCoroutines(MonoBehaviour mb)
        {
            foreach (var co in coroutines)
                if (co.owner == (object)mb) co.done = true;
        }

        static void EndOfFrame()
        {
            DestroyQueued();
            if (loadScene)
            {
                loadScene = false;
                foreach (var go in SceneManager.GetActiveScene().GetRootGameObjects()) DestroyNow(go);
                DestroyQueued();
                Guard(SceneManager.Loaded);
            }
            if (quitting)
            {
                foreach (var mb in behaviours.ToArray())
                    if (mb.isActiveAndEnabled) Send(mb, Msg.OnApplicationQuit);
                foreach (var go in objects.ToArray())
                    if (go.transform.parent == null) DestroyNow(go);
                DestroyQueued();
                over = true;
            }
        }

        static void DestroyQueued()
        {
            while (destroyQueue.Count > 0)
            {
                var o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var c in go.components.ToArray()) Kill(c);
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                go.destroyed = true;
                go.transform.SetParent(null, false);
                objects.Remove(go);
            }
            else if (o is Component c)
            {
                if (c is Transform) return; // Unity refuses to destroy a transform alone
                Kill(c);
                c.go.components.Remove(c);
            }
            else o.destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken)
                {
                    if (mb.isActiveAndEnabled) Send(mb, Msg.OnDisable);
                    Send(mb, Msg.OnDestroy);
                }
                StopCoroutines(mb);
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        sealed class FrameContext : SynchronizationContext
        {
            readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
            public override SynchronizationContext CreateCopy() => this;

            // Only what was posted before this pump: a continuation that posts again waits a frame.
            internal void Pump()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var work); n--)
                    Guard(() => work.Key(work.Value));
            }
        }
    }
}
