using UnityEngine.UI;

namespace SYVEVO
{
    /// <summary>
    /// Helper for UI widgets. SetInteractable works as an extension (button.SetInteractable(b)) and
    /// as a static call on any Selectable (Button, Toggle, TMP_Dropdown, TMP_InputField); a null
    /// widget is ignored, since several optional fields may be unset.
    /// </summary>
    public static class MOXIUIButtonHelper
    {
        public static void SetInteractable(this Selectable selectable, bool interactable)
        {
            if (selectable == null)
            {
                return;
            }
            selectable.interactable = interactable;
        }
    }
}
