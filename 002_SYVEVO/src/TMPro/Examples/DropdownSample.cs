/*
 * On a button click, writes both dropdowns' selected indices into a text field, or an error when
 * the placeholder dropdown has nothing selected.
 */
using UnityEngine;

namespace TMPro.Examples
{


    public class DropdownSample : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI text;
        

        [SerializeField]
        private TMP_Dropdown dropdownWithoutPlaceholder;
        [SerializeField]
        private TMP_Dropdown dropdownWithPlaceholder;


        /// <summary>
        /// Only the placeholder dropdown is checked; it reports -1 until the user picks something.
        /// </summary>
        public void OnButtonClick()
        {
            //Right now is error because Dropddown with placepolder have -1 value
            text.text = dropdownWithPlaceholder.value > -1 ? "Selected values:\n" + dropdownWithoutPlaceholder.value + " - " + dropdownWithPlaceholder.value : "Error: Please make a selection";
        }
    }
}
