using System.Collections.Generic;
using SYVEVO;
using TMPro;
using TriLibCore;
using TriLibCore.General;
using TriLibCore.Mappers;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// Avatar part: the bone-bind menu (SYVEVOBoneBindMenuCtrl, "AvatarMenuCanvas/BoneBindMenu", closed at
    /// start) with its templates (bone bar, tip sphere, avatar icon), its render-texture camera and tip
    /// spheres, and MOXIPManager's loader objects (loading panel and bar, model wrapper, icon camera,
    /// humanoid mapper, loader options). The avatar list is the first tab ("AvatarPanel": icons, Import,
    /// Refresh, Delete), the bone mapping the second ("BonePanel": one bar "&lt;device&gt;_bonebar" per
    /// device, Save, Load, AutoMapping, Clear, Tip); the avatar view, Apply and Close stay visible.
    /// Opened by MOXIPManager.OnClickAvatardatabase (the top bar's "AvatarButton") and by a setup
    /// panel's edit button (MOXIUIManager.OnEditCharacter).
    /// </summary>
    public partial class Scene
    {
        partial void BuildAvatarMenu()
        {
            var root = Root("AvatarMenuCanvas");
            var go = Child(root, "BoneBindMenu", false, true);
            var menu = go.AddComponent<SYVEVOBoneBindMenuCtrl>();
            Set(menu, "uiManager", UIManager);
            menu.syvevoPlayer = MoxiManager;

            // Header and the avatar view (the image with its zoom and height scrollbars).
            Set(menu, "avatarNameLabel", Text(go, "AvatarNameLabel"));
            Set(menu, "closeBtn", Button(go, "CloseBtn", "Close"));
            var view = Child(go, "AvatarImageParent", true, true);
            var image = Child(view, "AvatarImage", true, true);
            Set(menu, "avatarImageParent", (RectTransform)view.transform);
            Set(menu, "avatarImage", (RectTransform)image.transform);
            Set(menu, "avatarHScrollbar", Add<Scrollbar>(view, "ZoomScrollbar"));
            Set(menu, "avatarVScrollbar", Add<Scrollbar>(view, "HeightScrollbar"));
            var camera = Child(go, "RenderTextureCamera").AddComponent<Camera>();
            camera.transform.rotation = Quaternion.Euler(0, 180, 0);
            Set(menu, "renderTextureCamera", camera);
            Set(menu, "applyAvatarBtn", Button(Child(go, "ApplyPanel", true, true), "ApplyBtn", "Apply"));

            // Hover label that follows the cursor over an icon.
            var nameGo = Child(go, "AvatarName", false, true);
            nameGo.AddComponent<HorizontalLayoutGroup>();
            Text(nameGo, "Text");
            menu.avatarNameGo = nameGo;

            // Tabs and their panels.
            var tabs = Child(go, "Tabs", true, true);
            Button(tabs, "AvatarTab", "Avatar");
            Button(tabs, "BoneTab", "Bone");
            Set(menu, "settingPanelTabsParent", tabs);

            var avatarPanel = Add<Image>(go, "AvatarPanel");
            menu.avatarPanel = avatarPanel;
            Set(menu, "avatarIconParent", Child(avatarPanel.gameObject, "Content", true, true).transform);
            Set(menu, "importAvatarBtn", Button(avatarPanel.gameObject, "ImportBtn", "Import"));
            Set(menu, "refreshBtn", Button(avatarPanel.gameObject, "RefreshBtn", "Refresh"));
            menu.deleteButton = Button(avatarPanel.gameObject, "DeleteBtn", "Delete");

            var bonePanel = Child(go, "BonePanel", true, true);
            Set(menu, "boneBindPanelParent", Child(bonePanel, "Content", true, true).transform);
            Set(menu, "saveAvatarBtn", Button(bonePanel, "SaveBtn", "Save"));
            Set(menu, "loadAvatarBoneBtn", Button(bonePanel, "LoadBtn", "Load"));
            Set(menu, "autoMappingBtn", Button(bonePanel, "AutoMappingBtn", "Auto Mapping"));
            Set(menu, "clearBtn", Button(bonePanel, "ClearBtn", "Clear"));
            Set(menu, "tipBtn", Button(bonePanel, "TipBtn", "Tip"));
            Set(menu, "settingPanels", new List<GameObject> { avatarPanel.gameObject, bonePanel });

            // Templates: a bone bar (name label first, so it is the bar's first text), a tip sphere and
            // an avatar icon (label, thumbnail, and a button holding the delete mark).
            var bar = Prefab("BoneBar", true);
            Text(bar, "NameLabel");
            Dropdown(bar, "BoneDropdown");
            Input(bar, "RadiusInput");
            Button(Add<Image>(bar, "UpTrace").gameObject, "UpTraceBtn");
            Set(menu, "boneBindPrefab", bar);

            var tip = Prefab("TipSphere");
            tip.AddComponent<MeshRenderer>();
            Set(menu, "tipSpherePrefab", tip);
            Set(menu, "tipParent", Root("BoneTips").transform);

            var icon = Prefab("AvatarIcon", true);
            Text(icon, "NameLabel");
            Add<RawImage>(icon, "Thumbnail");
            Child(Button(icon, "IconBtn").gameObject, "DeleteIcon", false, true);
            Set(menu, "avatarIconPrefab", icon);

            // MOXIPManager's loader: loading panel, model wrapper, icon camera (faces the avatar, which looks
            // toward +Z), humanoid mapper and loader options.
            var loadingPanel = Child(root, "LoadingPanel", false, true);
            var loadingBar = Add<Slider>(loadingPanel, "LoadingBar");
            var iconCamera = Child(root, "RenderTextureIconCamera").AddComponent<Camera>();
            iconCamera.transform.rotation = Quaternion.Euler(0, 180, 0);
            iconCamera.targetTexture = new RenderTexture(128, 128, 24);
            var options = AssetLoader.CreateDefaultLoaderOptions();
            options.EnforceTPose = false;
            options.AnimationType = AnimationType.Humanoid;
            Set(MoxiManager, "loadingPanel", loadingPanel);
            Set(MoxiManager, "loadingBar", loadingBar);
            Set(MoxiManager, "_modelImportWrapper", Child(root, "ModelImportWrapper"));
            Set(MoxiManager, "renderTextureIconCamera", iconCamera);
            Set(MoxiManager, "_humanoidAvatarMapper", ScriptableObject.CreateInstance<HumanoidAvatarMapper>());
            Set(MoxiManager, "AssetLoaderOptions", options);
            MoxiManager.bindBoneMenu = menu;

            // The top bar's avatar database button.
            Button(UIManager.gameObject, "AvatarButton", "Avatar").onClick.AddListener(MoxiManager.OnClickAvatardatabase);
        }
    }
}
