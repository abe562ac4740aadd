// Stand-in for Unity's coroutine handles and yield instructions (Unity engine core).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>Handle of a running coroutine; yield it to wait until it ends.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal double m_until;
        internal int m_lastFrame;
        internal bool m_done;

        internal Coroutine() { }
    }

    /// <summary>Resumes once this much game time (Time.time) has passed.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    /// <summary>Resumes at the end of the frame, after LateUpdate and OnGUI.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Resumes at the start of the next frame (the fixed step).</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>Something that finishes later; a coroutine yielding it resumes when isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_isDone;
        public bool isDone => m_isDone;
        internal void SetDone() => m_isDone = true;
    }
}
