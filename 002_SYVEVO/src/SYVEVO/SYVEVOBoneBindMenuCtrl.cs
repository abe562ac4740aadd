/*
 * Runs a Unity panel for mapping device IDs to an avatar's bones. Awake builds one row per device
 * ID, each with a dropdown, a radius field and a tip sphere, and lists avatar folders from
 * streaming assets and persistent data as icons. An avatar reaches the editor either as a clone of
 * a player controller's avatar (UpdateAvatarData) or as a freshly loaded object (LoadingAvatarCB).
 * Either way _targetSyvevoGo and _targetSYVEVOController hold the edit copy, and the row handlers
 * write into its mxDeviceBones and mxBonesData. Save and load round-trip the mapping through a
 * plain-text setting.mxbone file. Apply moves the mapping onto the player controller chosen at
 * open time and closes the panel, whose OnDisable disposes of any edit copy still held.
 */
using SYVEVO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRM;
using uOSC;
using UniVRM10;

namespace SYVEVO
{
public class SYVEVOBoneBindMenuCtrl : MonoBehaviour
{
    /// <summary>
    /// uiManager is used to hide and restore the editing UI around this panel, to re-enable the VMC
    /// button on close, and to reach the controller list indexed by _targetResultIdx.
    /// </summary>
    [Header("Setting")]
    [SerializeField] private MOXIUIManager uiManager;
    /// <summary>
    /// Instantiated once per device ID as a row; each copy takes the prefab's own anchoredPosition,
    /// so the parent's layout group decides where rows actually go.
    /// </summary>
    [SerializeField] private GameObject boneBindPrefab;
    [SerializeField] private Transform boneBindPanelParent;
    /// <summary>
    /// When true, Apply saves the mapping to setting.mxbone first, but only if
    /// isUpdateAvatarSetting says there are unsaved edits.
    /// </summary>
    [SerializeField] private bool applyAutoSave;

    /// <summary>
    /// avatarIconPrefab is cloned once per avatar folder found by UpdateAvatarIcon; it needs a
    /// TMP_Text, a RawImage and a Button with a child named DeleteIcon.
    /// </summary>
    [Header("LoadingAvatar")]
    [SerializeField] private GameObject avatarIconPrefab;
    [SerializeField] private Transform avatarIconParent;
    /// <summary>
    /// Hover label that follows the mouse while an icon is under the pointer; Awake caches its
    /// TMP_Text and HorizontalLayoutGroup, which ShowAvatarName and KeepAvatarNameInCursor use.
    /// </summary>
    public GameObject avatarNameGo;

    /// <summary>
    /// avatarNameLabel mirrors nowAvatarName through that property's setter.
    /// </summary>
    [Header("AvatarView")]
    [SerializeField] private TMP_Text avatarNameLabel;
    /// <summary>
    /// RefreshAvatarImage scales avatarImage so it fits inside this parent while keeping the aspect
    /// captured at Awake.
    /// </summary>
    [SerializeField] private RectTransform avatarImageParent;
    [SerializeField] private RectTransform avatarImage;
    /// <summary>
    /// Detached from the hierarchy in Awake; UpdateRenderTexture frames the edit copy with it and
    /// the two scrollbars then move it.
    /// </summary>
    [SerializeField] private Camera renderTextureCamera;
    /// <summary>
    /// Parent of every tip sphere; the tip button toggles it, and opening the panel, switching tabs
    /// or refreshing avatar data hide it.
    /// </summary>
    [SerializeField] private Transform tipParent;
    [SerializeField] private GameObject tipSpherePrefab;
    /// <summary>
    /// The horizontal bar drives zoom (onAvatarZoomValueChange) and the vertical bar drives camera
    /// height (onAvatarMoveValueChange); UpdateRenderTexture re-centres both at 0.5.
    /// </summary>
    [SerializeField] private Scrollbar avatarHScrollbar;
    [SerializeField] private Scrollbar avatarVScrollbar;

    /// <summary>
    /// settingPanels is indexed in step with the tab buttons found under settingPanelTabsParent;
    /// tab i shows panel i.
    /// </summary>
    [Header("SettingPanel")]
    [SerializeField] private List<GameObject> settingPanels;
    [SerializeField] private GameObject settingPanelTabsParent;

    [Header("button")]
    [SerializeField] private Button closeBtn;
    [SerializeField] private Button importAvatarBtn;
    [SerializeField] private Button saveAvatarBtn;
    [SerializeField] private Button loadAvatarBoneBtn;
    [SerializeField] private Button applyAvatarBtn;
    [SerializeField] private Button autoMappingBtn;
    [SerializeField] private Button clearBtn;
    [SerializeField] private Button refreshBtn;
    [SerializeField] private Button tipBtn;

    /// <summary>
    /// Repeated once per depth level in front of bone names in the dropdown; every name comparison
    /// strips it again with TrimStart.
    /// </summary>
    [SerializeField] private char boneTabHierarchySymbol = '-';
    /// <summary>
    /// Subfolder name used under both Application.streamingAssetsPath (default avatars) and the
    /// persistent data path (custom avatars).
    /// </summary>
    [SerializeField] public string avatarPath = "avatar";

    /// <summary>
    /// Passed to FitToBoundsCamera as the framing distance for the render-texture camera.
    /// </summary>
    [SerializeField] private float renderTextureCameraDist = 2;
    /// <summary>
    /// Tip spheres use tipNormalColor normally and tipSelectColor while their row's dropdown or
    /// radius field is selected.
    /// </summary>
    [SerializeField] private Color tipNormalColor = new Color(1, 0, 0, 0.5f);
    [SerializeField] private Color tipSelectColor = new Color(0, 1, 0, 0.5f);

    /// <summary>
    /// Layer names resolved with LayerMask.NameToLayer; an unknown name gives -1, and the callers
    /// then fall back to a fixed layer number.
    /// </summary>
    [SerializeField] private string editAvatarLayerMask = "UI";
    [SerializeField] private string avatarLayerMask = "Player";
    [SerializeField] private string tipLayerMask = "Tip";

    /// <summary>
    /// syvevoPlayer supplies avatar import, loading, file picking, camera fitting and the
    /// bone-update broadcast; InitPlayer registers LoadingAvatarCB with it.
    /// </summary>
    [Header("Player setting events")]
    public MOXIPManager syvevoPlayer;

    /// <summary>
    /// deleteButton toggles delete mode, in which clicking a custom avatar icon deletes its folder
    /// instead of loading it.
    /// </summary>
    [Header("Delect avatar")]
    public Button deleteButton;
    public Color deleteAvatarPanelColor = Color.red;
    public Color deleteButtonActionColor = Color.red;
    public Image avatarPanel;
    /// <summary>
    /// Screen-pixel offset added to the mouse position when placing the hover name label.
    /// </summary>
    public Vector2 avatarNameOffset = Vector2.zero;
    /// <summary>
    /// Index into the manager's controller list of the player Apply writes to; -1 when the editor
    /// has no player target. Apply also uses it to place the avatar.
    /// </summary>
    int _targetResultIdx = -1;
    /// <summary>
    /// Root object of the avatar currently being edited, either a clone made in UpdateAvatarData or
    /// the object handed to LoadingAvatarCB.
    /// </summary>
    private GameObject _targetSyvevoGo;
    /// <summary>
    /// Set only by LoadingAvatarCB; in Apply it means the loaded object replaces the player's old
    /// avatar, rather than the player's avatar being kept and the clone dropped.
    /// </summary>
    private bool _isChangedTargetAvatar = false;
    /// <summary>
    /// Player controller that Apply writes into; it is bound once per opening, because
    /// UpdateAvatarData only sets it while it is null, and OnDisable clears it.
    /// </summary>
    private MOXIPController _targetResultController = null;
    /// <summary>
    /// Controller on the edit copy; every row handler reads and writes its mxDeviceBones and
    /// mxBonesData.
    /// </summary>
    private MOXIPController _targetSYVEVOController = null;
    /// <summary>
    /// Static copy of Application.persistentDataPath, filled in Awake, so dataPath reads as empty
    /// until an instance has woken.
    /// </summary>
    private static string _dataPath = "";
    public static string dataPath
    {
        get { return _dataPath; }
    }
    /// <summary>
    /// Size of avatarImage at Awake, the reference that RefreshAvatarImage scales from.
    /// </summary>
    Vector2 contentReferenceResolution;
    /// <summary>
    /// aspectRatio is that reference's height divided by width.
    /// </summary>
    private float aspectRatio;
    /// <summary>
    /// Set at the end of Awake; RefreshAvatarImage does nothing before it, and OnEnable captures
    /// the normal colours itself while it is still false.
    /// </summary>
    private bool isInit;

    private string _nowAvatarName = null;
    /// <summary>
    /// The setter also writes the label. The value doubles as the avatar's folder name, used to
    /// build the save path, to name the applied avatar and to spot a deleted avatar that is being
    /// edited.
    /// </summary>
    private string nowAvatarName
    {
        get
        {
            return _nowAvatarName;
        }
        set
        {
            _nowAvatarName = value;
            if (avatarNameLabel)
            {
                avatarNameLabel.text = value;
            }
        }
    }
    /// <summary>
    /// Picks the save and load root: streaming assets when true, persistent data when false.
    /// </summary>
    private bool _nowDefaultAvatar = false;
    /// <summary>
    /// UpdateButton shows the Apply button's parent only in PLAYER mode; OnDisable resets the mode
    /// to UNKNOWN.
    /// </summary>
    private eOpenType openEditorType = eOpenType.UNKNOWN;
    enum eOpenType
    {
        UNKNOWN, GLOBAL, PLAYER
    }
    /// <summary>
    /// Spacing along world x between player avatars placed by Apply.
    /// </summary>
    [SerializeField] private float playerAvatarsSpacing = 1.5f;
    /// <summary>
    /// Keyed by device ID; only rows whose prefab has a TMP_Dropdown get an entry, and every
    /// handler indexes this map by ID.
    /// </summary>
    private Dictionary<eDeviceID, BoneSettingBarData> _boneSettingBar = new Dictionary<eDeviceID, BoneSettingBarData>();
    /// <summary>
    /// Dropdown option text to bone transform. Keys carry the depth prefix, so with the '-' symbol
    /// a bone two levels below the avatar root, named Spine, is stored as "--Spine".
    /// </summary>
    private Dictionary<string, Transform> _boneNameTransform = new Dictionary<string, Transform>();
    private bool _isUpdateAvatarSetting = false;
    /// <summary>
    /// Dirty flag for unsaved mapping edits; every assignment also runs UpdateButton, so tab and
    /// button states refresh as a side effect.
    /// </summary>
    private bool isUpdateAvatarSetting
    {
        get
        {
            return _isUpdateAvatarSetting;
        }
        set
        {
            _isUpdateAvatarSetting = value;
            UpdateButton();
        }
    }
    /// <summary>
    /// Horizontal distance from the camera to the avatar right after framing; zoom scales this.
    /// </summary>
    private float _renderTextureDist = 0;
    private Button[] settingTabs;
    /// <summary>
    /// Remembers whether the editing UI was open when this panel opened, so OnDisable reopens it
    /// only in that case.
    /// </summary>
    private bool isNeedOpenPlayerMenu = false;
    /// <summary>
    /// Rows for LEFT_HAND and later IDs; they are shown only when the controller uses gloves.
    /// </summary>
    List<GameObject> fingerBoneItems = new List<GameObject>();
    /// <summary>
    /// Point the zoom moves toward: the avatar's position raised to the camera's height at framing
    /// time.
    /// </summary>
    private Vector3 cameraLookCenterPos = new Vector3();
    private float cameraLookCenterHeight = 0;
    private List<AvatarIconData> avatarIcons = new List<AvatarIconData>();
    /// <summary>
    /// Glove state taken from the last controller passed to UpdateAvatarData and copied onto loaded
    /// avatars.
    /// </summary>
    private bool isEnableFinger = false;
    private bool isDeleteMode = false;
    private Color normalAvatarPanelColor;
    private ColorBlock deleteButtonNormalColor;
    private TMP_Text deleteBtnText;

    /// <summary>
    /// Substring filter for bone names; an empty string lists every bone.
    /// </summary>
    private string _boneNameFilter = "";
    private TMP_Text avatarNameText;
    /// <summary>
    /// Handle of the running KeepAvatarNameInCursor, kept so only one runs at a time and it can be
    /// stopped.
    /// </summary>
    private Coroutine keepCursorCoroutine;
    private HorizontalLayoutGroup avatarNameSize;
    /// <summary>
    /// Builds rows, icons, listeners and the tab list once. InitSettingPanel fills settingTabs,
    /// which UpdateButton and onClickTabs index, and Unity runs OnEnable only after Awake returns,
    /// so the first onClickTabs(0) finds the array ready.
    /// </summary>
    private void Awake()
    {
        // Must be set before UpdateAvatarIcon below, which builds the custom-avatar folder path
        // from _dataPath.
        _dataPath = Application.persistentDataPath;

        if (SYVEVOManager.Instance())
        {
            SYVEVOController syvevoCtrl = Unity.VisualScripting.ComponentHolderProtocol.GetComponent<SYVEVOController>(SYVEVOManager.Instance().syvevoControllerSource);
        }

        //update render texture transform
        if (renderTextureCamera)
        {
            // With no parent, the camera's world position no longer follows moves of this panel.
            renderTextureCamera.transform.SetParent(null);
        }

        InitBindBoneBar();
        UpdateAvatarIcon();
        InitButtons();
        InitAvatarImageRenderTexture();
        InitSettingPanel();
        InitPlayer();

        // The colours captured here are what OnEnable and leaving delete mode restore.
        if (avatarPanel)
        {
            normalAvatarPanelColor = avatarPanel.color;
        }
        if (deleteButton)
        {
            deleteButtonNormalColor = deleteButton.colors;
        }
        isInit = true;

        if (avatarNameGo)
        {
            avatarNameText = avatarNameGo.GetComponentInChildren<TMP_Text>();
            avatarNameSize = avatarNameGo.GetComponent<HorizontalLayoutGroup>();
        }
    }

    /// <summary>
    /// Each opening starts on the first tab with tips hidden, leaves delete mode, and hides the
    /// main editing UI until OnDisable.
    /// </summary>
    private void OnEnable()
    {
        // This needs at least one tab button, because onClickTabs indexes settingTabs[0].
        onClickTabs(0);
        if (tipParent)
        {
            tipParent.gameObject.SetActive(false);
        }
        if (uiManager)
        {
            // The state is read before EnableEditingUI(false) on the next line changes it.
            isNeedOpenPlayerMenu = uiManager.isEditing;
            uiManager.EnableEditingUI(false);
            uiManager.EnableEditingBtn(false);
        }
        isDeleteMode = false;
        if (deleteBtnText)
        {
            deleteBtnText.text = "Delete";
        }
        if (avatarPanel)
        {
            if (!isInit)
            {
                normalAvatarPanelColor = avatarPanel.color;
            }
            avatarPanel.color = normalAvatarPanelColor;
        }
        if (deleteButton)
        {
            if (!isInit)
            {
                deleteButtonNormalColor = deleteButton.colors;
            }
            deleteButton.colors = deleteButtonNormalColor;
        }
        if (avatarNameGo)
        {
            avatarNameGo.SetActive(false);
        }
    }    

    /// <summary>
    /// Undoes the opening: destroys any edit copy still held, re-shows the player's avatar, forgets
    /// the player target and restores the main UI.
    /// </summary>
    private void OnDisable()
    {
        ClearEditAvatar();
        if(_targetResultController != null && _targetResultController.mxTargetAvatar != null)
        {
            // UpdateAvatarData hid this avatar when it cloned it, so closing without applying must
            // show it again; after an apply, mxTargetAvatar is already the new avatar object.
            _targetResultController.mxTargetAvatar.gameObject.SetActive(true);
        }
        _targetResultIdx = -1;
        _targetResultController = null;
        openEditorType = eOpenType.UNKNOWN;
        // openEditorType is already UNKNOWN here, so the UpdateButton call from this setter hides
        // the Apply button.
        isUpdateAvatarSetting = false;
        if (uiManager)
        {
            if (isNeedOpenPlayerMenu)
            {
                uiManager.EnableEditingUI(true);
            }
            uiManager.EnableEditingBtn(true);
        }
        if(keepCursorCoroutine != null)
        {
            StopCoroutine(keepCursorCoroutine);
            keepCursorCoroutine = null;
        }
    }

    /// <summary>
    /// Unity calls this when the panel's rect changes size, so the avatar view is re-fitted on
    /// every resize.
    /// </summary>
    private void OnRectTransformDimensionsChange()
    {
        RefreshAvatarImage();
    }

    /// <summary>
    /// Makes one row and one tip sphere per device ID, in MOXICFunction.MxDeviceSequences order,
    /// and hooks each row's controls to handlers keyed by that ID.
    /// </summary>
    private void InitBindBoneBar()
    {
        fingerBoneItems.Clear();
        if (boneBindPanelParent && boneBindPrefab)
        {
            List<eDeviceID> deviceIDSequences = MOXICFunction.MxDeviceSequences;
            RectTransform barPrefabRT = boneBindPrefab.GetComponent<RectTransform>();
            foreach (eDeviceID entry in deviceIDSequences)
            {
                GameObject boneBarGo = Instantiate(boneBindPrefab, boneBindPanelParent);
                boneBarGo.name = string.Format("{0}_bonebar", entry);
                // isEnableFinger is still false during Awake, so every ID ordered at or after
                // LEFT_HAND is collected; this relies on the enum order.
                if (!isEnableFinger && entry >= eDeviceID.LEFT_HAND)
                {
                    fingerBoneItems.Add(boneBarGo);
                }

                RectTransform phyRT = boneBarGo.GetComponent<RectTransform>();
                phyRT.anchoredPosition = barPrefabRT.anchoredPosition;
                TMP_Text nameLabel = boneBarGo.GetComponentInChildren<TMP_Text>();
                TMP_Dropdown typeDp = boneBarGo.GetComponentInChildren<TMP_Dropdown>();
                TMP_InputField fRadiusInput = boneBarGo.GetComponentInChildren<TMP_InputField>();
                Button upTraceButton = null;

                // The first button named "UpTraceBtn" among the row's children becomes the
                // up-trace button; break stops the scan there.
                Button[] buttons = boneBarGo.GetComponentsInChildren<Button>();
                bool isSelectAble = false;
                foreach (Button entryButton in buttons)
                {
                    if (entryButton.gameObject.name.Equals("UpTraceBtn"))
                    {
                        upTraceButton = entryButton;
                        break;
                    }
                }
                // Only these ten IDs keep a working up-trace button; every other row hides the
                // button and its parent's Image.
                if (entry == eDeviceID.LEFT_LOWER_ARM3 ||
                    entry == eDeviceID.LEFT_FINGER ||
                    entry == eDeviceID.LEFT_THUMB ||
                    entry == eDeviceID.LEFT_THUMB1 ||
                    entry == eDeviceID.LEFT_THUMB2 ||
                    entry == eDeviceID.RIGHT_LOWER_ARM3 ||
                    entry == eDeviceID.RIGHT_FINGER ||
                    entry == eDeviceID.RIGHT_THUMB ||
                    entry == eDeviceID.RIGHT_THUMB1 ||
                    entry == eDeviceID.RIGHT_THUMB2
                    )
                {
                    isSelectAble = true;
                }
                else
                {
                    isSelectAble = false;
                    if (upTraceButton != null)
                    {
                        upTraceButton.gameObject.SetActive(false);
                        Image upImage = upTraceButton.transform.parent.GetComponent<Image>();
                        if (upImage != null)
                        {
                            upImage.enabled = false;
                        }
                    }
                }

                GameObject tipBoneFRGo = Instantiate(tipSpherePrefab, tipParent);
                tipBoneFRGo.name = string.Format("{0}_tipFR", entry);
                // LayerMask.NameToLayer gives -1 for an unknown name, and then layer 5 is used.
                int layerMask = LayerMask.NameToLayer(tipLayerMask);
                if (layerMask < 0)
                {
                    layerMask = 5;
                }
                tipBoneFRGo.layer = layerMask;
                MeshRenderer tipBoneFr_meshRenderer = tipBoneFRGo.GetComponent<MeshRenderer>();
                // Renderer.material gives this renderer its own material instance, so each tip can
                // be recoloured without affecting the others.
                tipBoneFr_meshRenderer.material.SetColor("_Color", tipNormalColor);

                //init setting
                if (nameLabel)
                {
                    nameLabel.text = entry.ToString();
                }

                BoneSettingBarData data = new BoneSettingBarData
                {
                    dropdown = typeDp,
                    inputField = fRadiusInput,
                    tipBoneFR = tipBoneFRGo,
                    tipBoneFR_mr = tipBoneFr_meshRenderer,
                    upTraceButton = upTraceButton
                };

                //register event
                if (upTraceButton && isSelectAble)
                {
                    // entry is the foreach variable, and C# gives each iteration its own copy, so
                    // each closure reports its own row's ID.
                    upTraceButton.onClick.AddListener(() =>
                    {
                        onUpTraceButtonClick(entry);
                    });
                }
                if (typeDp)
                {
                    typeDp.onValueChanged.AddListener((dpIdx) =>
                    {
                        OnBoneDropdownValueChange(entry, dpIdx);
                    });

                    // Clicking the dropdown highlights this row's tip the same way selecting the
                    // radius field does, and deselecting it restores the normal colour.
                    SYVEVOEventTriggerListener.Get(typeDp.gameObject).onClick += delegate (GameObject inputIdx)
                    {
                        onBoneFRadiusInputSelect(entry);
                    };
                    SYVEVOEventTriggerListener.Get(typeDp.gameObject).onDeselect += delegate (GameObject inputIdx)
                    {
                        onBoneFRadiusInputDeselect(entry);
                    };
                    // Rows are registered only when they have a dropdown; handlers that index
                    // _boneSettingBar[type] assume the ID is present.
                    _boneSettingBar.Add(entry, data);
                }
                if (fRadiusInput)
                {
                    // Every edit of the field is parsed at once; unparseable text is ignored by
                    // the handler.
                    fRadiusInput.onValueChanged.AddListener((inputIdx) =>
                    {
                        onBoneFRadiusInputValueChange(entry, inputIdx);
                    });

                    fRadiusInput.onSelect.AddListener((inputIdx) =>
                    {
                        onBoneFRadiusInputSelect(entry);
                    });
                    fRadiusInput.onDeselect.AddListener((inputIdx) =>
                    {
                        onBoneFRadiusInputDeselect(entry);
                    });
                }
            }
        }
    }

    private void InitButtons()
    {
        if (closeBtn)
        {
            closeBtn.onClick.AddListener(onClickCloseBtn);
        }
        if (importAvatarBtn)
        {
            importAvatarBtn.onClick.AddListener(onClickImportAvatar);
        }
        if (saveAvatarBtn)
        {
            saveAvatarBtn.onClick.AddListener(onClickSaveAvatar);
        }
        if (loadAvatarBoneBtn)
        {
            loadAvatarBoneBtn.onClick.AddListener(OnClickLoadAvatarBone);
        }
        if (applyAvatarBtn)
        {
            applyAvatarBtn.onClick.AddListener(onClickApplyAvatar);
        }
        if (autoMappingBtn)
        {
            autoMappingBtn.onClick.AddListener(onClickAutoMapping);
        }
        if (clearBtn)
        {
            clearBtn.onClick.AddListener(onClickClear);
        }
        if (refreshBtn)
        {
            refreshBtn.onClick.AddListener(onClickRefresh);
        }
        if (tipBtn)
        {
            tipBtn.onClick.AddListener((onClickChangeTip));
        }
        if (avatarHScrollbar)
        {
            avatarHScrollbar.onValueChanged.AddListener(onAvatarZoomValueChange);
        }
        if (avatarVScrollbar)
        {
            avatarVScrollbar.onValueChanged.AddListener(onAvatarMoveValueChange);
        }
        if (deleteButton)
        {
            deleteButton.onClick.AddListener(OnClickDeleteButton);
            // Cached so OnEnable and OnClickDeleteButton can switch between "Delete" and "Cancel".
            deleteBtnText = deleteButton.GetComponentInChildren<TMP_Text>();
        }
    }

    /// <summary>
    /// Captures the avatar image's layout size once. For example, a 400 by 300 image gives
    /// aspectRatio 0.75.
    /// </summary>
    private void InitAvatarImageRenderTexture()
    {
        contentReferenceResolution = avatarImage.rect.size;
        aspectRatio = avatarImage.rect.height / avatarImage.rect.width;
    }

    /// <summary>
    /// The loop index is copied into targetIdx because a C# for variable is shared by all closures;
    /// without the copy, every tab would call onClickTabs(settingTabs.Length).
    /// </summary>
    private void InitSettingPanel()
    {
        settingTabs = settingPanelTabsParent.GetComponentsInChildren<Button>();
        for (int settingTabIdx = 0; settingTabIdx < settingTabs.Length; settingTabIdx++)
        {
            int targetIdx = settingTabIdx;
            settingTabs[settingTabIdx].onClick.AddListener(() =>
            {
                onClickTabs(targetIdx);
            });
        }
    }

    /// <summary>
    /// Registers LoadingAvatarCB as the loader callback for avatars that syvevoPlayer loads.
    /// </summary>
    private void InitPlayer()
    {
        if (syvevoPlayer != null)
        {
            syvevoPlayer.SetLoaderCallback(LoadingAvatarCB, null, this);
        }
    }

    /// <summary>
    /// Rebuilds the icon list from scratch. Old icons and their thumbnails are destroyed, then each
    /// subfolder of the streaming-assets avatar folder and then of the persistent one gets an icon.
    /// The first set loads with bDefault true, the second with false.
    /// </summary>
    public void UpdateAvatarIcon()
    {
        foreach (AvatarIconData iconData in avatarIcons)
        {
            // The thumbnail texture was loaded for this icon alone.
            if (iconData.icon && iconData.icon.texture)
            {
                Destroy(iconData.icon.texture);
            }
            Destroy(iconData.go);
        }
        avatarIcons.Clear();

        //def folder
        string targetPath = Application.streamingAssetsPath + "/" + avatarPath;
        // Paths are built with the platform separator, matching the save and load code.
        targetPath = targetPath.Replace('/', Path.DirectorySeparatorChar);
        // A missing avatar folder is created, so the listing that follows always runs on an
        // existing, possibly empty, directory.
        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }
        DirectoryInfo dirInfo = new DirectoryInfo(targetPath);
        DirectoryInfo[] fileInfos = dirInfo.GetDirectories();

        //Def Avatar
        for (int i = 0; i < fileInfos.Length; i++)
        {
            DirectoryInfo file = fileInfos[i];
            AvatarIconData tempData = new AvatarIconData();
            tempData.directoryData = file;
            tempData.go = Instantiate(avatarIconPrefab, avatarIconParent).gameObject;
            tempData.go.name = file.Name + "_icon";
            tempData.nameLabel = tempData.go.GetComponentInChildren<TMP_Text>();
            tempData.icon = tempData.go.GetComponentInChildren<RawImage>();
            tempData.button = tempData.go.GetComponentInChildren<Button>();

            if (tempData.nameLabel)
            {
                tempData.nameLabel.text = file.Name;
            }
            if (tempData.icon)
            {
                // LoadImage returns null when thumbnail.png is absent, which leaves the RawImage
                // without a texture.
                tempData.icon.texture = LoadImage(Path.Combine(targetPath, file.Name, "thumbnail.png"));
            }
            if (tempData.button)
            {
                tempData.button.onClick.AddListener(() =>
                {
                    // file is declared inside the loop, so each click handler loads its own
                    // folder.
                    onClickLoadAvatar(file.FullName, true);
                });
                // Each icon button must have a child named DeleteIcon. Hover shows it, but
                // ShowDeleteIcon keeps it hidden outside delete mode.
                GameObject deleteIcon = tempData.button.transform.Find("DeleteIcon").gameObject;
                SYVEVOEventTriggerListener.Get(tempData.button.gameObject).onEnter += delegate (GameObject inputIdx)
                {
                    ShowDeleteIcon(deleteIcon, true);
                };
                SYVEVOEventTriggerListener.Get(tempData.button.gameObject).onEnter += delegate (GameObject inputIdx)
                {
                    ShowAvatarName(true, file.Name);
                };
                SYVEVOEventTriggerListener.Get(tempData.button.gameObject).onExit += delegate (GameObject inputIdx)
                {
                    ShowDeleteIcon(deleteIcon, false);
                };
                SYVEVOEventTriggerListener.Get(tempData.button.gameObject).onExit += delegate (GameObject inputIdx)
                {
                    ShowAvatarName(false, file.Name);
                };
            }
            avatarIcons.Add(tempData);
        }

        //Custom Avatar
        targetPath = _dataPath + "/" + avatarPath;
        targetPath = targetPath.Replace('/', Path.DirectorySeparatorChar);
        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }
        dirInfo = new DirectoryInfo(targetPath);
        fileInfos = dirInfo.GetDirectories();

        for (int i = 0; i < fileInfos.Length; i++)
        {
            DirectoryInfo file = fileInfos[i];
            AvatarIconData tempData = new AvatarIconData();
            tempData.directoryData = file;
            tempData.go = Instantiate(avatarIconPrefab, avatarIconParent).gameObject;
            tempData.go.name = file.Name + "_icon";
            tempData.nameLabel = tempData.go.GetComponentInChildren<TMP_Text>();
            tempData.icon = tempData.go.GetComponentInChildren<RawImage>();
            tempData.button = tempData.go.GetComponentInChildren<Button>();

            if (tempData.nameLabel)
            {
                tempData.nameLabel.text = file.Name;
            }
            if (tempData.icon)
            {
                tempData.icon.texture = LoadImage(Path.Combine(targetPath, file.Name, "thumbnail.png"));
            }
            if (tempData.button)
            {
                tempData.button.onClick.AddListener(() =>
                {
                    onClickLoadAvatar(file.FullName, false);
                });
                GameObject deleteIcon = tempData.button.transform.Find("DeleteIcon").gameObject;
                SYVEVOEventTriggerListener.Get(tempData.button.gameObject).onEnter += delegate (GameObject inputIdx)
                {
                    ShowDeleteIcon(deleteIcon, true);
                };
                SYVEVOEventTriggerListener.Get(tempData.button.gameObject).onEnter += delegate (GameObject inputIdx)
                {
                    ShowAvatarName(true, file.Name);
                };
                SYVEVOEventTriggerListener.Get(tempData.button.gameObject).onExit += delegate (GameObject inputIdx)
                {
                    ShowDeleteIcon(deleteIcon, false);
                };
                SYVEVOEventTriggerListener.Get(tempData.button.gameObject).onExit += delegate (GameObject inputIdx)
                {
                    ShowAvatarName(false, file.Name);
                };
            }
            avatarIcons.Add(tempData);
        }
    }
    /// <summary>
    /// Main refresh of the editor. It records the default flag, the filter and the name, binds the
    /// player target on the first call, and either rescans the existing edit copy or clones
    /// controller's avatar. Then it rebuilds every row's dropdown as "Null" plus the bone names and
    /// re-selects each slot's current bone and radius.
    /// </summary>
    public void UpdateAvatarData(int targetIdx, MOXIPController controller, string avatarName, bool bDefault, bool isEditAvatar = false, string boneNameFilter = "")
    {
        _nowDefaultAvatar = bDefault;
        _boneNameFilter = boneNameFilter;
        nowAvatarName = avatarName;

        // Only the first call after opening binds a player. Later refreshes pass -1, and once
        // bound the target stays until OnDisable.
        if(_targetResultController == null && targetIdx >= 0)
        {
            // targetIdx indexes the manager's controller list, and the entry is cast to
            // MOXIPController.
            SYVEVOController targetController = uiManager.GetSYVEVOManager().GetMxControllers()[targetIdx];
            _targetResultIdx = targetIdx;
            _targetResultController = targetController as MOXIPController;
            openEditorType = eOpenType.PLAYER;
        }
        if(controller != null)
        {
            // The finger rows follow the glove setting of the controller passed in; with a null
            // controller the previous visibility stays.
            isEnableFinger = controller.mxBeUseGloves;
            foreach (GameObject fingerBoneItem in fingerBoneItems)
            {
                fingerBoneItem.SetActive(isEnableFinger);
            }
        }

        //Reset Target data
        if (isEditAvatar)
        {
            // The edit path reads _targetSYVEVOController directly, so callers must only pass
            // isEditAvatar = true after an avatar is loaded.
            _boneNameTransform = new Dictionary<string, Transform>();
            // Only the name table is rebuilt, so a new filter takes effect while the edit copy's
            // current mapping is left as it is.
            GetAllChildNames(_boneNameTransform, _targetSYVEVOController.transform, 0, _boneNameFilter);
        }
        else
        {
            //clone data
            if (controller != null && controller.mxTargetAvatar != null)
            {
                //create go
                _targetSyvevoGo = Instantiate(controller.mxTargetAvatar.gameObject);
                // The original avatar is hidden while the clone is edited; OnDisable shows it
                // again if the editor closes without applying.
                controller.mxTargetAvatar.gameObject.SetActive(false);
                _targetSYVEVOController = _targetSyvevoGo.AddComponent<MOXIPController>();
                _targetSYVEVOController.mxTargetAvatar = _targetSyvevoGo.GetComponent<Animator>();

                Vrm10Instance targetVrmInstance = _targetSyvevoGo.GetComponent<Vrm10Instance>();
                if (targetVrmInstance != null)
                {
                    targetVrmInstance.enabled = false;
                }

                //copy controller data
                _targetSYVEVOController.isVRMAvatar = controller.isVRMAvatar;
                _targetSYVEVOController.LeftFingerDiection = controller.LeftFingerDiection;
                _targetSYVEVOController.LeftThumbDiection = controller.LeftThumbDiection;
                _targetSYVEVOController.RightFingerDiection = controller.RightFingerDiection;
                _targetSYVEVOController.RightThumbDiection = controller.RightThumbDiection;
                _targetSYVEVOController.mxBeUseGloves = controller.mxBeUseGloves;

                //copy bones
                _targetSYVEVOController.InitializeDeviceBones();
                // All descendants in depth-first order. Bones are matched by name, so when two
                // transforms share a name the first one in this list wins.
                List<Transform> boneTrS = GetAllChildTransform(_targetSYVEVOController.transform);

                for(int deviceIdx = 0; deviceIdx < _targetSYVEVOController.mxDeviceBones.Count; deviceIdx++)
                {
                    // Slots are paired by index with the source controller's list, and each is
                    // resolved by name in the clone. A slot that is empty in the source gets null,
                    // because the predicate is false for every transform.
                    _targetSYVEVOController.mxDeviceBones[deviceIdx].bone = boneTrS.Find(a => controller.mxDeviceBones[deviceIdx].bone != null ? a.name == controller.mxDeviceBones[deviceIdx].bone.name : false);
                }
                if (controller.rootBone != null)
                {
                    // The root bone is carried over by name, like the slots.
                    _targetSYVEVOController.rootBone = boneTrS.Find(a => a.name == controller.rootBone.name);
                }
                // After Init, the loop below repoints each mxBonesData entry to the clone's
                // transform with the same name as the source's entry at the same index.
                _targetSYVEVOController.Init();
                for (int bad = 0; bad < _targetSYVEVOController.mxBonesData.Count; bad++)
                {
                    _targetSYVEVOController.mxBonesData[bad].trBone = boneTrS.Find(a => a.name == controller.mxBonesData[bad].trBone.name);
                }
                _targetSYVEVOController.name = "SyvevoEditAvatar";
                // The clone sits at the world origin, where UpdateRenderTexture frames it.
                _targetSYVEVOController.transform.position = new Vector3(0, 0, 0);
                int layerMask = LayerMask.NameToLayer(editAvatarLayerMask);
                if (layerMask < 0)
                {
                    layerMask = 5;
                }
                // Moving the whole clone to the edit layer is what lets the render-texture camera
                // draw it; an unknown layer name falls back to 5.
                SetGameLayerRecursive(_targetSYVEVOController.gameObject, layerMask);
                _boneNameTransform = new Dictionary<string, Transform>();
                GetAllChildNames(_boneNameTransform, _targetSYVEVOController.transform, 0, _boneNameFilter);
            }
            else
            {
                // With no avatar to clone, the table is emptied, so every dropdown shows only
                // "Null".
                _boneNameTransform.Clear();
            }
        }
        if (tipParent)
        {
            tipParent.gameObject.SetActive(false);
        }
        // Option i + 1 in every dropdown is boneNameSequence[i]; option 0 is the "Null" entry
        // added just below.
        string[] boneNameSequence = _boneNameTransform.Keys.ToArray();
        List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
        TMP_Dropdown.OptionData tempOptionNull = new TMP_Dropdown.OptionData();
        tempOptionNull.text = "Null";
        options.Add(tempOptionNull);
        // Frames the edit copy; it returns at once when there is no camera or no copy.
        UpdateRenderTexture();
        for (int boneIdx = 0; boneIdx < boneNameSequence.Length; boneIdx++)
        {
            TMP_Dropdown.OptionData temp = new TMP_Dropdown.OptionData();
            temp.text = boneNameSequence[boneIdx];
            options.Add(temp);
        }

        foreach (KeyValuePair<eDeviceID, BoneSettingBarData> entry in _boneSettingBar)
        {
            eDeviceID deviceId = entry.Key;

            TMP_Dropdown bindDropDown = entry.Value.dropdown;
            bindDropDown.ClearOptions();
            bindDropDown.AddOptions(options);
            // With no edit copy, every row is reset to "Null" and its tip is hidden.
            if (_targetSYVEVOController == null)
            {
                bindDropDown.value = 0;
                UpdateTip(entry.Value, null, 0);
                continue;
            }

            cDeviceBone targetDeviceBone = _targetSYVEVOController.mxDeviceBones.Find(a => a.dId == deviceId);
            if (targetDeviceBone == null)
            {
                UpdateTip(entry.Value, null, 0);
                continue;
            }
            if (targetDeviceBone.bone == null)
            {
                UpdateTip(entry.Value, null, 0);
                continue;
            }

            // The match ignores the depth prefix. For example, option "--Hips" matches a bone
            // named Hips, and the +1 below skips past "Null".
            int initBoneIdx = Array.FindIndex(boneNameSequence, tr => targetDeviceBone.bone.name == tr.TrimStart(boneTabHierarchySymbol));
            // The listener is removed while value is set, so the assignment does not run
            // OnBoneDropdownValueChange and mark the avatar dirty; it is added again afterwards.
            bindDropDown.onValueChanged.RemoveAllListeners();
            if (initBoneIdx >= 0)
            {
                bindDropDown.value = initBoneIdx + 1;
                // The caption shows the bone name without its depth prefix.
                bindDropDown.captionText.text = bindDropDown.options[bindDropDown.value].text.TrimStart(boneTabHierarchySymbol);
            }
            else
            {
                bindDropDown.value = 0;
            }
            bindDropDown.onValueChanged.AddListener((dpIdx) =>
            {
                OnBoneDropdownValueChange(deviceId, dpIdx);
            });

            TMP_InputField inputField = entry.Value.inputField;

            // The radius is stored on the mxBonesData entry whose trBone is the mapped bone; a
            // slot with no such entry keeps its tip hidden.
            cAvatarBone bone = _targetSYVEVOController.mxBonesData.Find(a => a.trBone == targetDeviceBone.bone);
            if (bone == null)
            {
                UpdateTip(entry.Value, null, 0);
                continue;
            }
            if (inputField)
            {
                inputField.text = bone.fRadius.ToString();
            }
            UpdateTip(entry.Value, targetDeviceBone.bone, bone.fRadius);
            // Puts the tip back to the normal colour after the refresh.
            onBoneFRadiusInputDeselect(deviceId);
        }
        // A refresh counts as clean; callers that change the mapping, such as auto-mapping and
        // clear, set the flag back to true afterwards.
        isUpdateAvatarSetting = false;
    }

    /// <summary>
    /// Walks the hierarchy below root depth-first, adding each child under a key of the symbol
    /// repeated by depth plus its name. Children of root get no prefix. A child that fails the
    /// filter is left out, but its subtree is still searched at one level deeper. Dictionary.Add
    /// throws when two bones give the same key, that is the same name at the same depth.
    /// </summary>
    private void GetAllChildNames(Dictionary<string, Transform> boneTrs, Transform root, int hierarchy, string sFilter = "")
    {
        for (int i = 0; i < root.childCount; i++)
        {
            string hierarchySymbol = new string(boneTabHierarchySymbol, hierarchy);
            Transform child = root.GetChild(i);
            string childName = child.name;
            if (sFilter != "" && !childName.Contains(sFilter))
            {
                GetAllChildNames(boneTrs, child, hierarchy + 1, sFilter);
                continue;
            }
            string targetChildName = hierarchySymbol + childName;
            boneTrs.Add(targetChildName, child);
            GetAllChildNames(boneTrs, child, hierarchy + 1, sFilter);
        }
    }

    /// <summary>
    /// Does nothing when no edit copy exists. Destroy takes effect at the end of the frame, but the
    /// references are dropped at once, and clearing the name also clears the label.
    /// </summary>
    public void ClearEditAvatar()
    {
        if (_targetSyvevoGo == null)
        {
            return;
        }

        //clear control
        Destroy(_targetSyvevoGo);
        _targetSYVEVOController = null;
        _targetSyvevoGo = null;
        nowAvatarName = null;
    }

    /// <summary>
    /// Places a row's tip sphere on its bone and sizes it at five times the radius; for example, a
    /// radius of 0.04 gives a scale of 0.2. A negative radius, which OnBoneDropdownValueChange
    /// passes as -1, keeps the current scale, and a null target hides the tip.
    /// </summary>
    private void UpdateTip(BoneSettingBarData data, Transform target, float fRadius)
    {
        GameObject tipBoneFRGo = data.tipBoneFR;
        if (target)
        {
            tipBoneFRGo.SetActive(true);
            tipBoneFRGo.transform.position = target.position;
            if (fRadius >= 0)
            {
                tipBoneFRGo.transform.localScale = new Vector3(fRadius * 5, fRadius * 5, fRadius * 5);
            }
        }
        else
        {
            tipBoneFRGo.SetActive(false);
        }
    }

    /// <summary>
    /// Recomputes button states. Apply's container shows only in PLAYER mode, and the edit buttons
    /// need an edit copy. The tab whose panel is active is made non-interactable to mark it, tabs
    /// without a panel are disabled, and the second tab is locked while no avatar is loaded.
    /// </summary>
    private void UpdateButton()
    {
        if (applyAvatarBtn)
        {
            applyAvatarBtn.transform.parent.gameObject.SetActive(openEditorType == eOpenType.PLAYER);
        }
        if (saveAvatarBtn)
        {
            saveAvatarBtn.SetInteractable(_targetSyvevoGo != null);
        }
        if (loadAvatarBoneBtn)
        {
            loadAvatarBoneBtn.SetInteractable(_targetSyvevoGo != null);
        }
        if (autoMappingBtn)
        {
            autoMappingBtn.SetInteractable(_targetSyvevoGo != null);
        }
        if (clearBtn)
        {
            clearBtn.SetInteractable(_targetSyvevoGo != null);
        }
        if (tipBtn)
        {
            tipBtn.SetInteractable(_targetSyvevoGo != null);
        }

        for (int settingTabIdx = 0; settingTabIdx < settingTabs.Length; settingTabIdx++)
        {
            Button settingTab = settingTabs[settingTabIdx];
            if (settingTabIdx >= settingPanels.Count)
            {
                settingTab.SetInteractable(false);
                continue;
            }
            settingTab.SetInteractable(!settingPanels[settingTabIdx].activeSelf);
        }

        if (_targetSyvevoGo == null && settingPanels.Count >= 2)
        {
            settingTabs[1].SetInteractable(false);
        }
    }

    /// <summary>
    /// Fits the camera to the edit copy, lines it up with the avatar on x, then records the
    /// horizontal camera distance and the look centre that zoom and height work from.
    /// </summary>
    public void UpdateRenderTexture()
    {
        if (renderTextureCamera == null || _targetSyvevoGo == null)
        {
            return;
        }

        // The ?. skips framing when no player is set, leaving the camera where it was.
        syvevoPlayer?.FitToBoundsCamera(renderTextureCamera, _targetSyvevoGo, renderTextureCameraDist);

        Vector3 cameraPos = renderTextureCamera.transform.position;
        cameraPos.x = _targetSyvevoGo.transform.position.x;
        renderTextureCamera.transform.position = cameraPos;

        cameraPos.y = 0;
        Vector3 targetPos = _targetSyvevoGo.transform.position;
        targetPos.y = 0;
        _renderTextureDist = Vector3.Distance(cameraPos, targetPos);

        Vector3 lookCenterPos = _targetSyvevoGo.transform.position;
        lookCenterPos.y = renderTextureCamera.transform.position.y;
        cameraLookCenterPos = lookCenterPos;
        // Setting both scrollbars to 0.5 below is neutral if it fires their handlers: zoom then
        // uses a factor of 1, and height uses an offset of 0.
        cameraLookCenterHeight = renderTextureCamera.transform.position.y;

        //update slider
        if (avatarHScrollbar)
        {
            avatarHScrollbar.value = 0.5f;
        }
        if (avatarVScrollbar)
        {
            avatarVScrollbar.value = 0.5f;
        }
    }

    /// <summary>
    /// Replays each row's current radius text through onBoneFRadiusInputValueChange, so radii and
    /// tips follow the bones after a remap.
    /// </summary>
    private void UpdateAllfRadius()
    {
        foreach (KeyValuePair<eDeviceID, BoneSettingBarData> entry in _boneSettingBar)
        {
            eDeviceID deviceId = entry.Key;

            if (entry.Value.inputField == null)
            {
                continue;
            }
            string fRadiusStr = entry.Value.inputField.text;
            onBoneFRadiusInputValueChange(deviceId, fRadiusStr);

        }
    }

    /// <summary>
    /// Scales avatarImage uniformly to fit its parent. With a 400 by 300 reference, a wider ratio
    /// is 0.75. An 800 by 800 parent (ratio 1) gives 800 * 0.75 / 300 = 2, and an 800 by 300 parent
    /// (ratio 0.375) gives 300 / 0.75 / 400 = 1. When the ratios are equal the factor stays 1.
    /// </summary>
    private void RefreshAvatarImage()
    {
        if (!isInit)
        {
            return;
        }

        float ratio = avatarImageParent.rect.height / avatarImageParent.rect.width;
        float canvasScaleFactor = 1f;
        if (ratio > aspectRatio)
        {
            canvasScaleFactor = avatarImageParent.rect.width * aspectRatio / contentReferenceResolution.y;
        }
        else if (ratio < aspectRatio)
        {
            canvasScaleFactor = avatarImageParent.rect.height / aspectRatio / contentReferenceResolution.x;
        }
        avatarImage.localScale = new Vector3(canvasScaleFactor, canvasScaleFactor, canvasScaleFactor);
    }

    /// <summary>
    /// For a finger or thumb row with ID n, fills slot n - 1 with the mapped bone's parent and slot
    /// n - 2 with its grandparent, using enum arithmetic. It stops early when the slot is unmapped,
    /// with a message box, or when either ancestor is missing.
    /// </summary>
    private void onUpTraceButtonClick(eDeviceID type)
    {
        if (_targetSYVEVOController == null)
        {
            return;
        }

        List<cDeviceBone> boneList = _targetSYVEVOController.mxDeviceBones;
        if (boneList == null || boneList.Count < 1)
        {
            return;
        }

        cDeviceBone targetDeviceBone = boneList.Find(a => a.dId == type);
        if (targetDeviceBone == null)
        {
            return;
        }

        Transform typeBone = targetDeviceBone.bone;
        if (typeBone == null)
        {
            SYVEVOMessageBoxManager.instanse.ShowInstantiate(-1, "Tip", "Bone", "Please select a bone for [" + type.ToString() + "]", "OK"
            , "");
            return;
        }

        Transform parent1 = null;
        Transform parent2 = null;
        // Only IDs strictly between LEFT_HAND and END take part; for any other ID the click has no
        // effect.
        if (type > eDeviceID.LEFT_HAND && type < eDeviceID.END)
        {
            //get the parent tracker
            eDeviceID SyvevoTargetID0 = type - 2;
            eDeviceID SyvevoTargetID1 = type - 1;
            parent1 = typeBone.parent;
            if (parent1 == null)
            {
                return;
            }
            parent2 = parent1.parent;
            if (parent2 == null)
            {
                return;
            }

            cDeviceBone cDeviceBone0 = null;
            cDeviceBone cDeviceBone1 = null;
            // One pass finds the two target slots. If any other slot already holds the parent,
            // neither slot is filled. If another slot holds the grandparent, only slot n - 1 is
            // filled.
            foreach (cDeviceBone entryBone in boneList)
            {
                if (entryBone.dId == SyvevoTargetID0)
                {
                    cDeviceBone0 = entryBone;
                }
                else if (entryBone.dId == SyvevoTargetID1)
                {
                    cDeviceBone1 = entryBone;
                }
                else
                {
                    if (entryBone.bone == parent1)
                    {
                        parent1 = null;
                        parent2 = null;
                        break;
                    }
                    else if (entryBone.bone == parent2)
                    {
                        parent2 = null;
                    }
                }
            }

            //update bone 0 dropdown
            TMP_Dropdown dropdown;
            if (cDeviceBone1 != null && parent1 != null)
            {
                // The parent bone goes to type - 1 and its bar, the grandparent to type - 2.
                dropdown = _boneSettingBar[SyvevoTargetID1].dropdown;
                // The listener is removed while value is set, so the assignment does not run
                // OnBoneDropdownValueChange and its duplicate check for this slot.
                dropdown.onValueChanged.RemoveAllListeners();
                cDeviceBone1.bone = parent1;
                // The option is found by name with the prefix stripped; option 0 is "Null", so a
                // real match is 1 or more.
                int boneIdx = dropdown.options.FindIndex(a => a.text.TrimStart(boneTabHierarchySymbol) == parent1.name);
                dropdown.value = boneIdx;
                // Setting value refreshes the caption with the prefixed option text, and this line
                // strips the prefix again.
                dropdown.captionText.text = dropdown.captionText.text.TrimStart(boneTabHierarchySymbol);
                dropdown.onValueChanged.AddListener((dpIdx) =>
                {
                    OnBoneDropdownValueChange(SyvevoTargetID1, dpIdx);
                });
            }
            if (cDeviceBone0 != null && parent2 != null)
            {
                dropdown = _boneSettingBar[SyvevoTargetID0].dropdown;
                dropdown.onValueChanged.RemoveAllListeners();
                cDeviceBone0.bone = parent2;
                int boneIdx = dropdown.options.FindIndex(a => a.text.TrimStart(boneTabHierarchySymbol) == parent2.name);
                dropdown.value = boneIdx;
                dropdown.captionText.text = dropdown.captionText.text.TrimStart(boneTabHierarchySymbol);
                dropdown.onValueChanged.AddListener((dpIdx) =>
                {
                    OnBoneDropdownValueChange(SyvevoTargetID0, dpIdx);
                });
            }
        }
    }

    /// <summary>
    /// Writes a dropdown choice into the slot for type. It strips the caption's prefix, lets each
    /// bone hold only one slot, and reruns SetupExternalDeviceBone and the radius replay. Then it
    /// moves the tip and marks the mapping dirty.
    /// </summary>
    private void OnBoneDropdownValueChange(eDeviceID type, int dropIndex)
    {
        //mapping SYVEVOBone
        TMP_Dropdown bindDropDown = _boneSettingBar[type].dropdown;

        TMP_Text selectLabel = bindDropDown.captionText;
        string selectName = selectLabel.text;
        // The caption is cleaned even when there is no edit copy to update.
        selectLabel.text = selectLabel.text.TrimStart(boneTabHierarchySymbol);


        if (_targetSYVEVOController == null)
        {
            return;
        }

        cDeviceBone target = _targetSYVEVOController.mxDeviceBones.Find(a => a.dId == type);

        // Option 0 is the "Null" entry and unmaps the slot.
        if (dropIndex < 1)
        {
            target.bone = null;
        }
        else if (target != null)
        {
            // Option text is the prefixed key of _boneNameTransform, so it looks up the transform
            // directly.
            target.bone = _boneNameTransform[bindDropDown.options[dropIndex].text];
            if (target.bone != null)
            {
                target.boneName = target.bone.name;
            }
            else
            {
                target.boneName = null;
            }

            //update skeleton
            if (type == eDeviceID.HEAD)
            {
                if (target.bone != null)
                {
                    target.bone = GetVaildRootBone(target.bone, _targetSYVEVOController.transform);
                    if (target.bone != null)
                    {
                        // GetVaildRootBone returns the same transform, so when the name is unique
                        // selctedIdx equals dropIndex, and the assignment below leaves the value
                        // unchanged without firing the listener again.
                        int selctedIdx = bindDropDown.options.FindIndex(a => a.text.TrimStart(boneTabHierarchySymbol) == target.bone.name);
                        if (selctedIdx < 1)
                        {
                            selectLabel.text = "NULL";
                        }
                        else
                        {
                            selectLabel.text = target.bone.name;
                        }
                        bindDropDown.value = selctedIdx;
                    }
                }
            }

            //check same bone
            cDeviceBone sameBone = _targetSYVEVOController.mxDeviceBones.Find(a => a.bone == target.bone && a != target);
            // Each bone may belong to one slot only, so another slot holding the same transform is
            // cleared. Setting its dropdown to 0 fires that row's handler, which nulls the slot
            // and hides its tip, and its caption then reads "NULL".
            if (sameBone != null && target.bone != null)
            {
                sameBone.bone = null;
                TMP_Dropdown sameBoneBindDropDown = _boneSettingBar[sameBone.dId].dropdown;
                sameBoneBindDropDown.value = 0;
                TMP_Text sameBoneSelectLabel = sameBoneBindDropDown.captionText;
                sameBoneSelectLabel.text = "NULL";
            }

            // The mapping is now final, so the external setup and the radius replay see the new
            // bone.
            _targetSYVEVOController.SetupExternalDeviceBone();
            UpdateAllfRadius();
        }

        //update tip
        UpdateTip(_boneSettingBar[type], target.bone, -1);

        isUpdateAvatarSetting = true;
    }

    /// <summary>
    /// Parses a radius with the current culture; text that does not parse changes nothing and
    /// leaves the dirty flag alone. Negatives are clamped to 0 and the field rewritten, which fires
    /// this handler once more with "0". For example, "0.05" stores 0.05 and scales the tip to 0.25.
    /// It expects an edit copy to be loaded.
    /// </summary>
    private void onBoneFRadiusInputValueChange(eDeviceID type, string inputString)
    {
        float value;
        if (float.TryParse(inputString, out value))
        {
            if (value < 0)
            {
                value = 0;
                _boneSettingBar[type].inputField.text = "0";
            }
            cDeviceBone targetDeviceBone = _targetSYVEVOController.mxDeviceBones.Find(a => a.dId == type);
            cAvatarBone bone = _targetSYVEVOController.mxBonesData.Find(a => a.trBone == targetDeviceBone.bone);
            if (bone != null)
            {
                bone.fRadius = value;
                UpdateTip(_boneSettingBar[type], bone.trBone, value);
            }

            isUpdateAvatarSetting = true;
        }
    }

    /// <summary>
    /// Highlights this row's tip sphere while its field or dropdown is selected.
    /// </summary>
    private void onBoneFRadiusInputSelect(eDeviceID type)
    {
        _boneSettingBar[type].tipBoneFR_mr.material.SetColor("_Color", tipSelectColor);
    }

    private void onBoneFRadiusInputDeselect(eDeviceID type)
    {
        _boneSettingBar[type].tipBoneFR_mr.material.SetColor("_Color", tipNormalColor);
    }

    /// <summary>
    /// Moves the camera along its horizontal line to the look centre, at _renderTextureDist times
    /// (value + 0.5). With a distance of 2, values 0, 0.5 and 1 give 1, 2 and 3; the height does
    /// not change.
    /// </summary>
    private void onAvatarZoomValueChange(float value)
    {
        Vector3 distance = cameraLookCenterPos - renderTextureCamera.transform.position;
        distance.y = 0;
        distance.Normalize();
        distance = distance * _renderTextureDist * (value + 0.5f);


        Vector3 cameraPos = cameraLookCenterPos - distance;
        float cameraY = renderTextureCamera.transform.position.y;
        cameraPos.y = cameraY;
        renderTextureCamera.transform.position = cameraPos;
    }

    /// <summary>
    /// Sets the camera height to the look centre's height plus (value - 0.5) * 2, so the bar spans
    /// one unit below to one unit above the framed height.
    /// </summary>
    private void onAvatarMoveValueChange(float value)
    {
        float distance = (cameraLookCenterPos.y + (value - 0.5f) * 2);

        Vector3 cameraPos = renderTextureCamera.transform.position;
        cameraPos.y = distance;
        renderTextureCamera.transform.position = cameraPos;
    }

    /// <summary>
    /// Restores the main camera's culling mask and hides the panel. SetActive(false) runs
    /// OnDisable, which clears the edit copy and the player target.
    /// </summary>
    private void onClickCloseBtn()
    {
        if (MOXIPManager.instance != null)
        {
            // << binds tighter than |, so this mask is every layer except UI and Default.
            int layerMask = ~(1 << LayerMask.NameToLayer("UI") | 1 << LayerMask.NameToLayer("Default"));
            MOXIPManager.instance.mainCamera.cullingMask = layerMask;
        }
        _isChangedTargetAvatar = false;
        gameObject.SetActive(false);

        //open vmc send btn
        uiManager.EnableVMCButton(true);
    }

    /// <summary>
    /// Opens the editor with no player target. The main camera also stops drawing the Player layer,
    /// and the refresh with a null controller leaves every row on "Null" and the Apply button
    /// hidden.
    /// </summary>
    public void onClickGlobalOpen()
    {
        if (gameObject.activeSelf)
        {
            return;
        }

        if (MOXIPManager.instance != null)
        {
            int layerMask = ~(1 << LayerMask.NameToLayer("Player") | 1 << LayerMask.NameToLayer("UI") | 1 << LayerMask.NameToLayer("Default"));
            MOXIPManager.instance.mainCamera.cullingMask = layerMask;
        }

        gameObject.SetActive(true);
        openEditorType = eOpenType.GLOBAL;
        // This runs after SetActive(true), so OnEnable has already reset the tabs before the rows
        // are refreshed.
        UpdateAvatarData(-1, null, null, false);
    }

    private void onClickImportAvatar()
    {
        if (syvevoPlayer == null)
        {
            return;
        }

        syvevoPlayer.ImportAvatar();
    }

    /// <summary>
    /// Writes the mapping to &lt;root&gt;/&lt;avatarPath&gt;/&lt;avatar name&gt;/setting.mxbone.
    /// The root is streaming assets for default avatars and persistent data otherwise; for example,
    /// a custom avatar named MyAvatar saves under the persistent path's avatar/MyAvatar folder.
    /// Saving clears the dirty flag.
    /// </summary>
    private void onClickSaveAvatar()
    {
        string targetPath = "";
        if (_nowDefaultAvatar)
        {
            targetPath = Application.streamingAssetsPath;
        }
        else
        {
            targetPath = _dataPath;
        }

        string savePath = Path.Combine(targetPath, avatarPath, nowAvatarName, "setting.mxbone");
        SaveMxInitFile(savePath, _targetSYVEVOController);
        isUpdateAvatarSetting = false;
    }

    private void OnClickLoadAvatarBone()
    {
        string targetPath = "";
        if (_nowDefaultAvatar)
        {
            targetPath = Path.Combine(Application.streamingAssetsPath, avatarPath);
        }
        else
        {
            targetPath = Path.Combine(_dataPath, avatarPath);
        }

        // Opens a file picker filtered to mxbone and starting in the avatar root; the chosen path
        // goes to ImportAvatarBone.
        syvevoPlayer.GetImportPath(ImportAvatarBone, new string[] { "mxbone" }, targetPath);
    }

    /// <summary>
    /// An empty path ends the import with nothing changed. isCreateFile is false, so a missing file
    /// just returns false without writing defaults.
    /// </summary>
    private void ImportAvatarBone(string path)
    {
        if (path == "")
        {
            return;
        }

        if (LoadSettingData(path, _targetSYVEVOController, false))
        {
            isUpdateAvatarSetting = false;

            // The refresh keeps the current edit copy (isEditAvatar true) and shows the slots just
            // loaded.
            UpdateAvatarData(-1, null, nowAvatarName, _nowDefaultAvatar, true, _boneNameFilter);
        }
    }

    /// <summary>
    /// Commits the edit copy to the player. The steps are: check that every required slot is
    /// mapped, optionally save, and pick which object becomes the player's avatar. Then hand over
    /// the slot list, re-resolve bones by name, copy the settings, position and label the avatar,
    /// broadcast, and close.
    /// </summary>
    private void onClickApplyAvatar()
    {
        if (_targetResultController == null)
        {
            return;
        }

        //Check save mxBoneFile
        if (_targetSYVEVOController != null)
        {
            bool isSet = false;
            string boneTypeErrorMsg = "";
            foreach (cDeviceBone entry in _targetSYVEVOController.mxDeviceBones)
            {
                // IDs ordered after RIGHT_TOE are optional and are not checked.
                if (entry.dId > eDeviceID.RIGHT_TOE)
                {
                    continue;
                }

                // A slot counts as unset when it has no transform, no boneName, or a boneName of
                // "null" in any letter case.
                if (entry.bone == null || entry.boneName == null || entry.boneName.Equals("null", StringComparison.OrdinalIgnoreCase))
                {
                    boneTypeErrorMsg += " [" + entry.dId + "]";
                    continue;
                }

                isSet = true;
            }
            // With no required bone mapped the general message shows. Otherwise any missing
            // required bone is listed, and apply is refused in both cases.
            if (!isSet)
            {
                SYVEVOMessageBoxManager.instanse.ShowInstantiate(-1, "Tip", "Bone", "Please setup the skeleton mapping."
, "OK", "");
                return;
            }
            else
            {
                if (boneTypeErrorMsg != "")
                {
                    SYVEVOMessageBoxManager.instanse.ShowInstantiate(-1, "Tip", "Bone", "These bone mappings have not been set up yet:" + boneTypeErrorMsg
, "OK", "");
                    return;
                }
            }
        }


        //check auto save 
        if (applyAutoSave && isUpdateAvatarSetting)
        {
            // Saving must come before the layer change and the hand-off below, since they detach
            // _targetSYVEVOController.
            onClickSaveAvatar();
        }

        // The copy moves to the player layer before the hand-off; an unknown layer name falls back
        // to 0 here, not 5.
        if (_targetSYVEVOController)
        {
            int layerMask = LayerMask.NameToLayer(avatarLayerMask);
            if (layerMask < 0)
            {
                layerMask = 0;
            }
            SetGameLayerRecursive(_targetSYVEVOController.gameObject, layerMask);
        }

        MOXIPController controller = _targetSYVEVOController;
        string fileName = nowAvatarName;
        // With no edit copy there is nothing to apply, so the panel just closes.
        if (controller == null)
        {
            onClickCloseBtn();
            return;
        }

        //remove old controller
        Animator targetAvatar = _targetResultController.GetTargetAvatar();
        GameObject targetAvatarGo = null;
        if (targetAvatar != null)
        {
            targetAvatarGo = targetAvatar.gameObject;
        }
        // The player's vmcSender is kept aside and written back below, after the other fields have
        // been replaced.
        SYVEVOVmcSender vmcSender = _targetResultController.vmcSender;

        // A newly loaded avatar replaces the player's old one, which is destroyed. Otherwise the
        // player's own avatar object stays and only the mapping carries over.
        if (_isChangedTargetAvatar)
        {
            if (targetAvatarGo != null)
            {
                Destroy(targetAvatarGo);
            }
            targetAvatarGo = controller.gameObject;
        }

        Animator mxTargetAvatar = targetAvatarGo.GetComponent<Animator>();
        _targetResultController.mxAvatarBase = targetAvatarGo.transform;
        _targetResultController.mxTargetAvatar = mxTargetAvatar;
        // The list object itself is handed over, so the edit controller's slots become the
        // player's.
        _targetResultController.mxDeviceBones = controller.mxDeviceBones;
        List<Transform> boneTrS = GetAllChildTransform(targetAvatarGo.transform);
        if (controller.rootBone != null)
        {
            _targetResultController.rootBone = boneTrS.Find(a => a.name == controller.rootBone.name);
        }
        foreach (cDeviceBone bone in _targetResultController.mxDeviceBones)
        {
            // Each slot is re-resolved by name inside the chosen avatar, for example from the
            // clone's Hips to the original's Hips. A name with no match leaves the slot null while
            // boneName keeps its earlier value.
            bone.bone = boneTrS.Find(a => bone.bone != null ? a.name == bone.bone.name : false);
            if (bone.bone)
            {
                bone.boneName = bone.bone.name;
            }
        }
        // After BuildMxBoneList, the loop below repoints each mxBonesData entry by name in the
        // same way.
        _targetResultController.BuildMxBoneList();

        // Head height defaults to 1.5 when no entry has iControllerId 11; otherwise it is that
        // bone's height above the avatar root.
        float headHight = 1.5f;
        Vector3 headForgawrd = Vector3.zero;
        foreach (cAvatarBone bone in _targetResultController.mxBonesData)
        {
            bone.trBone = boneTrS.Find(a => a.name == bone.trBone.name);
            if (bone.iControllerId == 11)
            {
                headHight = (bone.trBone.position - targetAvatarGo.transform.position).y;
            }
        }
        // The hand directions are copied on the lines below after this call, so the player gets
        // the values it leaves on controller.
        controller.AutoCheckHandDirection();

        _targetResultController.isVRMAvatar = controller.isVRMAvatar;
        _targetResultController.vmcSender = vmcSender;
        _targetResultController.LeftFingerDiection = controller.LeftFingerDiection;
        _targetResultController.LeftThumbDiection = controller.LeftThumbDiection;
        _targetResultController.RightFingerDiection = controller.RightFingerDiection;
        _targetResultController.RightThumbDiection = controller.RightThumbDiection;

      
        Vrm10Instance targetInstance = controller.gameObject.GetComponent<Vrm10Instance>();
        if (targetInstance != null)
        {
            targetInstance.UpdateType = Vrm10Instance.UpdateTypes.Update;
        }

        string file = controller.avatarSrcFile;
        _targetResultController.avatarSrcFile = file;
        _targetResultController.isDefaultAvatar = _nowDefaultAvatar;
        _targetResultController.avatarBoneNameFilter = _boneNameFilter;
        // Removes any MOXIPController on the chosen object; in the loaded-avatar case that is
        // controller itself. Destroy is deferred to the end of the frame, so the values read from
        // it above stay valid.
        Destroy(targetAvatarGo.GetComponent<MOXIPController>());

        if (!_isChangedTargetAvatar)
        {
            // Destory default avatar
            if (_targetSyvevoGo != null)
            {
                // The clone is dropped; its slot list lives on in _targetResultController.
                Destroy(_targetSyvevoGo);
            }
        }


        // Centres the players on x = 0: x = (count - 1) * s / 2 - idx * s. With three players and
        // s = 1.5, indices 0, 1 and 2 get 1.5, 0 and -1.5.
        float distanceZ = (uiManager.GetSYVEVOManager().GetMxControllers().Count - 1) * playerAvatarsSpacing * 0.5f - _targetResultIdx * playerAvatarsSpacing;

        targetAvatarGo.transform.position = new Vector3(distanceZ, 0, 0);

        // The avatar object takes the avatar's folder name.
        targetAvatarGo.name = fileName;

        //update Name Label
        if (_targetResultController.mxBonesData != null && _targetResultController.mxBonesData.Count > 0 && _targetResultController.mxBonesData[0] != null)
        {
            // The title follows the first bone entry and sits 0.4 above the head height measured
            // above.
            Transform followTr = _targetResultController.mxBonesData[0].trBone;
            MOXIUIPlayerTitle controllerTitle = _targetResultController.GetComponent<MOXIUIPlayerTitle>();
            if (controllerTitle != null)
            {
                controllerTitle.Setup(followTr, fileName, _targetResultController.GetChannelID(), headHight + 0.4f);
            }
        }

        if (syvevoPlayer != null)
        {
            // Announces the new mapping through syvevoPlayer.TCPBroadcastBoneUpdate.
            syvevoPlayer.TCPBroadcastBoneUpdate();
        }
        // The references are cleared before closing, so OnDisable's ClearEditAvatar does not
        // destroy the object the player now owns.
        _targetSyvevoGo = null;
        _targetSYVEVOController = null;
        onClickCloseBtn();
    }

    /// <summary>
    /// In delete mode a click deletes a custom avatar's folder and refuses default avatars;
    /// otherwise the folder is passed to syvevoPlayer.LoadAvatar. LoadingAvatarCB is the callback
    /// registered with that player in InitPlayer.
    /// </summary>
    private void onClickLoadAvatar(string path, bool bDefault)
    {
        if (isDeleteMode)
        {
            if (bDefault)
            {
                SYVEVOMessageBoxManager.instanse.ShowInstantiate(-1, "Delete action denied", "delavatar", "The avatar is the default avatar", "OK"
                    , "");
            }
            else
            {
                // The avatar being edited is dropped before its folder goes, matched by folder
                // name against nowAvatarName.
                if (Path.GetFileName(path) == nowAvatarName)
                {
                    ClearEditAvatar();
                }
                // The delete is recursive, removing the settings file and thumbnail with the
                // folder, and the icon list is then rebuilt.
                Directory.Delete(path, true);
                ShowAvatarName(false, "");
                UpdateAvatarIcon();
            }
            return;
        }

        if (syvevoPlayer == null)
        {
            return;
        }

        syvevoPlayer.LoadAvatar(path);
    }

    /// <summary>
    /// Runs the controller's auto-mapping, passes the HEAD bone through GetVaildRootBone,
    /// re-initialises the controller and refreshes the rows.
    /// </summary>
    private void onClickAutoMapping()
    {
        if (_targetSYVEVOController == null)
        {
            return;
        }

        _targetSYVEVOController.AutoMappingAvatar();
        foreach (cDeviceBone mxBone in _targetSYVEVOController.GetDeviceBones())
        {
            if (mxBone.dId == eDeviceID.HEAD && mxBone.bone != null)
            {
                mxBone.bone = GetVaildRootBone(mxBone.bone, _targetSYVEVOController.transform);
                break;
            }
        }
        _targetSYVEVOController.Init();

        UpdateAvatarData(-1, null, nowAvatarName, _nowDefaultAvatar, true, _boneNameFilter);

        // The flag is set after the refresh because UpdateAvatarData resets it to false.
        isUpdateAvatarSetting = true;
    }

    private void onClickClear()
    {
        if (_targetSYVEVOController == null)
        {
            return;
        }

        // Clears every slot, re-initialises the controller and shows the empty mapping; the flag
        // is again set after the refresh, which resets it.
        _targetSYVEVOController.ClearDeviceMapping();

        _targetSYVEVOController.Init();

        UpdateAvatarData(-1, null, nowAvatarName, _nowDefaultAvatar, true, _boneNameFilter);

        isUpdateAvatarSetting = true;
    }
    private void onClickRefresh()
    {
        UpdateAvatarIcon();
    }

    /// <summary>
    /// Enables every tab, disables the chosen one to mark it, then shows only its panel. An index
    /// with no panel logs an error after the tab states change and leaves the panels as they were.
    /// </summary>
    private void onClickTabs(int idx)
    {
        foreach (Button settingTab in settingTabs)
        {
            settingTab.SetInteractable(true);
        }

        settingTabs[idx].SetInteractable(false);
        if (idx >= settingPanels.Count)
        {
            Debug.LogError("settingPanels Count Error");
            return;
        }

        foreach (GameObject go in settingPanels)
        {
            go.SetActive(false);
        }
        settingPanels[idx].SetActive(true);

        if (tipParent)
        {
            tipParent.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Shows or hides all tip spheres at once.
    /// </summary>
    private void onClickChangeTip()
    {
        if (tipParent)
        {
            bool bShow = !tipParent.gameObject.activeSelf;
            tipParent.gameObject.SetActive(bShow);
        }
    }

    /// <summary>
    /// Takes a freshly loaded avatar as the edit copy, destroying any previous copy. It marks the
    /// avatar as a replacement for Apply, copies the glove setting onto it and moves it to the edit
    /// layer.
    /// </summary>
    private void LoadingAvatarCB(GameObject go)
    {
        if (_targetSyvevoGo != null)
        {
            Destroy(_targetSyvevoGo);
        }
        _targetSyvevoGo = go;
        _isChangedTargetAvatar = true;
        _targetSYVEVOController = go.GetComponent<MOXIPController>();
        _targetSYVEVOController.mxBeUseGloves = isEnableFinger;


        int layerMask = LayerMask.NameToLayer(editAvatarLayerMask);
        if (layerMask < 0)
        {
            layerMask = 5;
        }
        SetGameLayerRecursive(go, layerMask);

        // Only the button states are refreshed here; the rows are not.
        UpdateButton();

        SYVEVOVmcSender componentInParent = _targetSYVEVOController.vmcSender;
        if (componentInParent == null)
        {
            return;
        }
        // The edit controller is handed to the avatar's VMC sender only for VRM avatars that
        // already have one.
        if (_targetSYVEVOController.isVRMAvatar)
        {
            componentInParent.SetSYVEVOController(_targetSYVEVOController);
        }
    }
    /// <summary>
    /// Writes the mapping as text lines joined by "\n". The first line is "version: &lt;app
    /// version&gt;" and the second is "0,ROOT,&lt;root name&gt;", empty when there is no root. Then
    /// each slot gets "&lt;int ID&gt;,&lt;ID name&gt;,&lt;bone name or empty&gt;", and four
    /// HAND_DIRECTION lines follow, for example
    /// "HAND_DIRECTION,LFinger,1.000000,0.000000,0.000000".
    /// </summary>
    public void SaveMxInitFile(string savePath, MOXIPController targetController)
    {
        if (targetController == null)
        {
            return;
        }

        List<cDeviceBone> mxDeviceBones = targetController.mxDeviceBones;
        List<cAvatarBone> bonesData = targetController.mxBonesData;
        // 儲存純文字檔反而比較不會有格式錯亂的問題
        List<string> saveBoneSetting = new List<string>();
        // 記錄版本
        string versionStr = Application.version;
        saveBoneSetting.Add("version: " + versionStr);

        string rootName = null;
        if (targetController.rootBone)
        {
            rootName = targetController.rootBone.name;
        }
        // A null rootName concatenates as an empty string, giving "0,ROOT,", which LoadSettingData
        // reads as no root.
        saveBoneSetting.Add("0,ROOT," + rootName);

        foreach (cDeviceBone entry in mxDeviceBones)
        {
            Transform tr = entry.bone;
            eDeviceID deviceId = entry.dId;
            cAvatarBone avatarBone = bonesData.Find(a => a.trBone == tr);

            if (avatarBone != null)
            {
                float radius = avatarBone.fRadius;
            }
            string bName = "";
            if (tr != null)
            {
                bName = tr.name;
            }
            saveBoneSetting.Add(string.Format("{0},{1},{2}", (int)deviceId, deviceId.ToString(), bName));
        }

        {
            //write hand diection
            string x = targetController.LeftFingerDiection.x.ToString("F6", CultureInfo.InvariantCulture);
            string y = targetController.LeftFingerDiection.y.ToString("F6", CultureInfo.InvariantCulture);
            string z = targetController.LeftFingerDiection.z.ToString("F6", CultureInfo.InvariantCulture);
            string data = "HAND_DIRECTION,LFinger,"+x+","+y+ "," + z;
            saveBoneSetting.Add(data);
        }
        {
            //write hand diection
            string x = targetController.LeftThumbDiection.x.ToString("F6", CultureInfo.InvariantCulture);
            string y = targetController.LeftThumbDiection.y.ToString("F6", CultureInfo.InvariantCulture);
            string z = targetController.LeftThumbDiection.z.ToString("F6", CultureInfo.InvariantCulture);
            string data = "HAND_DIRECTION,LThumb," + x + "," + y + "," + z;
            saveBoneSetting.Add(data);
        }
        {
            //write hand diection
            string x = targetController.RightFingerDiection.x.ToString("F6", CultureInfo.InvariantCulture);
            string y = targetController.RightFingerDiection.y.ToString("F6", CultureInfo.InvariantCulture);
            string z = targetController.RightFingerDiection.z.ToString("F6", CultureInfo.InvariantCulture);
            string data = "HAND_DIRECTION,RFinger," + x + "," + y + "," + z;
            saveBoneSetting.Add(data);
        }
        {
            //write hand diection
            string x = targetController.RightThumbDiection.x.ToString("F6", CultureInfo.InvariantCulture);
            string y = targetController.RightThumbDiection.y.ToString("F6", CultureInfo.InvariantCulture);
            string z = targetController.RightThumbDiection.z.ToString("F6", CultureInfo.InvariantCulture);
            string data = "HAND_DIRECTION,RThumb," + x + "," + y + "," + z;
            saveBoneSetting.Add(data);
        }

        // Forward slashes become the platform separator before writing. The same conversion happens on load
        // and when listing avatar folders.
        savePath = savePath.Replace('/', Path.DirectorySeparatorChar);
        File.WriteAllText(savePath, string.Join("\n", saveBoneSetting));
        Debug.Log("Save to " + savePath);
    }
    /// <summary>
    /// Reads a setting.mxbone file into controller and returns true once the bones data exists. A
    /// missing file returns false, after writing defaults when isCreateFile is true, and an empty
    /// file is rewritten with defaults and also returns false.
    /// </summary>
    public bool LoadSettingData(string loadPath, MOXIPController controller, bool isCreateFile = true)
    {
        loadPath = loadPath.Replace('/', Path.DirectorySeparatorChar);
        if (!File.Exists(loadPath))
        {
            if (isCreateFile)
            {
                if (_targetSYVEVOController != null)
                {
                    _targetSYVEVOController.Init();
                }
                else
                {
                    // This branch reads controller, so controller must be non-null whenever
                    // _targetSYVEVOController is null and the file is missing.
                    controller.Init();
                    _targetSYVEVOController = controller;
                }
                SaveMxInitFile(loadPath, _targetSYVEVOController);
            }
            return false;
        }
        // An empty file reads as zero lines.
        string[] bindMapping = File.ReadAllLines(loadPath);
        if (bindMapping.Length < 1)
        {
            _targetSYVEVOController.Init();
            SaveMxInitFile(loadPath, _targetSYVEVOController);
            return false;
        }
        string loadVersion = bindMapping[0];


        // Slots are re-initialised and rootBone cleared before parsing, so a file with an empty
        // root field leaves rootBone null.
        controller.InitializeDeviceBones();
        List<Transform> bindBone = GetAllChildTransform(controller.transform);
        controller.rootBone = null;
        float handDirectionX;
        float handDirectionY;
        float handDirectionZ;
        Vector3 handDirection = Vector3.zero;

        for (int i = 1; i < bindMapping.Length; i++)
        {
            string currentLine = bindMapping[i];
            if (currentLine == null || currentLine.Length == 0)
            {
                continue;
            }
            // A line is split on commas and its first field picks the kind: HAND_DIRECTION, "0"
            // for the root, or an integer device ID.
            string[] bindStrings = currentLine.Split(",");
            if (bindStrings[0] == "HAND_DIRECTION")
            {
                if (bindStrings.Length != 5)
                {
                    continue;
                }

                // SaveMxInitFile writes with "F6" under the invariant culture, so the numbers are
                // read back with it on any machine.
                if (!float.TryParse(bindStrings[2], NumberStyles.Float, CultureInfo.InvariantCulture, out handDirectionX))
                {
                    Debug.LogWarning("wrong hand direction info");
                    continue;
                }
                if (!float.TryParse(bindStrings[3], NumberStyles.Float, CultureInfo.InvariantCulture, out handDirectionY))
                {
                    Debug.LogWarning("wrong hand direction info");
                    continue;
                }
                if (!float.TryParse(bindStrings[4], NumberStyles.Float, CultureInfo.InvariantCulture, out handDirectionZ))
                {
                    Debug.LogWarning("wrong hand direction info");
                    continue;
                }

                // handDirection is a struct, so each assignment below stores a separate copy of
                // the vector.
                handDirection.x = handDirectionX;
                handDirection.y = handDirectionY;
                handDirection.z = handDirectionZ;
                if (bindStrings[1].Equals("LFinger"))
                {
                    controller.LeftFingerDiection = handDirection;
                }
                else if (bindStrings[1].Equals("RFinger"))
                {
                    controller.RightFingerDiection = handDirection;
                }
                else if (bindStrings[1].Equals("LThumb"))
                {
                    controller.LeftThumbDiection = handDirection;
                }
                else if (bindStrings[1].Equals("RThumb"))
                {
                    controller.RightThumbDiection = handDirection;
                }
            }
            else
            {
                if (bindStrings[0] == "0")
                {
                    string rootBoneName = bindStrings[2];
                    if (!string.IsNullOrEmpty(rootBoneName))
                    {
                        controller.rootBone = bindBone.Find(a => a.name == rootBoneName);
                    }
                    continue;
                }
                // A first field that is neither HAND_DIRECTION nor an integer makes int.Parse
                // throw. An ID with no matching slot is skipped, and a bone name not found under
                // the controller maps its slot to null.
                eDeviceID deviceID = (eDeviceID)int.Parse(bindStrings[0]);
                cDeviceBone targetcDeviceBone = controller.mxDeviceBones.Find(a => a.dId == deviceID);
                string targetBoneName = bindStrings[2];
                Transform bone = bindBone.Find(a => a.name == targetBoneName);

                if (targetcDeviceBone != null)
                {
                    targetcDeviceBone.bone = bone;
                    if (deviceID == eDeviceID.HEAD)
                    {
                        if (targetcDeviceBone.bone != null)
                        {
                            targetcDeviceBone.bone = GetVaildRootBone(targetcDeviceBone.bone, controller.transform);
                        }
                    }
                }
            }
        }
        // Init runs after every slot is filled, so it sees the loaded mapping.
        controller.Init();

        // 任務完成
        if (controller.mxBonesData == null)
        {
            Debug.LogError("Unable to define Bones Data");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The 2 by 2 texture is a placeholder that Texture2D.LoadImage resizes to the decoded image.
    /// Passing true drops the CPU-side copy after upload, and a missing file returns null.
    /// </summary>
    private Texture2D LoadImage(string filePath)
    {
        Texture2D tex = null;
        if (File.Exists(filePath))
        {
            byte[] buffer = File.ReadAllBytes(filePath);
            tex = new Texture2D(2, 2);
            tex.LoadImage(buffer, true);
        }
        return tex;
    }

    /// <summary>
    /// Lists every descendant of root in depth-first preorder, without root itself. For example,
    /// root with children A (which has child B) and C gives A, B, C.
    /// </summary>
    public static List<Transform> GetAllChildTransform(Transform root)
    {
        List<Transform> boneTrS = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            boneTrS.Add(child);
            boneTrS.AddRange(GetAllChildTransform(child));
        }
        return boneTrS;
    }

    /// <summary>
    /// Sets the layer on the object and on every descendant.
    /// </summary>
    public static void SetGameLayerRecursive(GameObject _go, int _layer)
    {
        _go.layer = _layer;
        foreach (Transform child in _go.transform)
        {
            SetGameLayerRecursive(child.gameObject, _layer);
        }
    }

    /// <summary>
    /// Returns its first argument as it is, so the HEAD calls keep the bone that was chosen.
    /// </summary>
    private static Transform GetVaildRootBone(Transform targetBone, Transform baseTransform)
    {
        return targetBone;
    }

    /// <summary>
    /// Flips delete mode. With no caption text found, only the mode flips and no colours change.
    /// </summary>
    void OnClickDeleteButton()
    {
        isDeleteMode = !isDeleteMode;
        if (deleteBtnText == null)
        {
            return;
        }
        if (isDeleteMode)
        {

            deleteBtnText.text = "Cancel";
            if (avatarPanel)
            {
                avatarPanel.color = deleteAvatarPanelColor;
            }
            if (deleteButton)
            {
                // Every state colour is set to the action colour, so the button shows the same
                // colour whatever its state while delete mode is on.
                ColorBlock deleteColor = deleteButton.colors;
                deleteColor.normalColor = deleteButtonActionColor;
                deleteColor.highlightedColor = deleteButtonActionColor;
                deleteColor.pressedColor = deleteButtonActionColor;
                deleteColor.selectedColor = deleteButtonActionColor;
                deleteColor.disabledColor = deleteButtonActionColor;
                deleteButton.colors = deleteColor;
            }
        }
        else
        {
            deleteBtnText.text = "Delete";
            if (avatarPanel)
            {
                avatarPanel.color = normalAvatarPanelColor;
            }
            if (deleteButton)
            {
                deleteButton.colors = deleteButtonNormalColor;
            }
        }
    }

    /// <summary>
    /// Outside delete mode the delete icon always stays hidden, whatever the hover state.
    /// </summary>
    private void ShowDeleteIcon(GameObject targetShow, bool isShow)
    {
        if (targetShow == null)
        {
            return;
        }

        if (!isDeleteMode)
        {
            targetShow.SetActive(false);
            return;
        }
        targetShow.SetActive(isShow);
    }

    /// <summary>
    /// Shows or hides the hover label. Only one follow coroutine runs at a time, because any
    /// running one is stopped before a new one starts.
    /// </summary>
    private void ShowAvatarName(bool isShow, string name)
    {
        if (!isShow)
        {
            avatarNameGo.SetActive(false);
            if (keepCursorCoroutine != null)
            {
                StopCoroutine(keepCursorCoroutine);
                keepCursorCoroutine = null;
            }
            return;
        }

        avatarNameGo.SetActive(true);
        avatarNameText.text = name;

        if (keepCursorCoroutine != null)
        {
            StopCoroutine(keepCursorCoroutine);
            keepCursorCoroutine = null;
        }
        keepCursorCoroutine = StartCoroutine(KeepAvatarNameInCursor());
    }

    /// <summary>
    /// The layout group is switched off until the end of the frame and then back on. After that the
    /// label moves to the mouse plus avatarNameOffset every fixed step, until ShowAvatarName or
    /// OnDisable stops the coroutine.
    /// </summary>
    private IEnumerator KeepAvatarNameInCursor()
    {
        //skip 1 fraem
        avatarNameSize.enabled = false;
        yield return new WaitForEndOfFrame();
        avatarNameSize.enabled = true;

        while (true)
        {
            yield return new WaitForFixedUpdate();
            Vector3 mousePos = Input.mousePosition;
            mousePos.x += avatarNameOffset.x;
            mousePos.y += avatarNameOffset.y;
            avatarNameGo.transform.position = mousePos;
        }
    }

    /// <summary>
    /// Per-icon handles kept so UpdateAvatarIcon can destroy each icon object and its thumbnail
    /// texture on the next rebuild.
    /// </summary>
    private struct AvatarIconData
    {
        public GameObject go;
        public RawImage icon;
        public TMP_Text nameLabel;
        public DirectoryInfo directoryData;
        public Button button;
    }

    /// <summary>
    /// Per-row handles stored by value in _boneSettingBar; they are only read after creation, so
    /// copies stay in step.
    /// </summary>
    private struct BoneSettingBarData
    {
        public TMP_Dropdown dropdown;
        public TMP_InputField inputField;
        public GameObject tipBoneFR;
        public MeshRenderer tipBoneFR_mr;
        public Button upTraceButton;
    }
}
}
