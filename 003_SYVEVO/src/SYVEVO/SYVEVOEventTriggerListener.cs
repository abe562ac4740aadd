using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SYVEVO
{
    /// <summary>
    /// Forwards pointer click, deselect, pointer enter and pointer exit events of the object it sits
    /// on to plain delegates. Get adds the component on first use, so no scene setup is needed.
    /// </summary>
    public class SYVEVOEventTriggerListener : MonoBehaviour, IPointerClickHandler, IDeselectHandler,
        IPointerEnterHandler, IPointerExitHandler
    {
        public delegate void VoidDelegate(GameObject go);

        // Delegates are runtime wiring, not scene data: a copied object starts without them.
        [NonSerialized] public VoidDelegate onClick;
        [NonSerialized] public VoidDelegate onDeselect;
        [NonSerialized] public VoidDelegate onEnter;
        [NonSerialized] public VoidDelegate onExit;

        public static SYVEVOEventTriggerListener Get(GameObject go)
        {
            SYVEVOEventTriggerListener listener = go.GetComponent<SYVEVOEventTriggerListener>();
            if (listener == null)
            {
                listener = go.AddComponent<SYVEVOEventTriggerListener>();
            }
            return listener;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (onClick != null) onClick(gameObject);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if (onDeselect != null) onDeselect(gameObject);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (onEnter != null) onEnter(gameObject);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (onExit != null) onExit(gameObject);
        }
    }
}
