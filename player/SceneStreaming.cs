using SYVEVO;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Streaming part: the VMC setting menu (one SYVEVOVmcSettingPanel per VRM player, built when the
    /// menu opens), wired into MOXIPManager.vmcSettingMenu and the UI's VMC button.
    /// </summary>
    public partial class Scene
    {
        partial void BuildStreaming()
        {
            var root = Root("VMCSettingCanvas");

            // The menu starts closed: opening it (OnEnable) builds the panels, closing destroys them.
            var menuGo = Child(root, "SYVEVOVmcSettingMenu", false, true);
            var menu = menuGo.AddComponent<SYVEVOVmcSettingMenu>();
            var panels = Child(menuGo, "Panels", true, true);
            var noAvatar = Text(menuGo, "NoAvatarText", "No VRM avatar").gameObject;
            noAvatar.SetActive(false);

            var template = Prefab("SYVEVOVmcSettingPanel", true);
            var panel = template.AddComponent<SYVEVOVmcSettingPanel>();
            panel.menu = menu;
            panel.enabledToggle = Toggle(template, "EnabledToggle");
            panel.channelInput = Input(template, "ChannelInput");
            panel.ipAddressInput = Input(template, "IPAddressInput");
            panel.portInput = Input(template, "PortInput");

            menu.settingPanelPrefab = template;
            menu.noAvatarTextGo = noAvatar;
            menu.settingPanelParent = panels.transform;
            menu.mxManager = Manager;

            // VMC sending starts off: the menu's toggle switches a player's sender on.
            ControllerTemplate.GetComponent<SYVEVOVmcSender>().enabled = false;

            MoxiManager.vmcSettingMenu = menu;
            UIManager.vmcButton.onClick.AddListener(menu.OnClickOpenUI);
        }
    }
}
