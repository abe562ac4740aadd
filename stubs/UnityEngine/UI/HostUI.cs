// Stand-in for the user at the Unity player's UI (the EventSystem and input module's part): the host
// program and tests deliver clicks, text entry, dropdown choices and pointer events to GameObjects.
using System;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Host
    {
        private static GameObject s_Selected;

        /// <summary>The selected UI object (the last pressed interactable widget), or null.</summary>
        public static GameObject selectedGameObject
        {
            get { return s_Selected != null ? s_Selected : null; }
        }

        /// <summary>A user click: selection moves to the object (or is cleared when it is not an
        /// interactable widget), then the pointer click goes to the nearest object, itself or a parent,
        /// that handles it. True when it reached a handler; a Button or Toggle counts only while active
        /// and interactable (a Button then fires onClick, a Toggle flips).</summary>
        public static bool Click(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            GameObject target = ClickHandlerOf(go) ?? go;
            Select(target);
            bool acted = false;
            foreach (IPointerClickHandler h in target.GetComponents<IPointerClickHandler>())
            {
                if (!Receives(h)) continue;
                Selectable s = h as Selectable;
                if ((s is Button || s is Toggle) && !s.IsInteractable()) continue;
                acted = true;
            }
            PointerClick(target);
            return acted;
        }

        /// <summary>Clicks into a TMP_InputField (on the object or below it), replaces its text
        /// (onValueChanged if it differs) and ends the edit (onEndEdit), as typing then Enter does.
        /// False when the field is missing, inactive, not interactable or read-only.</summary>
        public static bool Type(GameObject go, string text)
        {
            TMP_InputField field = go != null ? go.GetComponentInChildren<TMP_InputField>() : null;
            if (field == null || !field.IsActive()) return false;
            Click(field.gameObject);
            if (!field.IsInteractable() || field.readOnly) return false;
            field.text = text;
            field.EndEdit();
            return true;
        }

        /// <summary>Opens a TMP_Dropdown (on the object or below it) and picks the option at index:
        /// value changes and onValueChanged fires when it differs. False when missing, inactive,
        /// not interactable or the index is out of range.</summary>
        public static bool Pick(GameObject go, int index)
        {
            TMP_Dropdown dropdown = go != null ? go.GetComponentInChildren<TMP_Dropdown>() : null;
            if (dropdown == null || !dropdown.IsActive()) return false;
            Click(dropdown.gameObject);
            if (!dropdown.IsInteractable() || index < 0 || index >= dropdown.options.Count) return false;
            dropdown.value = index;
            return true;
        }

        /// <summary>Picks the first option whose text is optionText.</summary>
        public static bool Pick(GameObject go, string optionText)
        {
            TMP_Dropdown dropdown = go != null ? go.GetComponentInChildren<TMP_Dropdown>() : null;
            if (dropdown == null) return false;
            int index = dropdown.options.FindIndex(o => o.text == optionText);
            return index >= 0 && Pick(go, index);
        }

        /// <summary>Clicks a Toggle (on the object or below it) when its state differs from isOn.
        /// True when the toggle ends in that state.</summary>
        public static bool SetToggle(GameObject go, bool isOn)
        {
            Toggle toggle = go != null ? go.GetComponentInChildren<Toggle>() : null;
            if (toggle == null || !toggle.IsActive()) return false;
            if (toggle.isOn != isOn) Click(toggle.gameObject);
            return toggle.isOn == isOn;
        }

        /// <summary>Drags a Scrollbar (on the object or below it) to value (clamped to 0..1).</summary>
        public static bool SetScrollbar(GameObject go, float value)
        {
            Scrollbar bar = go != null ? go.GetComponentInChildren<Scrollbar>() : null;
            if (bar == null || !bar.IsActive() || !bar.IsInteractable()) return false;
            Select(bar.gameObject);
            bar.value = value;
            return true;
        }

        /// <summary>Moves the selection to go when it holds an active, interactable Selectable, else
        /// clears it; the old selection gets OnDeselect and the new one OnSelect.</summary>
        public static void Select(GameObject go)
        {
            Selectable s = go != null ? go.GetComponent<Selectable>() : null;
            GameObject next = s != null && s.IsActive() && s.IsInteractable() ? go : null;
            GameObject prev = selectedGameObject;
            if (ReferenceEquals(next, prev)) return;
            s_Selected = next;
            if (prev != null) Send<IDeselectHandler>(prev, h => h.OnDeselect(new BaseEventData { selectedObject = prev }));
            if (next != null) Send<ISelectHandler>(next, h => h.OnSelect(new BaseEventData { selectedObject = next }));
        }

        /// <summary>Sends OnDeselect to go's handlers and clears the selection if it was go.</summary>
        public static void Deselect(GameObject go)
        {
            if (go == null) return;
            if (ReferenceEquals(selectedGameObject, go)) s_Selected = null;
            Send<IDeselectHandler>(go, h => h.OnDeselect(new BaseEventData { selectedObject = go }));
        }

        /// <summary>Sends OnPointerClick to the handlers on go itself.</summary>
        public static void PointerClick(GameObject go)
        {
            Send<IPointerClickHandler>(go, h => h.OnPointerClick(Pointer(go)));
        }

        public static void PointerEnter(GameObject go)
        {
            Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(Pointer(go)));
        }

        public static void PointerExit(GameObject go)
        {
            Send<IPointerExitHandler>(go, h => h.OnPointerExit(Pointer(go)));
        }

        /// <summary>Rebuilds a Graphic's mesh (UGUILine, ...) and returns its vertices and triangles.</summary>
        public static VertexHelper UIMesh(Graphic graphic)
        {
            return graphic.Rebuild();
        }

        private static PointerEventData Pointer(GameObject go)
        {
            return new PointerEventData { selectedObject = go, position = Input.mousePosition };
        }

        // As Unity's ExecuteEvents: only enabled behaviours in active objects get events.
        private static bool Receives(IEventSystemHandler handler)
        {
            Behaviour b = handler as Behaviour;
            return b == null || b.isActiveAndEnabled;
        }

        private static void Send<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            if (go == null) return;
            foreach (T handler in go.GetComponents<T>())
            {
                if (Receives(handler)) call(handler);
            }
        }

        private static GameObject ClickHandlerOf(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                foreach (IPointerClickHandler h in t.gameObject.GetComponents<IPointerClickHandler>())
                {
                    if (Receives(h)) return t.gameObject;
                }
            }
            return null;
        }
    }
}
