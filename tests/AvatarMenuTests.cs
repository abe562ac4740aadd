/*
 * Tests that drive the bone-bind avatar menu through a built scene rather than calling the menu's
 * methods directly. Each test first writes avatar folders into the default (streaming assets) or
 * custom (persistent data) folder: a generated VRM, and optionally a setting.mxbone file and a
 * thumbnail. It then calls Start, which hooks warnings, builds the scene and runs two frames.
 * Folders written after Start reach the list only through its refresh button. Helpers find menu
 * objects by their paths under AvatarMenuCanvas/BoneBindMenu, act through Host clicks, picks and
 * typing, and read the menu's private controller and label by reflection. Loading is asynchronous,
 * so Until steps frames until a condition holds, and every test ends with
 * AssertNoScriptExceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Player;
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The bone-bind menu (avatar list, import, load, mapping, save/load, apply) through the scene.</summary>
public class AvatarMenuTests : EngineTest
{
    /// <summary>
    /// Set only by Start, so Edit, Label and the apply helpers can be used only after Start.
    /// </summary>
    Scene scene;
    /// <summary>
    /// Filled by the log hook in Start under a lock; it keeps only warnings, which tests match by
    /// prefix or exact text.
    /// </summary>
    readonly List<string> warnings = new List<string>();

    /// <summary>
    /// Avatars that ship with the app; the list test shows they can't be deleted from the menu.
    /// </summary>
    string Defaults => Path.Combine(Application.streamingAssetsPath, "avatar");
    /// <summary>
    /// Avatars that the user imported; import creates folders here, and delete removes them.
    /// </summary>
    string Customs => Path.Combine(Application.persistentDataPath, "avatar");

    // ---------- data ----------

    /// <summary>A small VRM 1.0 humanoid (glb) under an "Armature" node; the left middle finger has three joints.</summary>
    static void WriteVrm(string path, bool feet = true)
    {
        // The parent field is an index into this list (-1 for the root), x/y/z is the local
        // translation, and bone is the VRM humanoid name; Armature has none, so it stays out of
        // humanBones. Head's height adds up to 0.95+0.1+0.12+0.2+0.1 = 1.47.
        var bones = new List<(string name, int parent, float x, float y, float z, string bone)>
        {
            ("Armature", -1, 0, 0, 0, null), ("Hips", 0, 0, 0.95f, 0, "hips"), ("Spine", 1, 0, 0.1f, 0, "spine"),
            ("Chest", 2, 0, 0.12f, 0, "chest"), ("Neck", 3, 0, 0.2f, 0, "neck"), ("Head", 4, 0, 0.1f, 0, "head"),
        };
        // Appends each entry as the child of the one before it, starting from the given parent
        // index; e.g. Chain(3, ...) hangs UpperArm under Chest (index 3), LowerArm under UpperArm,
        // and so on.
        void Chain(int parent, params (string name, float x, float y, string bone)[] chain)
        {
            foreach (var c in chain) { bones.Add((c.name, parent, c.x, c.y, 0, c.bone)); parent = bones.Count - 1; }
        }
        // x mirrors the chains: +1 for the left side, -1 for the right.
        foreach (var (s, side, x) in new[] { ("L_", "left", 1f), ("R_", "right", -1f) })
        {
            // Arm chain from Chest down to three middle-finger joints, which the UpTrace test
            // walks back up.
            Chain(3, (s + "UpperArm", 0.15f * x, 0.15f, side + "UpperArm"), (s + "LowerArm", 0.27f * x, 0, side + "LowerArm"), (s + "Hand", 0.25f * x, 0, side + "Hand"),
                (s + "Middle1", 0.09f * x, 0, side + "MiddleProximal"), (s + "Middle2", 0.03f * x, 0, side + "MiddleIntermediate"), (s + "Middle3", 0.03f * x, 0, side + "MiddleDistal"));
            // Legs hang from Hips (index 1).
            Chain(1, (s + "UpperLeg", 0.09f * x, -0.05f, side + "UpperLeg"), (s + "LowerLeg", 0, -0.4f, side + "LowerLeg"));
            // Right after the leg chain, bones.Count - 1 is LowerLeg, so each foot hangs from its
            // own side's leg. With feet false the humanBones list has no Foot entries.
            if (feet) Chain(bones.Count - 1, (s + "Foot", 0, -0.42f, side + "Foot"));
        }
        // Each node's children are found by scanning for entries whose parent is this node's
        // index. The numbers are written with the current culture's format.
        var nodes = bones.Select((b, i) => $"{{\"name\":\"{b.name}\",\"translation\":[{b.x},{b.y},{b.z}],\"children\":[{string.Join(",", Enumerable.Range(0, bones.Count).Where(c => bones[c].parent == i))}]}}");
        // Maps each humanoid bone name to its node index, e.g. "hips":{"node":1}.
        var human = bones.Select((b, i) => b.bone == null ? null : $"\"{b.bone}\":{{\"node\":{i}}}").Where(h => h != null);
        var json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[" + string.Join(",", nodes)
            + "],\"extensions\":{\"VRMC_vrm\":{\"specVersion\":\"1.0\",\"humanoid\":{\"humanBones\":{" + string.Join(",", human) + "}}}}}";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        WriteGlb(path, json);
    }

    /// <summary>An avatar folder: model.vrm, optionally a setting.mxbone and a thumbnail.</summary>
    static string Avatar(string parent, string name, string mxbone = null, bool thumbnail = false, bool feet = true)
    {
        var dir = Path.Combine(parent, name);
        WriteVrm(Path.Combine(dir, "model.vrm"), feet);
        if (mxbone != null) File.WriteAllText(Path.Combine(dir, "setting.mxbone"), mxbone);
        // The thumbnail is 2 wide and 3 high, so the list test can tell the loaded texture by its
        // height of 3.
        if (thumbnail) File.WriteAllBytes(Path.Combine(dir, "thumbnail.png"), new Texture2D(2, 3).EncodeToPNG());
        return dir;
    }

    // ---------- scene ----------

    void Start()
    {
        // Hooked before the scene is built, so warnings raised while building are caught too.
        Host.OnLog = (type, text) => { if (type == LogType.Warning) lock (warnings) warnings.Add(text); };
        scene = Scene.Build();
        // Runs two frames before any test clicks.
        Host.Run(2);
    }

    static GameObject M(string path) => Host.Find("AvatarMenuCanvas/BoneBindMenu/" + path);
    /// <summary>
    /// The bar is named after the enum name, e.g. "HIP_bonebar".
    /// </summary>
    static GameObject Bar(eDeviceID id) => M("BonePanel/Content/" + id + "_bonebar");
    /// <summary>
    /// includeInactive is true, so the dropdown is found even while its bar is hidden.
    /// </summary>
    static TMP_Dropdown Drop(eDeviceID id) => Bar(id).GetComponentInChildren<TMP_Dropdown>(true);
    static string Caption(eDeviceID id) => Drop(id).captionText.text;
    /// <summary>
    /// Null once the icon is gone, which the delete test relies on.
    /// </summary>
    static GameObject Icon(string name) => M("AvatarPanel/Content/" + name + "_icon");

    /// <summary>
    /// The path is the assertion message, so a failed click names its object.
    /// </summary>
    static void Click(string path) => Assert.True(Host.Click(M(path)), path);

    /// <summary>Picks the option naming this bone (options carry one '-' per hierarchy level).</summary>
    static void PickBone(eDeviceID id, string bone) => Assert.True(Host.Pick(Bar(id), Drop(id).options.FindIndex(o => o.text.TrimStart('-') == bone)), bone);

    /// <summary>
    /// The current option's text without its depth dashes, e.g. "---Chest" gives "Chest".
    /// </summary>
    static string Shown(eDeviceID id) => Drop(id).options[Drop(id).value].text.TrimStart('-');

    /// <summary>Runs frames until the condition holds (VRM loading runs partly on worker threads and waits 0.1 s).</summary>
    static void Until(Func<bool> condition, string what)
    {
        // Fails after 5 s. The 2 ms sleep gives worker threads time between frames.
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out waiting for " + what);
            Host.Step();
            Thread.Sleep(2);
        }
        // One more frame after the condition holds, so what the finished work sets off (e.g. the
        // UI updates after loading) has run.
        Host.Step();
    }

    /// <summary>The controller the menu edits.</summary>
    MOXIPController Edit => (MOXIPController)typeof(SYVEVOBoneBindMenuCtrl).GetField("_targetSYVEVOController", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene.MoxiManager.bindBoneMenu);

    /// <summary>
    /// The bone bound to the device in the controller's device list; null when that device is
    /// unmapped.
    /// </summary>
    static Transform Bone(MOXIPController c, eDeviceID id) => c.mxDeviceBones.Find(d => d.dId == id).bone;

    /// <summary>
    /// The menu's private name label, used with the loading panel as the sign that a load has
    /// finished.
    /// </summary>
    string Label => ((TMP_Text)typeof(SYVEVOBoneBindMenuCtrl).GetField("avatarNameLabel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene.MoxiManager.bindBoneMenu)).text;

    void OpenAndLoad(string name)
    {
        Assert.True(Host.Click(Host.Find("UI/AvatarButton")));
        Assert.True(Host.Click(Icon(name).transform.Find("IconBtn").gameObject));
        // Both checks are needed: the label changes before the loading panel closes.
        Until(() => Label == name && !Host.Find("AvatarMenuCanvas/LoadingPanel").activeSelf, "load " + name);
    }

    // ---------- 1. avatar list ----------

    [Fact]
    public void AvatarList_ListsDefaultAndCustomFolders_RefreshesAndDeletesOnlyCustomOnes()
    {
        // Alice is a default avatar with a thumbnail; Bob is a custom one without.
        Avatar(Defaults, "Alice", thumbnail: true);
        var bob = Avatar(Customs, "Bob");
        // Start runs after the folders are written, so the first list already shows both avatars.
        Start();
        Assert.True(Host.Click(Host.Find("UI/AvatarButton")));
        Assert.True(scene.MoxiManager.bindBoneMenu.gameObject.activeInHierarchy);

        Assert.Equal("Alice", Icon("Alice").GetComponentInChildren<TMP_Text>().text);
        Assert.Equal(3, Icon("Alice").GetComponentInChildren<RawImage>().texture.height);
        // No thumbnail.png in Bob's folder, so no texture.
        Assert.Null(Icon("Bob").GetComponentInChildren<RawImage>().texture);

        // Carol is written after the list was built, so she shows only after the refresh and one
        // frame.
        Avatar(Customs, "Carol");
        Click("AvatarPanel/RefreshBtn");
        Host.Step();
        // Icon names come from each button's parent, sorted, so the check doesn't depend on list
        // order.
        Assert.Equal(new[] { "Alice_icon", "Bob_icon", "Carol_icon" }, M("AvatarPanel/Content").GetComponentsInChildren<Button>().Select(b => b.transform.parent.name).OrderBy(n => n));

        // Turns on delete mode; the next icon clicks delete instead of load.
        Click("AvatarPanel/DeleteBtn");
        Assert.True(Host.Click(Icon("Alice").transform.Find("IconBtn").gameObject));
        // A default avatar gets a message box, and its folder stays.
        Assert.NotNull(Host.Find("MessageBox(delavatar)"));
        Assert.True(Directory.Exists(Path.Combine(Defaults, "Alice")));
        // A custom avatar's folder is deleted, and its icon goes after a frame; Carol's stays.
        Assert.True(Host.Click(Icon("Bob").transform.Find("IconBtn").gameObject));
        Host.Step();
        Assert.False(Directory.Exists(bob));
        Assert.Null(Icon("Bob"));
        Assert.NotNull(Icon("Carol"));

        // Opening hid the player layer and disabled the VMC button; closing gives both back.
        Assert.False(scene.UIManager.vmcButton.interactable);
        Click("CloseBtn");
        Assert.False(scene.MoxiManager.bindBoneMenu.gameObject.activeSelf);
        // After closing, the camera sees every layer except UI and Default.
        Assert.Equal(~(1 << LayerMask.NameToLayer("UI") | 1 << LayerMask.NameToLayer("Default")), scene.MainCamera.cullingMask);
        Assert.True(scene.UIManager.vmcButton.interactable);
        AssertNoScriptExceptions();
    }

    // ---------- 2. import ----------

    [Theory]
    [InlineData(".vrm", "model.vrm")]
    [InlineData(".fbx", "model.fbx")]
    public void Import_CreatesNextFreeCustomFolder_WithModelAndAutoMapping_AndShowsIt(string ext, string model)
    {
        // Hero and Hero-1 are taken, so importing Hero.* must create Hero-2.
        Directory.CreateDirectory(Path.Combine(Customs, "Hero"));
        Directory.CreateDirectory(Path.Combine(Customs, "Hero-1"));
        var src = Path.Combine(TempDir, "in", "Hero" + ext);
        if (ext == ".vrm") WriteVrm(src); else { Directory.CreateDirectory(Path.GetDirectoryName(src)); File.WriteAllText(src, "fbx"); }
        // The import reads the file to import from SFB_OPEN_FILE, so it is set before the click.
        SetEnv("SFB_OPEN_FILE", src);
        Start();
        Assert.True(Host.Click(Host.Find("UI/AvatarButton")));

        Click("AvatarPanel/ImportBtn");
        // The test first waits for the panel to show, so it can't pass before the import has
        // started.
        Until(() => Host.Find("AvatarMenuCanvas/LoadingPanel").activeSelf, "loading panel");
        Until(() => !Host.Find("AvatarMenuCanvas/LoadingPanel").activeSelf, "import");
        var dir = Path.Combine(Customs, "Hero-2");
        Assert.True(File.Exists(Path.Combine(dir, model)));
        var lines = File.ReadAllLines(Path.Combine(dir, "setting.mxbone"));
        // Device lines read "<numeric id>,<enum name>,<bone name>", here HIP mapped to Hips by the
        // automatic mapping.
        Assert.Contains($"{(int)eDeviceID.HIP},{eDeviceID.HIP},Hips", lines);
        Assert.Equal("Hero-2", Label);
        Assert.Equal("Hips", Caption(eDeviceID.HIP));
        // The icon appears some frames after the import, so the test waits for it.
        Until(() => Icon("Hero-2") != null, "icon");
        Assert.True(File.Exists(Path.Combine(dir, "thumbnail.png")));
        AssertNoScriptExceptions();
    }

    [Fact]
    public void Import_CancelledOrNotAVrm_ChangesNothing_AndLaterImportsRun()
    {
        Start();
        Assert.True(Host.Click(Host.Find("UI/AvatarButton")));
        Click("AvatarPanel/ImportBtn");
        // SFB_OPEN_FILE is not set, so the import acts as cancelled: after three frames there is
        // no loading panel, no folder and no file picker.
        Host.Run(3);
        Assert.False(Host.Find("AvatarMenuCanvas/LoadingPanel").activeSelf);
        Assert.Empty(Directory.GetDirectories(Customs));
        Assert.Null(Host.Find("AssetLoaderFilePicker"));

        // A ".vrm" that holds no VRM: the caller's warning, the panel closes and later imports still run.
        var plain = Path.Combine(TempDir, "plain.vrm");
        // A valid glTF with one plain node and no VRM extension.
        WriteGlb(plain, "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"name\":\"Box\"}]}");
        SetEnv("SFB_OPEN_FILE", plain);
        Click("AvatarPanel/ImportBtn");
        Until(() => !Host.Find("AvatarMenuCanvas/LoadingPanel").activeSelf, "bad import");
        Assert.Contains(warnings, w => w.StartsWith("get vrm game object failed"));
        Assert.Empty(Directory.GetDirectories(Customs));
        // Rewrites the same path as a real VRM; this import must still run, and it creates a
        // folder named after the file, "plain".
        WriteVrm(plain);
        Click("AvatarPanel/ImportBtn");
        Until(() => Directory.Exists(Path.Combine(Customs, "plain")) && !Host.Find("AvatarMenuCanvas/LoadingPanel").activeSelf, "import");
        AssertNoScriptExceptions();
    }

    // ---------- 3. load ----------

    [Fact]
    public void Load_ClickingAnIcon_LoadsItsModelAndMapping()
    {
        // The file maps HEAD to Neck rather than the automatic Head, to prove that the file wins.
        // CHEST has no line, so it stays unmapped and its caption reads "Null".
        Avatar(Defaults, "Alice", "version: 1\n0,ROOT,\n" + (int)eDeviceID.HIP + ",HIP,Hips\n" + (int)eDeviceID.HEAD + ",HEAD,Neck\n");
        Start();
        OpenAndLoad("Alice");
        // The loaded model takes its name from model.vrm.
        Assert.Equal("model", Edit.name);
        Assert.Equal("Neck", Bone(Edit, eDeviceID.HEAD).name);
        Assert.Null(Bone(Edit, eDeviceID.CHEST));
        Assert.Equal("Neck", Caption(eDeviceID.HEAD));
        Assert.Equal("Null", Caption(eDeviceID.CHEST));

        // A folder without setting.mxbone gets its own auto mapping, not the previous avatar's.
        var bob = Avatar(Customs, "Bob");
        // Bob's folder is written after Start, so the list is refreshed before his icon can be
        // clicked.
        Click("AvatarPanel/RefreshBtn");
        Host.Step();
        Assert.True(Host.Click(Icon("Bob").transform.Find("IconBtn").gameObject));
        Until(() => Label == "Bob" && !Host.Find("AvatarMenuCanvas/LoadingPanel").activeSelf, "load Bob");
        // With no setting.mxbone, loading makes Bob's automatic mapping and writes it into his
        // folder.
        Assert.Contains($"{(int)eDeviceID.HEAD},{eDeviceID.HEAD},Head", File.ReadAllLines(Path.Combine(bob, "setting.mxbone")));
        Assert.Equal("Head", Caption(eDeviceID.HEAD));
        AssertNoScriptExceptions();
    }

    // A folder whose model.vrm holds no VRM: the same warning as import, and the loading panel closes.
    [Fact]
    public void Load_AFolderWhoseModelHoldsNoVrm_WarnsAndClosesTheLoadingPanel()
    {
        var dir = Path.Combine(Customs, "Plain");
        Directory.CreateDirectory(dir);
        // model.vrm is a plain glTF with no VRM data.
        WriteGlb(Path.Combine(dir, "model.vrm"), "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"name\":\"Box\"}]}");
        Start();
        Assert.True(Host.Click(Host.Find("UI/AvatarButton")));
        Assert.True(Host.Click(Icon("Plain").transform.Find("IconBtn").gameObject));
        Until(() => !Host.Find("AvatarMenuCanvas/LoadingPanel").activeSelf, "loading panel closed");
        Assert.Contains(warnings, w => w.StartsWith("get vrm game object failed"));
        AssertNoScriptExceptions();
    }

    // ---------- 4. mapping ----------

    [Fact]
    public void Mapping_DropdownsListBonesAndMapUniquely_RadiusAutoMappingAndClear()
    {
        Avatar(Customs, "Bob");
        Start();
        OpenAndLoad("Bob");
        // Opens the bone tab before reading dropdowns and picking bones.
        Click("Tabs/BoneTab");

        var options = Drop(eDeviceID.HIP).options.Select(o => o.text).ToList();
        // "Null" comes first, then the hierarchy with one dash per depth: Armature 0, Hips 1,
        // Spine 2, Chest 3.
        Assert.Equal(new[] { "Null", "Armature", "-Hips", "--Spine", "---Chest" }, options.Take(5));
        Assert.Equal("Hips", Caption(eDeviceID.HIP));
        // The automatic mapping puts Spine on the CHEST device.
        Assert.Equal("Spine", Caption(eDeviceID.CHEST));

        // A bone chosen for another device leaves the first one.
        PickBone(eDeviceID.HEAD, "Spine");
        Assert.Equal("Spine", Bone(Edit, eDeviceID.HEAD).name);
        Assert.Null(Bone(Edit, eDeviceID.CHEST));
        // Picking Spine for HEAD takes it from CHEST, whose dropdown falls back to option 0,
        // "Null".
        Assert.Equal(0, Drop(eDeviceID.CHEST).value);
        Assert.True(Host.Pick(Bar(eDeviceID.HEAD), "Null"));
        Assert.Null(Bone(Edit, eDeviceID.HEAD));

        // Radius: negative becomes 0.
        Assert.True(Host.Type(Bar(eDeviceID.HIP), "0.2"));
        // Radius is stored on the bone's entry in mxBonesData, found by bone name.
        Assert.Equal(0.2f, Edit.mxBonesData.Find(b => b.boneName == "Hips").fRadius);
        Assert.True(Host.Type(Bar(eDeviceID.HIP), "-1"));
        // Typing -1 makes the field show "0", and the stored radius is 0.
        Assert.Equal("0", Bar(eDeviceID.HIP).GetComponentInChildren<TMP_InputField>().text);
        Assert.Equal(0f, Edit.mxBonesData.Find(b => b.boneName == "Hips").fRadius);

        // Clear empties every device; the automatic mapping then fills them again.
        Click("BonePanel/ClearBtn");
        Assert.All(Edit.mxDeviceBones, d => Assert.Null(d.bone));
        Assert.Equal("Null", Caption(eDeviceID.HIP));
        Click("BonePanel/AutoMappingBtn");
        Assert.Equal("Head", Bone(Edit, eDeviceID.HEAD).name);
        Assert.Equal("Head", Caption(eDeviceID.HEAD));
        AssertNoScriptExceptions();
    }

    // ---------- 5. save and load a mapping ----------

    [Fact]
    public void SaveAndLoadMapping_RoundTripsMappingRootAndHandDirections()
    {
        // The RThumb line holds "x", which is not a number: loading warns "wrong hand direction
        // info", and RightThumbDiection is asserted to be Vector3.forward. The LFinger line
        // (0,1,0) is read.
        var dir = Avatar(Customs, "Bob", "version: 1\n0,ROOT,Armature\n" + (int)eDeviceID.HIP + ",HIP,Hips\n"
            + "HAND_DIRECTION,LFinger,0,1,0\nHAND_DIRECTION,RThumb,x,0,0\n");
        Start();
        OpenAndLoad("Bob");
        Assert.Equal("Armature", Edit.rootBone.name);
        Assert.Equal(Vector3.up, Edit.LeftFingerDiection);
        Assert.Equal(Vector3.forward, Edit.RightThumbDiection);
        Assert.Contains("wrong hand direction info", warnings);

        Click("Tabs/BoneTab");
        // HEAD is changed before saving, so the saved file differs from the one loaded.
        PickBone(eDeviceID.HEAD, "Neck");
        Click("BonePanel/SaveBtn");
        var file = Path.Combine(dir, "setting.mxbone");
        var lines = File.ReadAllLines(file);
        // One version line, the ROOT line, one line per device and four hand-direction lines.
        Assert.Equal(2 + MOXICFunction.MxDeviceSequences.Count + 4, lines.Length);
        Assert.StartsWith("version: ", lines[0]);
        Assert.Equal("0,ROOT,Armature", lines[1]);
        // Device lines follow the order of MxDeviceSequences, starting at index 2 after the
        // version and ROOT lines.
        Assert.Equal($"{(int)eDeviceID.HEAD},{eDeviceID.HEAD},Neck", lines[2 + MOXICFunction.MxDeviceSequences.IndexOf(eDeviceID.HEAD)]);
        // An unmapped device keeps its line, with an empty bone name.
        Assert.Equal($"{(int)eDeviceID.CHEST},{eDeviceID.CHEST},", lines[2 + MOXICFunction.MxDeviceSequences.IndexOf(eDeviceID.CHEST)]);
        // The first of the four hand lines, with six decimals.
        Assert.Equal("HAND_DIRECTION,LFinger,0.000000,1.000000,0.000000", lines[lines.Length - 4]);

        // Clears first, so the mapping checked after LoadBtn comes from the saved file.
        Click("BonePanel/ClearBtn");
        SetEnv("SFB_OPEN_FILE", file);
        Click("BonePanel/LoadBtn");
        Assert.Equal("Neck", Bone(Edit, eDeviceID.HEAD).name);
        Assert.Equal("Hips", Bone(Edit, eDeviceID.HIP).name);
        Assert.Equal("Neck", Caption(eDeviceID.HEAD));
        Assert.Equal("Armature", Edit.rootBone.name);
        Assert.Equal(Vector3.up, Edit.LeftFingerDiection);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void SaveAndLoadMapping_UnderACommaDecimalCulture_KeepsHandDirections()
    {
        // The avatar is written before the switch to de-DE, because WriteVrm formats its numbers
        // with the current culture.
        var dir = Avatar(Customs, "Bob", "version: 1\n0,ROOT,Armature\nHAND_DIRECTION,LFinger,0.5,1,0\n");
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, yet the saved file must still hold "0.500000", and
        // loading must read it back.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Start();
            OpenAndLoad("Bob");
            Assert.Equal(new Vector3(0.5f, 1, 0), Edit.LeftFingerDiection);
            Click("Tabs/BoneTab");
            Click("BonePanel/SaveBtn");
            var file = Path.Combine(dir, "setting.mxbone");
            // The hand direction is saved with a point and six decimals, whatever the culture.
            Assert.Contains("HAND_DIRECTION,LFinger,0.500000,1.000000,0.000000", File.ReadAllLines(file));
            // Zeroed, so the value checked after loading comes from the file.
            Edit.LeftFingerDiection = Vector3.zero;
            SetEnv("SFB_OPEN_FILE", file);
            Click("BonePanel/LoadBtn");
            Assert.Equal(new Vector3(0.5f, 1, 0), Edit.LeftFingerDiection);
        }
        finally { CultureInfo.CurrentCulture = culture; }
        // Runs after the culture has been put back.
        AssertNoScriptExceptions();
    }

    // ---------- 6. apply ----------

    MOXIPController OpenForPlayer(int index)
    {
        // Further players' panels show after the next-player button.
        while (!Host.Find("PlayerPanel" + index).activeSelf) scene.UIManager.playerMenu.OnClickNextPlayer();
        // The player's panel, found after the loop has shown it.
        var panel = Host.Find("PlayerPanel" + index);
        // Opening from a player's panel shows the apply panel, which the plain avatar button
        // (UI/AvatarButton) doesn't; those tests never check it.
        Assert.True(Host.Click(panel.transform.Find("EditAvatar/EditAvatarButton").gameObject));
        Assert.True(scene.MoxiManager.bindBoneMenu.gameObject.activeInHierarchy);
        Assert.True(M("ApplyPanel").activeSelf);
        // The controller that the apply step hands the avatar to.
        return (MOXIPController)scene.Manager.GetMxControllers()[index];
    }

    [Fact]
    public void Apply_RefusesUnmappedBodyBones_ThenHandsTheLoadedAvatarToThePlayer_PlacedNamedAndTagged()
    {
        var dir = Avatar(Customs, "Hero");
        // NoFeet has no Foot bones, so applying it must be refused.
        Avatar(Customs, "NoFeet", feet: false);
        Start();
        // The model's x position is derived from this count.
        int players = scene.Manager.GetMxControllers().Count;

        var player = OpenForPlayer(1);
        Assert.True(Host.Click(Icon("NoFeet").transform.Find("IconBtn").gameObject));
        Until(() => Label == "NoFeet", "load NoFeet");
        // The refusal shows MessageBox(Bone), and the menu stays open.
        Click("ApplyPanel/ApplyBtn");
        Assert.NotNull(Host.Find("MessageBox(Bone)"));
        Assert.True(scene.MoxiManager.bindBoneMenu.gameObject.activeSelf);

        Assert.True(Host.Click(Icon("Hero").transform.Find("IconBtn").gameObject));
        Until(() => Label == "Hero", "load Hero");
        // Hero had no setting.mxbone; loading wrote its automatic mapping.
        Assert.True(File.Exists(Path.Combine(dir, "setting.mxbone")));
        // Taken before applying, to check that this same object goes to the player.
        var model = Edit.gameObject;
        Click("ApplyPanel/ApplyBtn");
        Host.Step();

        Assert.False(scene.MoxiManager.bindBoneMenu.gameObject.activeSelf);
        Assert.Same(model.GetComponent<Animator>(), player.mxTargetAvatar);
        // After the handover the model keeps its Animator but no longer has a MOXIPController.
        Assert.Null(model.GetComponent<MOXIPController>());
        Assert.Equal("Hero", model.name);
        // Derived from the player count, not from the player index; e.g. with 2 players,
        // (2-1)*1.5*0.5-1.5 = -0.75.
        Assert.Equal((players - 1) * 1.5f * 0.5f - 1.5f, model.transform.position.x, 4);
        Assert.Equal("Head", Bone(player, eDeviceID.HEAD).name);
        var tag = player.GetComponent<MOXIUIPlayerTitle>().playerInfoText;
        // The tag shows the avatar name first, then a "Channel : " line.
        Assert.StartsWith("Hero\nChannel : ", tag.text);
        // The tag hangs 0.4 above the head bone's height (1.47 in WriteVrm).
        Assert.Equal(1.87f, tag.transform.position.y, 3);
        // The model's bones are moved to the Player layer.
        Assert.Equal(LayerMask.NameToLayer("Player"), model.transform.Find("Armature/Hips").gameObject.layer);
        Assert.Equal(~(1 << LayerMask.NameToLayer("UI") | 1 << LayerMask.NameToLayer("Default")), scene.MainCamera.cullingMask);
        AssertNoScriptExceptions();
    }

    [Fact]
    public void EditingAPlayersAvatar_KeepsBoneListsAligned_AndApplyMovesTheEditedMappingToThePlayersModel()
    {
        // A file in which every device is listed with no bone, so nothing is mapped until the
        // automatic mapping is clicked.
        Avatar(Customs, "Hero", "version: 1\n0,ROOT,Armature\n" + string.Join("\n", MOXICFunction.MxDeviceSequences.Select(d => $"{(int)d},{d},")) + "\n");
        Start();
        var player = OpenForPlayer(0);
        Assert.True(Host.Click(Icon("Hero").transform.Find("IconBtn").gameObject));
        Until(() => Label == "Hero", "load Hero");
        Click("Tabs/BoneTab");
        Click("BonePanel/AutoMappingBtn");
        Click("ApplyPanel/ApplyBtn");
        Host.Step();
        // The player's model, kept to check later that the edit copy doesn't replace it.
        var model = player.mxTargetAvatar.gameObject;
        Assert.Equal("Armature", player.rootBone.name);

        // Reopening for the same player hides that model and edits a copy named SyvevoEditAvatar.
        OpenForPlayer(0);
        Assert.False(model.activeSelf);
        Assert.Equal("SyvevoEditAvatar", Edit.name);
        // In the copy, each bone entry's transform has the entry's bone name, so the lists stay
        // aligned.
        Assert.All(Edit.mxBonesData, b => Assert.Equal(b.boneName, b.trBone.name));
        Click("Tabs/BoneTab");
        PickBone(eDeviceID.HEAD, "Neck");
        Click("ApplyPanel/ApplyBtn");
        Host.Step();

        // After applying, the player's own model shows again, and the copy is gone.
        Assert.True(model.activeSelf);
        Assert.Null(Host.Find("SyvevoEditAvatar"));
        // The edited HEAD mapping now points into the player's model, not into the copy.
        Assert.Same(model.transform.Find("Armature/Hips/Spine/Chest/Neck"), Bone(player, eDeviceID.HEAD));
        AssertNoScriptExceptions();
    }

    [Fact]
    public void UpTrace_FillsTheTwoPrecedingFingerDevicesFromParentAndGrandparent()
    {
        Avatar(Customs, "Hero");
        Start();
        // Gloves are turned on for player 0 before the menu opens for that player.
        scene.Manager.GetMxControllers()[0].mxBeUseGloves = true;
        OpenForPlayer(0);
        Assert.True(Host.Click(Icon("Hero").transform.Find("IconBtn").gameObject));
        Until(() => Label == "Hero", "load Hero");
        Click("Tabs/BoneTab");
        Click("BonePanel/ClearBtn");
        // After Clear, only LEFT_MIDDLE_2 is mapped: to the third joint, L_Middle3.
        PickBone(eDeviceID.LEFT_MIDDLE_2, "L_Middle3");

        Assert.True(Host.Click(Bar(eDeviceID.LEFT_MIDDLE_2).transform.Find("UpTrace/UpTraceBtn").gameObject));
        // UpTrace fills the device before with the bone's parent (L_Middle2) and the one before
        // that with its grandparent (L_Middle1).
        Assert.Equal("L_Middle2", Bone(Edit, eDeviceID.LEFT_MIDDLE_1).name);
        Assert.Equal("L_Middle1", Bone(Edit, eDeviceID.LEFT_MIDDLE_0).name);
        Assert.Equal("L_Middle2", Shown(eDeviceID.LEFT_MIDDLE_1));
        Assert.Equal("L_Middle1", Shown(eDeviceID.LEFT_MIDDLE_0));
        // The up-trace button is not active on the HIP bar.
        Assert.False(Bar(eDeviceID.HIP).transform.Find("UpTrace/UpTraceBtn").gameObject.activeSelf);
        AssertNoScriptExceptions();
    }
}
