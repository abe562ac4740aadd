// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine core object model).
using System.Collections;

namespace UnityEngine
{
    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>Component that can be enabled; toggling raises OnEnable/OnDisable.</summary>
    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_enabledState; // OnEnable has run and OnDisable not yet

        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; Engine.Refresh(this); }
        }

        public bool isActiveAndEnabled => m_enabledState;
    }

    /// <summary>Script base: messages (Awake, Start, Update, ...) are found by name; runs coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
    }
}
