// Stand-in for Unity's player loop: lifecycle, coroutines, destruction and the main-thread context (Unity engine core).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// The one scheduler. A frame (<see cref="Frame"/>): time and input, WaitForFixedUpdate coroutines,
    /// Start for new behaviours, Update, coroutines, main-thread queue, LateUpdate, OnGUI,
    /// WaitForEndOfFrame coroutines, then the destroys queued during the frame.
    /// </summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly ConcurrentQueue<Action> mainQueue = new ConcurrentQueue<Action>();
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> messages = new ConcurrentDictionary<(Type, string), MethodInfo>();
        internal static readonly List<Exception> exceptions = new List<Exception>();
        static readonly MainThreadContext context = new MainThreadContext();
        internal static int mainThreadId = Environment.CurrentManagedThreadId;

        enum Phase { Fixed, Normal, EndOfFrame }

        internal static bool IsMainThread => Environment.CurrentManagedThreadId == mainThreadId;

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Frame(float dt)
        {
            TakeMainThread();
            // Each frame advances time by the dt the caller passes in, not by measured wall-clock
            // time as Unity does.
            Time.Advance(dt);
            Input.BeginFrame();
            // Coroutines waiting on WaitForFixedUpdate resume here once per frame, whatever dt is,
            // and no FixedUpdate message is ever sent. Unity runs FixedUpdate and these
            // resumptions once per fixed time step, so zero or several times in one frame.
            RunCoroutines(Phase.Fixed);
            foreach (var mb in behaviours.ToArray())
            {
                if (!Runnable(mb) || mb.m_started) continue;
                mb.m_started = true;
                if (SendMessage(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine);
            }
            Each("Update");
            RunCoroutines(Phase.Normal);
            Pump();
            Each("LateUpdate");
            // OnGUI is sent once per frame here, while Unity may call it several times in a frame,
            // once per GUI event.
            Each("OnGUI");
            RunCoroutines(Phase.EndOfFrame);
            ProcessDestroys();
            behaviours.RemoveAll(b => b.m_destroyed);
            coroutines.RemoveAll(c => c.m_done);
            objects.RemoveAll(o => o.m_destroyed);
        }

        static bool Runnable(MonoBehaviour mb) => mb.m_enabledState && !mb.m_destroyed;

        static void Each(string message)
        {
            foreach (var mb in behaviours.ToArray())
                if (Runnable(mb) && mb.m_started) SendMessage(mb, message);
        }

        internal static void TakeMainThread()
        {
            // The main thread is whichever thread last ran a frame or Reset, unlike Unity, where
            // it is fixed for the whole run.
            mainThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
        }

        // ---- messages ----

        internal static object SendMessage(Object target, string name)
        {
            var m = messages.GetOrAdd((target.GetType(), name), key => FindMessage(key.Item1, key.Item2));
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); return null; }
        }

        /// <summary>Most derived parameterless method of that name, private ones of base classes included.</summary>
        static MethodInfo FindMessage(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var t = type; t != null && !Serialization.IsEngineBase(t); t = t.BaseType)
            {
                var m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static void Report(Exception e)
        {
            lock (exceptions) exceptions.Add(e);
            Debug.LogException(e);
        }

        // ---- components and activation ----

        internal static Component AddComponent(GameObject go, Type type)
        {
            // Unity throws MissingReferenceException when a destroyed GameObject is used, while
            // this stub throws InvalidOperationException.
            if (!Object.IsAlive(go)) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: " + type + " is not a concrete component type");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
                return type == typeof(RectTransform) && !(go.transform is RectTransform) ? ToRectTransform(go) : go.transform;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && !r.m_Type0.IsAbstract && go.GetComponent(r.m_Type0) == null) AddComponent(go, r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = go;
            go.m_components.Add(c);
            Serialization.ApplyDefaults(c);
            Track(c);
            Refresh(c);
            return c;
        }

        /// <summary>Adds a new component (from AddComponent or the cloner) to the schedule; no messages yet.</summary>
        internal static void Track(Component c) { if (c is MonoBehaviour mb) behaviours.Add(mb); }

        static RectTransform ToRectTransform(GameObject go)
        {
            var old = go.transform;
            var rt = new RectTransform { m_gameObject = go, m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale, m_parent = old.m_parent };
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var child in old.m_children) child.m_parent = rt;
            rt.m_children.AddRange(old.m_children);
            old.m_children.Clear();
            go.m_components[0] = rt;
            old.m_destroyed = true;
            return rt;
        }

        /// <summary>Brings a component in line with its state: Awake once active, OnEnable/OnDisable on change.</summary>
        internal static void Refresh(Component c)
        {
            var go = c.m_gameObject;
            if (go == null || c.m_destroyed) return;
            bool alive = !c.m_dying && !go.m_dying;
            if (alive && !c.m_awoken && go.activeInHierarchy)
            {
                c.m_awoken = true;
                if (c is MonoBehaviour) SendMessage(c, "Awake");
            }
            if (!(c is Behaviour b)) return;
            bool should = alive && !b.m_destroyed && b.m_enabled && b.m_awoken && go.activeInHierarchy;
            if (should && !b.m_enabledState)
            {
                b.m_enabledState = true;
                if (b is MonoBehaviour) SendMessage(b, "OnEnable");
            }
            else if (!should && b.m_enabledState)
            {
                b.m_enabledState = false;
                if (b is MonoBehaviour) SendMessage(b, "OnDisable");
            }
        }

        /// <summary>After activeInHierarchy of <paramref name="go"/> changed: refresh it and the children that follow it.</summary>
        internal static void Propagate(GameObject go)
        {
            foreach (var c in go.m_components.ToArray()) Refresh(c);
            if (!go.activeInHierarchy) StopCoroutines(go);
            foreach (var child in go.transform.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf) Propagate(child.m_gameObject);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
            var co = new Coroutine { m_owner = owner };
            if (!OwnerRunning(co))
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                co.m_done = true;
                return co;
            }
            co.m_stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines) if (co.m_owner == (object)owner) co.m_done = true;
        }

        static void StopCoroutines(GameObject go)
        {
            foreach (var co in coroutines) if (co.m_owner.m_gameObject == go) co.m_done = true;
        }

        static bool OwnerRunning(Coroutine co) =>
            Object.IsAlive(co.m_owner) && !co.m_owner.m_dying && co.m_owner.m_gameObject != null && co.m_owner.m_gameObject.activeInHierarchy;

        /// <summary>Runs the routine to its next yield; nested IEnumerators run inline on a stack.</summary>
        static void Advance(Coroutine co)
        {
            co.m_lastFrame = Time.frameCount;
            co.m_wait = null;
            while (!co.m_done)
            {
                var top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Report(e); co.m_done = true; break; }
                if (co.m_done) break;
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { co.m_done = true; ResumeWaiters(co); }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator inner) { co.m_stack.Push(inner); continue; }
                co.m_wait = y;
                if (y is WaitForSeconds w) co.m_until = Time.m_time + w.m_seconds;
                break;
            }
        }

        /// <summary>Coroutines that yielded <paramref name="finished"/> go on at once, as in Unity.</summary>
        static void ResumeWaiters(Coroutine finished)
        {
            foreach (var co in coroutines.ToArray())
                if (!co.m_done && co.m_wait == finished && OwnerRunning(co)) Advance(co);
        }

        static void RunCoroutines(Phase phase)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (!OwnerRunning(co)) { co.m_done = true; continue; }
                var w = co.m_wait;
                bool ready;
                switch (phase)
                {
                    case Phase.Fixed: ready = w is WaitForFixedUpdate && co.m_lastFrame < Time.frameCount; break;
                    case Phase.EndOfFrame: ready = w is WaitForEndOfFrame; break;
                    default:
                        ready = co.m_lastFrame < Time.frameCount && !(w is WaitForFixedUpdate) && !(w is WaitForEndOfFrame)
                            && (w is WaitForSeconds ? Time.m_time >= co.m_until - 1e-6
                                : w is AsyncOperation op ? op.isDone
                                : w is Coroutine other ? other.m_done : true);
                        break;
                }
                if (ready) Advance(co);
            }
        }

        // ---- main thread queue ----

        internal static void Post(Action action) => mainQueue.Enqueue(action);

        static void Pump()
        {
            for (int n = mainQueue.Count; n > 0 && mainQueue.TryDequeue(out var action); n--)
            {
                try { action(); }
                catch (Exception e) { Report(e); }
            }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => mainQueue.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    mainQueue.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        // ---- destruction ----

        internal static void Destroy(Object o)
        {
            if (!Object.IsAlive(o) || o.m_pendingDestroy) return;
            o.m_pendingDestroy = true;
            lock (destroyQueue) destroyQueue.Add(o);
        }

        static void ProcessDestroys()
        {
            for (int round = 0; round < 16; round++)
            {
                Object[] batch;
                lock (destroyQueue) { batch = destroyQueue.ToArray(); destroyQueue.Clear(); }
                if (batch.Length == 0) return;
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (!Object.IsAlive(o) || o.m_dying) return;
            if (o is GameObject go)
            {
                var tree = new List<GameObject>();
                CollectTree(go, tree);
                foreach (var g in tree) g.m_dying = true;
                foreach (var g in tree) foreach (var c in g.m_components.ToArray()) Refresh(c);
                foreach (var g in tree) StopCoroutines(g);
                foreach (var g in tree)
                    foreach (var c in g.m_components.ToArray())
                        if (c.m_awoken && c is MonoBehaviour) SendMessage(c, "OnDestroy");
                go.transform.m_parent?.m_children.Remove(go.transform);
                foreach (var g in tree)
                {
                    g.m_destroyed = true;
                    foreach (var c in g.m_components) c.m_destroyed = true;
                }
            }
            else if (o is Transform)
            {
                Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
            }
            else if (o is Component c)
            {
                c.m_dying = true;
                Refresh(c);
                if (c is MonoBehaviour mb) StopCoroutines(mb);
                if (c.m_awoken && c is MonoBehaviour) SendMessage(c, "OnDestroy");
                c.m_gameObject.m_components.Remove(c);
                c.m_destroyed = true;
            }
            else o.m_destroyed = true;
        }

        static void CollectTree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (var child in go.transform.m_children) CollectTree(child.m_gameObject, list);
        }

        internal static void Reset()
        {
            TakeMainThread();
            foreach (var go in objects.ToArray())
                if (Object.IsAlive(go) && go.transform.m_parent == null) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            lock (destroyQueue) destroyQueue.Clear();
            while (mainQueue.TryDequeue(out _)) { }
            lock (exceptions) exceptions.Clear();
            Time.Reset();
            Input.Reset();
            RenderTexture.active = null;
        }
    }
}
