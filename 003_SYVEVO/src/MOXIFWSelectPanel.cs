/*
 * Lets the user pick a product model from a dropdown, then opens the firmware update panel for
 * that model. Open stores the controller, the update type and the unknown-part flag. The select
 * button passes them to the UI manager, together with the product ID looked up from the chosen
 * option's text, and then hides this panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MOXIFWSelectPanel : MonoBehaviour
{
    public GameObject root;
    public Button closeBtn;
    public Button selectBtn;
    public TMP_Dropdown updateDropdownType;
    public TMP_Dropdown updateDropdownProduct;
    SYVEVO.SYVEVOController currentMXCtrl;
    MOXIFWUpdatePanel.eFWUpdateType currentType;
    bool bUnknowPart;
    void Awake()
    {
        closeBtn.onClick.AddListener(onClickClose);
        selectBtn.onClick.AddListener(onClickSelect);

        updateDropdownProduct.ClearOptions();
        // Option texts must match the SYVEVOUtil product names exactly, or GetProductID returns
        // "Unknown".
        updateDropdownProduct.AddOptions(new List<string> { "SYVEVO S100", "SYVEVO V100-R", "SYVEVO S100+" });
    }

    string GetDropdownProductValue()
    {
        int menuIndex = updateDropdownProduct.value;
        // Reads the label of the selected option rather than its index, so the product lookup does
        // not depend on the order of the options.
        string strValue = updateDropdownProduct.options[menuIndex].text;
        return strValue;
    }

    public void Open(SYVEVO.SYVEVOController mxCtrl, MOXIFWUpdatePanel.eFWUpdateType eType, bool bUnknowPart=false)
    {
        currentMXCtrl = mxCtrl;
        currentType = eType;
        this.bUnknowPart = bUnknowPart;
        root.SetActive(true);
    }

    public void Close()
    {
        root.SetActive(false);
    }

    public void onClickClose()
    {
        Close();
    }

    public void onClickSelect()
    {
        MOXIUIManager.instance.OpenFWUpdatePanel(currentMXCtrl, currentType, SYVEVOUtil.GetProductID(GetDropdownProductValue()), bUnknowPart);
        Close();
    }
}
