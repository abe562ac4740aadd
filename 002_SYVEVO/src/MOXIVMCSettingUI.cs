/*
 * Builds one settings panel per VRM avatar controller under the manager when the menu object is
 * enabled, and destroys them all when it is disabled. SYVEVOVmcSettingMenu finds MOXIPController
 * components, instantiates the prefab for each VRM avatar and hands the controller's VMC sender to
 * SYVEVOVmcSettingPanel.Setup. Setup copies the channel, address, port and enabled state into the
 * fields and wires listeners. Later edits are checked before being pushed to the sender through
 * SetIp or EnableSendData. The nowShowPanel dictionary, keyed by channel ID, holds the panels
 * built since the last disable.
 */
using SYVEVO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SYVEVOVmcSettingMenu : MonoBehaviour
{

    public GameObject settingPanelPrefab;
    public GameObject noAvatarTextGo;

    public Transform settingPanelParent;

    public SYVEVOManager mxManager;

    MOXIPController[] controllers;

    private void OnEnable()
    {
        // Falls back to the singleton when no manager is assigned; if there is still none, or no
        // prefab, no panels are built and the no-avatar text is left as it was.
        if (mxManager == null)
        {
            mxManager = SYVEVOManager.Instance();
        }

        if (mxManager == null)
        {
            return;
        }

        if (settingPanelPrefab == null)
        {
            return;
        }

        // GetComponentsInChildren searches the manager's own object as well as its children.
        controllers = mxManager.GetComponentsInChildren<MOXIPController>();

        // Set once any panel is built; at the end it decides whether the no-avatar text is shown.
        var hasVmcSender = false;
        foreach (var controller in controllers)
        {
            //继续后面的处理
            if(!controller.isVRMAvatar)
            {
                // Controllers that are not VRM avatars get no panel.
                continue;
            }

            if (nowShowPanel.ContainsKey(controller.GetChannelID()))
            {
                return;
            }

            hasVmcSender = true;
            //生成界面
            var panelGo = Instantiate(settingPanelPrefab, settingPanelParent);
            // The instance is recorded below even if the prefab lacks a panel component, so
            // OnDisable still destroys it.
            var panel = panelGo.GetComponent<SYVEVOVmcSettingPanel>();
            if (panel != null)
            {
                var vmcSender = controller.vmcSender;
                panel.Setup(controller.GetChannelID(), vmcSender.address, vmcSender.port, vmcSender);
            }
            nowShowPanel.Add(controller.GetChannelID(), panelGo);
        }

        if (noAvatarTextGo != null)
        {
            // The text is shown only when no VRM panel was built in this pass.
            noAvatarTextGo.SetActive(!hasVmcSender);
        }
    }

    /// <summary>
    /// Maps channel ID to panel instance; cleared in OnDisable so the next OnEnable rebuilds from
    /// the current controllers.
    /// </summary>
    Dictionary<int, GameObject> nowShowPanel = new Dictionary<int, GameObject>();

    private void OnDisable()
    {
        foreach (var panelGo in nowShowPanel)
        {
            Destroy(panelGo.Value);
        }

        nowShowPanel.Clear();
    }

    public void OnClickOpenUI()
    {
        // Uses activeInHierarchy, so while a parent is inactive this always sets the object active
        // rather than toggling it.
        this.gameObject.SetActive(!this.gameObject.activeInHierarchy);
    }

    public void CloseUI()
    {
        this.gameObject.SetActive(false);
    }
}

public class SYVEVOVmcSettingPanel : MonoBehaviour
{

    public SYVEVOVmcSettingMenu menu;
    public Toggle enabledToggle;
    public TMP_InputField channelInput;
    public TMP_InputField ipAddressInput;
    public TMP_InputField portInput;

    private Regex ipAddressRegex = new Regex(@"^\d+\.\d+\.\d+\.\d+$");

    SYVEVOVmcSender sender;

    /// <summary>
    /// Last accepted address and port; used to restore a field after invalid input and as the other
    /// half of each SetIp call.
    /// </summary>
    string ipAdress = "127.0.0.1";

    int port = 12345;

    int channelID = 0;

    /// <summary>
    /// isOn is set before the listener is added, so filling in the initial state does not fire
    /// OnChangeEnableVMC; each call adds another set of listeners.
    /// </summary>
    public void Setup(int channelID, string IPAddress, int port, SYVEVOVmcSender vmcSender)
    {
        channelInput.text = channelID.ToString();
        ipAddressInput.text = IPAddress;
        portInput.text = port.ToString();
        enabledToggle.isOn = vmcSender.enabled;
        this.channelID = channelID;
        this.ipAdress = IPAddress;
        this.port = port;
        this.sender = vmcSender;
        enabledToggle.onValueChanged.AddListener(OnChangeEnableVMC);

        ipAddressInput.onEndEdit.AddListener(OnChangeAddress);

        portInput.onEndEdit.AddListener(OnChangePort);

    }

    public void OnChangeAddress(string input)
    {
        // Invalid text is replaced with the last accepted address and the sender is not touched.
        if(!ipAddressRegex.IsMatch(input))
        {
            ipAddressInput.text = ipAdress;
            return;
        }
        this.ipAdress = input;
        // SetIp always takes both values, so the stored port is resent with the new address.
        this.sender.SetIp(this.ipAdress, this.port);
    }

    public void OnChangePort(string input)
    {
        int port;
        if(!int.TryParse(input, out port)){
            portInput.text = this.port.ToString();
            return;
        }

        // Accepts 0 to 65535; for example "70000" parses but is reverted to the previous port.
        if(port < 0 || port > 65535)
        {
            portInput.text = this.port.ToString();
            return;
        }

        this.port = port;
        this.sender.SetIp(this.ipAdress, this.port);
    }

    public void OnChangeEnableVMC(bool isOn)
    {
        // Guards against a toggle change arriving before Setup has given this panel a sender.
        if(this.sender == null)
        {
            return;
        }
        // Both disables the sender component and tells it to stop or start sending.
        this.sender.enabled = isOn;
        this.sender.EnableSendData(isOn);
    }

}
