// Host side of the Unity stand-in (no Unity counterpart): drives frames, delivers input, lists objects. Used by player/ and tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Plays Unity's part for the host program and tests.</summary>
    public static partial class Host
    {
        public const float DefaultStep = 1f / 60f;

        /// <summary>Called for every Debug.Log* line (type, text), after it was printed.</summary>
        public static Action<LogType, string> OnLog;

        /// <summary>Exceptions thrown by scripts (messages, coroutines, main-thread actions) since the last Reset.</summary>
        public static Exception[] Exceptions { get { lock (Engine.exceptions) return Engine.exceptions.ToArray(); } }

        /// <summary>Runs one frame with the given time step.</summary>
        public static void Step(float dt = DefaultStep) => Engine.Frame(dt);

        public static void Run(int frames, float dt = DefaultStep)
        {
            for (int i = 0; i < frames; i++) Engine.Frame(dt);
        }

        /// <summary>Destroys every object (with OnDisable/OnDestroy) and clears time, input and queues.</summary>
        public static void Reset()
        {
            Engine.Reset();
            GUI.Reset();
        }

        /// <summary>The next GUI.Button drawn with this label (in a later OnGUI) returns true, once.</summary>
        public static void ClickGUI(string label) => GUI.pendingClick = label;

        /// <summary>The texts of the GUI.Label calls of the last frame that drew any.</summary>
        public static string[] GUILabels { get { lock (GUI.labels) return GUI.labels.ToArray(); } }

        /// <summary>The key is down (GetKeyDown true) in the next frame only.</summary>
        public static void PressKey(KeyCode key) => Input.Press(key);

        public static void SetMouse(Vector3 position) => Input.mousePosition = position;

        /// <summary>Every live GameObject, inactive ones included, in creation order.</summary>
        public static GameObject[] AllObjects
        {
            get
            {
                var list = new List<GameObject>();
                foreach (var go in Engine.objects) if (Object.IsAlive(go)) list.Add(go);
                return list.ToArray();
            }
        }

        /// <summary>"Name" finds the first object with that name; "Root/Child/..." walks a path from a root. Inactive objects too.</summary>
        public static GameObject Find(string nameOrPath)
        {
            var path = nameOrPath.TrimStart('/');
            int slash = path.IndexOf('/');
            foreach (var go in AllObjects)
            {
                if (slash < 0) { if (go.m_name == path) return go; continue; }
                if (go.transform.m_parent != null || go.m_name != path.Substring(0, slash)) continue;
                var t = go.transform.Find(path.Substring(slash + 1));
                if (t != null) return t.m_gameObject;
            }
            return null;
        }

        /// <summary>Runs the action on the main thread during the next frame (thread-safe).</summary>
        public static void Post(Action action) => Engine.Post(action);

        /// <summary>Runs the action now when called on the main thread, else posts it.</summary>
        public static void RunOnMainThread(Action action)
        {
            if (Engine.IsMainThread) action(); else Engine.Post(action);
        }
    }
}
