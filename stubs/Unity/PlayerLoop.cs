// Stand-in for Unity's player loop (sends the MonoBehaviour messages, runs coroutines and end-of-frame destruction; the host calls RunFrame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Not a Unity API: the frame driver that stubs/UnityPlayer calls. One RunFrame is one Unity
    /// frame: scene loads asked for last frame, input, FixedUpdate steps, Start, Update and
    /// coroutines, LateUpdate, end-of-frame coroutines, then destruction.
    /// </summary>
    public static class PlayerLoop
    {
        /// <summary>Seconds one frame advances Time (fixed, so runs repeat).</summary>
        public static float frameStep = 1f / 60f;

        /// <summary>Run once a frame after LateUpdate and the UI tick.</summary>
        public static event Action afterLateUpdate;

        /// <summary>Run once a frame before FixedUpdate/Update (input devices hook here).</summary>
        public static event Action beforeUpdate;

        /// <summary>
        /// Like Unity's UnitySynchronizationContext: work posted to the main thread (an await's
        /// continuation) runs in the next frame, after Update. The host installs it on its thread.
        /// </summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            internal readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> Queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();
            internal int ThreadId;
            public override void Post(SendOrPostCallback d, object state) { Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state)); }
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == ThreadId) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() { return this; }
            internal void Run()
            {
                int n = Queue.Count; // what is posted while running waits for the next frame
                while (n-- > 0 && Queue.TryDequeue(out var w))
                {
                    try { w.Key(w.Value); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        static MainThreadContext s_Context;

        /// <summary>Makes the calling thread the main thread: its SynchronizationContext runs posted work each frame.</summary>
        public static void InstallMainThreadContext()
        {
            s_Context = new MainThreadContext { ThreadId = Thread.CurrentThread.ManagedThreadId };
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<KeyValuePair<double, Object>> s_TimedDestroy = new List<KeyValuePair<double, Object>>();
        static bool s_SortDirty;

        // ---------- registry ----------

        internal static void Register(GameObject go) { s_GameObjects.Add(go); }
        internal static void Unregister(GameObject go) { s_GameObjects.Remove(go); }
        internal static IEnumerable<GameObject> AllGameObjects() { return s_GameObjects.ToArray(); }

        /// <summary>Live objects of a type, in creation order (components, GameObjects; not DontSave ones).</summary>
        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            bool wantGo = type.IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (go.m_Destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if ((go.hideFlags & HideFlags.DontSaveInBuild) != 0) continue; // Unity's finds skip DontSave objects
                if (wantGo && type == typeof(GameObject)) { yield return go; continue; }
                foreach (Component c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---------- messages ----------

        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
        }

        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();

        static Messages For(Type type)
        {
            if (s_Messages.TryGetValue(type, out Messages m)) return m;
            m = new Messages();
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            m.Order = attr != null ? attr.order : 0;
            foreach (FieldInfo f in typeof(Messages).GetFields())
            {
                if (f.FieldType != typeof(MethodInfo)) continue;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo mi = t.GetMethod(f.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (mi != null) { f.SetValue(m, mi); break; }
                }
            }
            s_Messages[type] = m;
            return m;
        }

        /// <summary>Calls one message; an exception is logged and the frame goes on, as in Unity.</summary>
        static object Send(MonoBehaviour mb, MethodInfo method)
        {
            if (method == null) return null;
            // A bound delegate per behaviour and message: faster than Invoke, and its exceptions
            // carry only the game's own stack.
            if (mb.m_Messages == null) mb.m_Messages = new Dictionary<MethodInfo, Delegate>();
            if (!mb.m_Messages.TryGetValue(method, out Delegate d))
            {
                Type dt = method.ReturnType == typeof(void) ? typeof(Action)
                    : method.ReturnType == typeof(IEnumerator) ? typeof(Func<IEnumerator>) : null;
                d = dt == null ? null : Delegate.CreateDelegate(dt, mb, method, false);
                mb.m_Messages[method] = d;
            }
            try
            {
                if (d is Action a) { a(); return null; }
                if (d is Func<IEnumerator> f) return f();
                return method.Invoke(mb, null);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        static bool Running(MonoBehaviour mb)
        {
            return !mb.m_Destroyed && mb.m_Awoken && mb.m_OnEnableSent && mb.m_Enabled;
        }

        internal static void OnComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            Messages m = For(mb.GetType());
            mb.m_Order = m.Order;
            s_Behaviours.Add(mb);
            s_SortDirty = true;
            if (c.m_GameObject.activeInHierarchy) Activate(mb);
        }

        /// <summary>Awake once, then OnEnable when enabled.</summary>
        static void Activate(MonoBehaviour mb)
        {
            Messages m = For(mb.GetType());
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, m.Awake);
                if (mb.m_Destroyed) return;
            }
            if (mb.m_Enabled && !mb.m_OnEnableSent && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_OnEnableSent = true;
                Send(mb, m.OnEnable);
            }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableSent) return;
            mb.m_OnEnableSent = false;
            Send(mb, For(mb.GetType()).OnDisable);
        }

        internal static void RefreshEnabled(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.m_Enabled) Activate(mb);
            else Deactivate(mb);
        }

        /// <summary>After SetActive or SetParent: sends Awake/OnEnable/OnDisable where the active-in-hierarchy state changed.</summary>
        internal static void RefreshActive(GameObject go)
        {
            if (go.m_Destroyed) return;
            bool now = go.activeInHierarchy;
            if (now != go.m_ActiveInHierarchy)
            {
                go.m_ActiveInHierarchy = now;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                    if (now) Activate(mb);
                    else { Deactivate(mb); Coroutines.StopAll(mb); }
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray()) RefreshActive(child.gameObject);
        }

        // ---------- destruction ----------

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) { s_TimedDestroy.Add(new KeyValuePair<double, Object>(Time.s_Time + t, obj)); return; }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_PendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform tr:
                    Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead (" + tr.name + ").");
                    break;
                case MonoBehaviour mb:
                    Deactivate(mb);
                    if (mb.m_Awoken) Send(mb, For(mb.GetType()).OnDestroy);
                    Coroutines.ForgetOwner(mb);
                    mb.DestroyInternal();
                    s_Behaviours.Remove(mb);
                    break;
                default: obj.DestroyInternal(); break;
            }
        }

        static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root.transform, all);
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed) Deactivate(mb);
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken) Send(mb, For(mb.GetType()).OnDestroy);
            if (root.transform.m_Parent != null) root.transform.m_Parent.m_Children.Remove(root.transform);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c is MonoBehaviour mb) { Coroutines.ForgetOwner(mb); s_Behaviours.Remove(mb); }
                    c.m_Destroyed = true;
                }
                go.DestroyInternal();
            }
        }

        static void Collect(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (Transform c in t.m_Children.ToArray()) Collect(c, into);
        }

        static void ProcessDestroys()
        {
            for (int i = s_TimedDestroy.Count - 1; i >= 0; i--)
            {
                if (s_TimedDestroy[i].Key > Time.s_Time) continue;
                Object o = s_TimedDestroy[i].Value;
                s_TimedDestroy.RemoveAt(i);
                if (Object.IsAlive(o) && !o.m_DestroyQueued) { o.m_DestroyQueued = true; s_PendingDestroy.Add(o); }
            }
            for (int guard = 0; s_PendingDestroy.Count > 0 && guard < 16; guard++)
            {
                Object[] batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        // ---------- frame ----------

        static MonoBehaviour[] Snapshot()
        {
            if (s_SortDirty)
            {
                // Stable: execution order first, then the order the components were added.
                var keyed = new List<KeyValuePair<long, MonoBehaviour>>();
                for (int i = 0; i < s_Behaviours.Count; i++)
                    keyed.Add(new KeyValuePair<long, MonoBehaviour>(((long)s_Behaviours[i].m_Order << 32) + i, s_Behaviours[i]));
                keyed.Sort((a, b) => a.Key.CompareTo(b.Key));
                s_Behaviours.Clear();
                foreach (var kv in keyed) s_Behaviours.Add(kv.Value);
                s_SortDirty = false;
            }
            return s_Behaviours.ToArray();
        }

        static void SendAll(Func<Messages, MethodInfo> pick)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (!Running(mb) || !mb.m_Started) continue;
                MethodInfo m = pick(For(mb.GetType()));
                if (m != null) Send(mb, m);
            }
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.m_Started || !Running(mb)) continue;
                mb.m_Started = true;
                MethodInfo start = For(mb.GetType()).Start;
                if (start == null) continue;
                object r = Send(mb, start);
                if (r is IEnumerator e && Running(mb)) mb.StartCoroutine(e);
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void RunFrame()
        {
            SceneManager.ProcessPendingLoads();

            float dt = frameStep * Time.timeScale;
            Time.frameCount++;
            Time.s_UnscaledDeltaTime = frameStep;
            Time.s_UnscaledTime += frameStep;
            Time.s_DeltaTime = dt;
            Time.s_Time += dt;

            beforeUpdate?.Invoke();

            RunStarts();

            // FixedUpdate as many times as fixed steps fit into the time so far.
            while (Time.fixedDeltaTime > 0f && Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-9)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixed = true;
                try
                {
                    SendAll(m => m.FixedUpdate);
                    Coroutines.Run(Coroutines.Phase.FixedUpdate);
                }
                finally { Time.s_InFixed = false; }
            }

            SendAll(m => m.Update);
            // Here work posted to the main thread runs before the Update-phase coroutines resume,
            // whereas Unity's player loop resumes yield-null coroutines first and runs the
            // synchronization context's delayed tasks after them.
            s_Context?.Run();
            Coroutines.Run(Coroutines.Phase.Update);
            SendAll(m => m.LateUpdate);

            // UI Toolkit: scheduled items, layout, repaint (on the simulated clock).
            try { UIElements.UIElementsHost.Tick((long)(Time.s_UnscaledTime * 1000.0)); }
            catch (Exception e) { Debug.LogException(e); }
            try { afterLateUpdate?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }

            Coroutines.Run(Coroutines.Phase.EndOfFrame);
            ProcessDestroys();
        }

        /// <summary>Destroys everything left (OnDisable/OnDestroy run), after OnApplicationQuit.</summary>
        public static void Shutdown()
        {
            foreach (MonoBehaviour mb in Snapshot())
                if (!mb.m_Destroyed && mb.m_Awoken) Send(mb, For(mb.GetType()).OnApplicationQuit);
            ProcessDestroys();
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyGameObject(go);
        }

        /// <summary>Destroys the root objects of a scene that is unloaded (used by SceneManager).</summary>
        internal static void DestroyScene(Scene scene)
        {
            // DontSave objects are in no scene file, so unloading one leaves them alone (as in Unity).
            foreach (GameObject go in s_GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null && go.m_Scene == scene
                    && (go.hideFlags & HideFlags.DontSaveInBuild) == 0) DestroyGameObject(go);
        }
    }
}
