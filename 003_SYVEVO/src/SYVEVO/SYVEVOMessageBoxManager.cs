using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SYVEVO
{
    /// <summary>
    /// Spawns one message box per ShowInstantiate call from a template, so several can be open at
    /// once. Expected scene fields: boxTemplate (inactive box root) and, inside that tree, titleText,
    /// tagText, messageText, okButton with okButtonText, cancelButton with cancelButtonText (texts
    /// and tag optional). The manager itself sits on an active object; the first one awake is
    /// `instanse`.
    /// </summary>
    public class SYVEVOMessageBoxManager : MonoBehaviour
    {
        public static SYVEVOMessageBoxManager instanse;

        public GameObject boxTemplate;
        public TMP_Text titleText;
        public TMP_Text tagText;
        public TMP_Text messageText;
        public Button okButton;
        public TMP_Text okButtonText;
        public Button cancelButton;
        public TMP_Text cancelButtonText;

        void Awake()
        {
            if (instanse == null)
            {
                instanse = this;
            }
        }

        void OnDestroy()
        {
            if (instanse == this)
            {
                instanse = null;
            }
        }

        /// <summary>
        /// Opens a box; an empty cancelText hides the cancel button. onClose gets true for OK and
        /// false for cancel, after which the box is destroyed.
        /// </summary>
        public void ShowInstantiate(int channel, string title, string tag, string message, string okText,
            string cancelText, Action<bool> onClose = null)
        {
            Debug.Log("MessageBox [Channel-" + channel + "] " + title + " (" + tag + "): " + message);
            if (boxTemplate == null)
            {
                return;
            }

            GameObject box = Instantiate(boxTemplate, boxTemplate.transform.parent);
            box.name = "MessageBox(" + tag + ")";
            SetText(InClone(box, titleText), title);
            SetText(InClone(box, tagText), tag);
            SetText(InClone(box, messageText), message);
            SetText(InClone(box, okButtonText), okText);
            SetText(InClone(box, cancelButtonText), cancelText);

            Button ok = InClone(box, okButton);
            Button cancel = InClone(box, cancelButton);
            if (ok != null)
            {
                ok.onClick.RemoveAllListeners();
                ok.onClick.AddListener(() => CloseBox(box, onClose, true));
            }
            if (cancel != null)
            {
                cancel.onClick.RemoveAllListeners();
                cancel.onClick.AddListener(() => CloseBox(box, onClose, false));
                cancel.gameObject.SetActive(!string.IsNullOrEmpty(cancelText));
            }

            box.SetActive(true);
        }

        void CloseBox(GameObject box, Action<bool> onClose, bool bOK)
        {
            Destroy(box);
            if (onClose != null)
            {
                onClose(bOK);
            }
        }

        static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value;
            }
        }

        /// <summary>
        /// Finds the copy of a template part inside a clone, following the same child indices.
        /// </summary>
        T InClone<T>(GameObject clone, T part) where T : Component
        {
            if (part == null)
            {
                return null;
            }
            List<int> path = new List<int>();
            for (Transform t = part.transform; t != boxTemplate.transform; t = t.parent)
            {
                Transform p = t.parent;
                if (p == null)
                {
                    return null;
                }
                int i = 0;
                while (p.GetChild(i) != t) ++i;
                path.Insert(0, i);
            }
            Transform c = clone.transform;
            foreach (int i in path)
            {
                c = c.GetChild(i);
            }
            return c.GetComponent<T>();
        }
    }
}
