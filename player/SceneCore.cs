using System.Collections.Generic;
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// The core of the scene: camera, SYVEVOManager with its controller template, MOXIPManager, the info
    /// texts, the hidden hotkeys, the FPS counter, the debug view, the firmware download manager and the
    /// joint exporter over a placeholder joint tree. Art is blank: cubes without meshes, texts without fonts.
    /// </summary>
    public partial class Scene
    {
        public Camera MainCamera;
        public SYVEVOManager Manager;
        /// <summary>The controller template (first child of the manager): MOXIPController, SYVEVOVmcSender, SYVEVOGlovesController, MOXIUIPlayerTitle.</summary>
        public GameObject ControllerTemplate;
        public MOXIPManager MoxiManager;

        partial void BuildCore()
        {
            // Main camera, looking at the players from the front.
            var cam = Root("Main Camera");
            cam.transform.position = new Vector3(0f, 1.2f, 4f);
            cam.transform.rotation = Quaternion.LookRotation(Vector3.back);
            MainCamera = cam.AddComponent<Camera>();

            var ground = Root("Ground");
            var groundRenderer = ground.AddComponent<MeshRenderer>();

            // SYVEVOManager: reads SYVEVOConfig.ini / SYVEVO_P<n>.ini in Awake, instantiates the template per player.
            var managerGo = Root("SYVEVOManager");
            ControllerTemplate = BuildControllerTemplate();
            Manager = managerGo.AddComponent<SYVEVOManager>();
            Manager.syvevoControllerSource = ControllerTemplate;

            var moxiGo = Root("MOXIPManager");
            MoxiManager = moxiGo.AddComponent<MOXIPManager>();
            MoxiManager.manager = Manager;
            MoxiManager.mainCamera = MainCamera;
            // SYVEVO_UDP_PORT moves the receiver's UDP port (10100 in the scene) so that concurrent runs on one machine don't collide.
            string udpPort = System.Environment.GetEnvironmentVariable("SYVEVO_UDP_PORT");
            if (!string.IsNullOrEmpty(udpPort))
            {
                var addrField = typeof(MOXIPManager).GetField("addr", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                object addr = addrField.GetValue(MoxiManager);
                Set(addr, "udpStartPort", int.Parse(udpPort));
                Set(MoxiManager, "addr", addr);
            }

            // Info texts: FPS, foot constraint, robot/freeze.
            var canvas = Root("Canvas");
            canvas.AddComponent<RectTransform>();
            var info = Child(canvas, "InfoText", true, true);
            var infoText = info.AddComponent<SYVEVOCommonInfoText>();
            infoText.fpsText = Text(info, "FPSText", "FPS : ");
            infoText.fcText = Text(info, "FCText", "Foot Constraint : Off");
            infoText.rbText = Text(info, "RobotText", "Robot:Off - Freeze:Off");

            Root("SYVEVODeveloperCheck").AddComponent<SYVEVODeveloperCheck>();
            Root("FPSCounter").AddComponent<FPSCounter>();

            BuildDebugView(groundRenderer);

            Root("MOXIFWUpdateManager").AddComponent<MOXIFWUpdateManager>();

            BuildExportJoints();
        }

        /// <summary>
        /// The player template, a prefab the manager instantiates under itself per player (MOXIPManager looks
        /// players up among the manager's active children). The VRM hand comes first: a left and a right hand, each with five
        /// three-joint fingers in thumb-to-little order (the gloves controller pairs them with its bone list
        /// by that order).
        /// </summary>
        GameObject BuildControllerTemplate()
        {
            var template = Prefab("SYVEVOController");

            var hand = Child(template, "VrmHand");
            var handObjects = hand.AddComponent<VrmHandObjects>();
            handObjects.leftHandTr = BuildHand(hand, "LeftHand", -1f);
            handObjects.rightHandTr = BuildHand(hand, "RightHand", 1f);

            var title = Text(template, "PlayerTitle");

            template.AddComponent<MOXIPController>();
            template.AddComponent<SYVEVOVmcSender>();
            var gloves = template.AddComponent<SYVEVOGlovesController>();
            gloves.vrmHand = hand.transform;
            var playerTitle = template.AddComponent<MOXIUIPlayerTitle>();
            playerTitle.playerInfoText = title;
            playerTitle.mainCameraTransform = MainCamera.transform;
            return template;
        }

        static Transform BuildHand(GameObject parent, string name, float side)
        {
            var hand = Child(parent, name);
            hand.transform.localPosition = new Vector3(0.7f * side, 1.4f, 0f);
            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
            for (int f = 0; f < fingers.Length; f++)
            {
                Transform joint = hand.transform;
                for (int j = 1; j <= 3; j++)
                {
                    var go = Child(joint.gameObject, name + fingers[f] + j);
                    go.transform.localPosition = j == 1
                        ? new Vector3(0.08f * side, 0f, 0.04f - 0.02f * f)
                        : new Vector3(0.03f * side, 0f, 0f);
                    joint = go.transform;
                }
            }
            return hand.transform;
        }

        /// <summary>
        /// Debug view (hidden until six quick F6): its canvas (a root created before it, so its Awake can
        /// hide it), its camera, the bone prefabs and two data charts with three lines each.
        /// </summary>
        void BuildDebugView(MeshRenderer groundRenderer)
        {
            var jointPrefab = Prefab("BoneJoint");
            jointPrefab.AddComponent<MeshRenderer>();
            var bonePrefab = Prefab("Bone");
            bonePrefab.AddComponent<MeshRenderer>();

            var debugCanvas = Root("DebugCanvas");
            debugCanvas.AddComponent<RectTransform>();
            var channelInput = Input(debugCanvas, "DebugChannelInput", "-1");
            var textInfo = Dropdown(debugCanvas, "TextInfoDropdown");
            var contactRoot = Child(debugCanvas, "ContactInfo", true, true);
            var contacts = new TMP_Text[4];
            for (int i = 0; i < contacts.Length; i++) contacts[i] = Text(contactRoot, "Contact" + i);
            var chair = Text(contactRoot, "ChairHeight", "Chair Height : ");
            var chartToggle = Toggle(debugCanvas, "DataChartToggle");
            var chartRoot = Child(debugCanvas, "DataCharts", true, true);
            var charts = new List<SYVEVODebugDataChart>();
            for (int i = 0; i < 2; i++) charts.Add(BuildChart(chartRoot, "Chart" + i, new Vector3(1000f, 200f + 250f * i, 0f)));

            var debugGo = Root("SYVEVODebugInformation");
            var camGo = Child(debugGo, "DebugCamera");
            var debugCamera = camGo.AddComponent<Camera>();
            var bones = Child(debugGo, "Bones");
            var debugInfo = debugGo.AddComponent<SYVEVODebugInformation>();
            debugInfo.contactsText = contacts;
            debugInfo.chairText = chair;
            debugInfo.groundRenderer = groundRenderer;
            debugInfo.boneJointPrefab = jointPrefab;
            debugInfo.bonePrefab = bonePrefab;
            debugInfo.bonesRoot = bones.transform;
            debugInfo.mainCamera = MainCamera;
            debugInfo.debugCamera = debugCamera;
            debugInfo.debugCanvas = debugCanvas;
            debugInfo.textInfoDropdown = textInfo;
            debugInfo.textContactRoot = contactRoot;
            debugInfo.dataChartToggle = chartToggle;
            debugInfo.dataChartRoot = chartRoot;
            debugInfo.dataChartGPs = charts;
            debugInfo.debugChannelInput = channelInput;
        }

        /// <summary>
        /// One chart group: device and data dropdowns, a scale field and the chart (shown once a device is
        /// chosen) whose line root sits at <paramref name="at"/>; pointer enter/exit on the chart drive the hover.
        /// </summary>
        static SYVEVODebugDataChart BuildChart(GameObject parent, string name, Vector3 at)
        {
            var group = Child(parent, name, true, true);
            var ui = new SYVEVODebugInformation.CDebugChart();
            ui.deviceOptions = Dropdown(group, "DeviceDropdown");
            ui.dataOptions = Dropdown(group, "DataDropdown");
            ui.dataScaleInput = Input(group, "DataScaleInput");
            ui.dataChart = Child(group, "Chart", true, true);
            var lineRoot = Child(ui.dataChart, "LineRoot", true, true);
            lineRoot.transform.position = at;
            ui.dataChartX = Add<UGUILine>(lineRoot, "LineX");
            ui.dataChartY = Add<UGUILine>(lineRoot, "LineY");
            ui.dataChartZ = Add<UGUILine>(lineRoot, "LineZ");
            ui.dataChartX.color = Color.red;
            ui.dataChartY.color = Color.green;
            var hover = Child(lineRoot, "HoverLine", true, true);

            var chart = group.AddComponent<SYVEVODebugDataChart>();
            chart.maxLinePoint = 150;
            chart.xDelta = 2f;
            chart.lineRootRect = (RectTransform)lineRoot.transform;
            chart.hoverLine = (RectTransform)hover.transform;
            chart.hoverTextX = Text(hover, "HoverX");
            chart.hoverTextY = Text(hover, "HoverY");
            chart.hoverTextZ = Text(hover, "HoverZ");
            chart.uiObjects = ui;

            var pointer = SYVEVOEventTriggerListener.Get(ui.dataChart);
            pointer.onEnter += go => chart.OnPointerEnterChart();
            pointer.onExit += go => chart.OnPointerLeaveChart();
            return chart;
        }

        /// <summary>
        /// The joint exporter (Space) over a placeholder robot: joints are the objects whose names hold
        /// "joint", each with one small mesh (a tetrahedron) below it.
        /// </summary>
        void BuildExportJoints()
        {
            var root = Root("ExportJoints");
            var robot = Child(root, "Robot");
            var body = Joint(robot, "body_joint_main", new Vector3(0f, 1f, 0f), Quaternion.identity);
            Joint(body, "arm_joint_left", new Vector3(-0.2f, 0.3f, 0f), Quaternion.Euler(0f, 0f, 90f));
            Joint(body, "arm_joint_right", new Vector3(0.2f, 0.3f, 0f), Quaternion.Euler(0f, 0f, -90f));

            var exporter = root.AddComponent<ExportJoints>();
            exporter.startJoint = robot.transform;
            exporter.mxCtrl = ControllerTemplate.GetComponent<MOXIPController>();
        }

        static GameObject Joint(GameObject parent, string name, Vector3 position, Quaternion rotation)
        {
            var joint = Child(parent, name);
            joint.transform.localPosition = position;
            joint.transform.localRotation = rotation;
            var model = Child(joint, name.Replace("joint", "mesh"));
            model.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            var mesh = new Mesh();
            mesh.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0f, 0f), new Vector3(0f, 0.1f, 0f), new Vector3(0f, 0f, 0.1f) };
            mesh.triangles = new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 };
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>();
            return joint;
        }
    }
}
