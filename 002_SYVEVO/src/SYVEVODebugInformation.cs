/*
 * Drives an in-scene debug view for one SYVEVO avatar. Each LateUpdate picks the controller for
 * the chosen channel and reads status, zero levels, chair height, floor state and contact joints
 * from MOXICFunction under the manager's lock. It then pushes a new frame of per-device sensor
 * data into a 300-slot history and redraws the line charts, contact text, ground tint and a pooled
 * set of joint and bone markers. The recorder (UpdateDebugData) and the chart code
 * (UpdateDataCharts) share that history, with index 0 newest. InitializeData must run before any
 * frame is recorded; dropdown and input handlers only change fields the next LateUpdate reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SYVEVO;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

public class SYVEVODebugInformation : MonoBehaviour
{
	/// <summary>
	/// Chart views. Values 0 up to NUMBER_TYPE become the data dropdown entries in this order, and
	/// NUMBER_TYPE is only the count. NONE is appended last, so its index is NUMBER_TYPE (4).
	/// </summary>
	public enum eDebugChartData 
	{
		NONE = -1,
		GRAVITY = 0,
		ACCEL,
		ACCEL_LEN,
		SLIDE,
		NUMBER_TYPE
	}

	/// <summary>
	/// Integers returned by MOXICFunction.MxCGetGait are compared with these values. SWING colours
	/// a foot's accel-length point red, POSSIBLE_STAND yellow, and any other value white.
	/// </summary>
	public enum eDebugGaitType
	{
		NONE = -1,
		NO_TYPE = 0,
		SYVEVO_GAIT_TYPE_STAND = 1,
		SYVEVO_GAIT_TYPE_POSSIBLE_STAND = 2,
		SYVEVO_GAIT_TYPE_SWING = 3,
	}
	/// <summary>
	/// NUMBER_TYPE is 1, so the text-info dropdown holds CONTACT_INFO at index 0 and a trailing
	/// "Disable" entry at index 1.
	/// </summary>
	public enum eDebugTextInfo
	{
		NONE = -1,
		CONTACT_INFO,
		NUMBER_TYPE
	}

	/// <summary>
	/// Inspector-set UI references for one chart. The dropdown handlers write currentDeviceID and
	/// currentChartType, and UpdateDataCharts reads them every frame.
	/// </summary>
	[System.Serializable]
	public class CDebugChart
	{
		public TMP_Dropdown deviceOptions;
		public TMP_Dropdown dataOptions;
		public GameObject dataChart;
		public SYVEVO.UGUILine dataChartX;
		public SYVEVO.UGUILine dataChartY;
		public SYVEVO.UGUILine dataChartZ;
		public TMP_InputField dataScaleInput;

		public eDeviceID currentDeviceID;
		public eDebugChartData currentChartType;
	}

	/// <summary>
	/// One pooled joint marker and bone segment; radius holds the joint radius applied last.
	/// </summary>
	public class CDebugBone
	{
		public float radius = 0.0f;
		public Renderer boneJointRenderer;
		public Renderer boneRenderer;
	}

	public class CDebugData
	{
		/// <summary>
		/// Filled by MxCGetDeviceRawData. Charts read indices 0 to 2 as the ACCEL view and 3 to 5
		/// as the GRAVITY view.
		/// </summary>
		public float[] rawData;
		public float[] quat;
		public float[] gravityCenterPos;
		public float[] gravityCenterVel;
		/// <summary>
		/// Euclidean length of rawData[0..2], computed in UpdateDebugData.
		/// </summary>
		public float accelLen;
		public Color gaitTypeColor;
		/// <summary>
		/// 256 slots; only indices 101 to 103 are charted, as the SLIDE view.
		/// </summary>
		public float[] otherData;
	}

	public class CDebugFrameData
	{
		/// <summary>
		/// One entry per device id from 1 to DEVICE_SYVEVO_RIGHTFOOT, created once in
		/// InitializeData and reused whenever the frame is recycled.
		/// </summary>
		public Dictionary<eDeviceID, CDebugData> debugDevice;
		public int iFrame;
	}

	/// <summary>
	/// What a chart last drew, so UpdateDataCharts can skip rebuilding points when nothing changed.
	/// </summary>
	public class CDebugLastSetting
	{
		public eDeviceID eLastDebugDevice;
		public eDebugChartData eLastDebugChart;
		public float fLastDataScale;
	}

	/// <summary>
	/// Set in Awake; with several instances, the last one awakened is kept.
	/// </summary>
	public static SYVEVODebugInformation instance;

	SYVEVOController _mxCtrl;

	public TMP_Text[] contactsText;
	public TMP_Text chairText;
	public Renderer groundRenderer;
	public UnityEngine.Object boneJointPrefab, bonePrefab;
	public Transform bonesRoot;

	/// <summary>
	/// Output buffers for MxCGetContactJoints, sized to the 4 contacts requested and read back in
	/// LateUpdate.
	/// </summary>
	int[] idArray = new int[4];
	float[] heightArray = new float[4];
	float[] valueArray = new float[4];
	/// <summary>
	/// Channel to debug. Values below -2 clear the controller, and any other value is passed to
	/// SYVEVOManager.GetSYVEVOController.
	/// </summary>
	int debugChannelID = -1;
	List<CDebugBone> boneObjects = new List<CDebugBone>();
	public Camera mainCamera;
	public Camera debugCamera;
	public GameObject debugCanvas;

	public TMP_Dropdown textInfoDropdown;
	public GameObject textContactRoot;
	public bool beShowChart = false;
	public Toggle dataChartToggle;
	public GameObject dataChartRoot;
	public List<SYVEVODebugDataChart> dataChartGPs;
	public List<CDebugLastSetting> dataChartLastSettings;
	public TMP_InputField debugChannelInput;

	/// <summary>
	/// Keyed by chart index; they hold each chart's initial dropdown selections.
	/// </summary>
	Dictionary<int, int> dataChartSelectedDevice;
	Dictionary<int, int> dataChartSelectedDataType;

	Color redColorAlpha = new Color(1f, 0f, 0f, 0.5f);
	Color oriGroundColor;
	GUIStyle labelStyle = new GUIStyle();
	/// <summary>
	/// Frame history of length maxDebugFrame; index 0 is the newest frame and the last index the
	/// oldest.
	/// </summary>
	CDebugFrameData[] debugFrameA;
	/// <summary>
	/// Joint ids in contact this frame, with -1 for an empty slot; bones whose id is listed are
	/// drawn yellow.
	/// </summary>
	List<int> currentContactA = new List<int>();
	/// <summary>
	/// History length; charts draw at most this many points even when a chart allows more.
	/// </summary>
	int maxDebugFrame = 300;
	
    /// <summary>
    /// Zero levels read each frame; their reciprocals normalise accel length in the charts.
    /// </summary>
    float avatarHipAccZeroLevel;
    float avatarFootAccZeroLevel;
	/// <summary>
	/// Frame counter last seen for a negative channel, used to tell whether a new frame arrived.
	/// </summary>
	int lastDebugFrameCounter = -1;
	bool bInitialized = false;
	/// <summary>
	/// Only stored and reported through the two accessors below.
	/// </summary>
	bool bRecordNetworkRaw = false;

	/// <summary>
	/// Device dropdown order: index 0 LEFTHAND, 1 LEFTFOOT, 2 RIGHTFOOT, 3 HIP.
	/// </summary>
	List<eDeviceID> dataChartDevices;

	public void EnableRecordNetworkData(bool bEnable)
	{
		bRecordNetworkRaw = bEnable;
	}

	public bool IsRecordNetworkData()
	{
		return bRecordNetworkRaw;
	}

	/// <summary>
	/// Hides the debug canvas, camera and this object right away, so the view stays off until
	/// EnableDebug(true).
	/// </summary>
	void Awake()
	{
		instance = this;
		EnableDebug(false);				
	}

	void InitializeData()
	{
		// Guarded so listeners are added and buffers built only once, although OnEnable fires on
		// each activation.
		if (bInitialized)
		{
			return;
		}

		bInitialized = true;

		// Every slot and every device entry is allocated here, so UpdateDebugData can recycle
		// frames without allocating.
		debugFrameA = new CDebugFrameData[maxDebugFrame];

		for (int i = 0; i < maxDebugFrame; ++i)
		{
			CDebugFrameData debugData = new CDebugFrameData();
			debugData.debugDevice = new Dictionary<eDeviceID, CDebugData>();
			debugData.iFrame = -1;
			for (int k = 1; k <= (int)eDeviceID.DEVICE_SYVEVO_RIGHTFOOT; k++)
			{
				CDebugData freshData = new CDebugData();
				freshData.rawData = new float[9];
				freshData.quat = new float[4];
				freshData.gravityCenterPos = new float[3];
				freshData.gravityCenterVel = new float[3];
				freshData.otherData = new float[256];
				debugData.debugDevice.Add((eDeviceID)k, freshData);

			}
			debugFrameA[i] = debugData;
		}

		// The channel field starts at -1 to match debugChannelID; edits are parsed in
		// OnChannelInputEndEdit.
		debugChannelInput.text = "-1";
		debugChannelInput.onEndEdit.AddListener(OnChannelInputEndEdit);
		List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
		int iMaxType = (int)eDebugTextInfo.NUMBER_TYPE;
		for (int i = 0; i < iMaxType; ++i)
		{
			eDebugTextInfo eInfo = (eDebugTextInfo)i;
			string typeName = eInfo.ToString();
			
			options.Add(new TMP_Dropdown.OptionData(typeName));
		}
		// Options are CONTACT_INFO then Disable; index 0 shows contact text.
		options.Add(new TMP_Dropdown.OptionData("Disable"));
		textInfoDropdown.options = options;
		textInfoDropdown.value = 0;
		textInfoDropdown.RefreshShownValue();
		textInfoDropdown.onValueChanged.AddListener(OnTextInfoDropdownChanged);



		dataChartDevices = new List<eDeviceID>();
		dataChartDevices.Add(eDeviceID.DEVICE_SYVEVO_LEFTHAND);
		dataChartDevices.Add(eDeviceID.DEVICE_SYVEVO_LEFTFOOT);
		dataChartDevices.Add(eDeviceID.DEVICE_SYVEVO_RIGHTFOOT);
		dataChartDevices.Add(eDeviceID.DEVICE_SYVEVO_HIP);

		List<TMP_Dropdown.OptionData> deviceOps = new List<TMP_Dropdown.OptionData>();
		for (int i = 0; i < dataChartDevices.Count; ++i)
		{
			TMP_Dropdown.OptionData option = new TMP_Dropdown.OptionData();
			option.text = dataChartDevices[i].ToString();
			deviceOps.Add(option);
		}

		List<TMP_Dropdown.OptionData> dataOps = new List<TMP_Dropdown.OptionData>();
		for (int i = 0; i < (int)eDebugChartData.NUMBER_TYPE; ++i)
		{
			TMP_Dropdown.OptionData option = new TMP_Dropdown.OptionData();
			eDebugChartData dataType = (eDebugChartData)i;
			option.text = dataType.ToString();
			dataOps.Add(option);
		}

		//option to be none
		{
			TMP_Dropdown.OptionData option = new TMP_Dropdown.OptionData();
			option.text = eDebugChartData.NONE.ToString();
			dataOps.Add(option);
		}

		dataChartLastSettings = new List<CDebugLastSetting>();

		if (dataChartGPs != null)
		{
			dataChartSelectedDevice = new Dictionary<int, int>();
			dataChartSelectedDataType = new Dictionary<int, int>();

			int lastDeviceID = 0;
			int lastDataType = 0;
			for (int i = 0; i < dataChartGPs.Count; ++i)
			{
				SYVEVODebugDataChart gp = dataChartGPs[i];
				//init setup
				CDebugChart chartGp = gp.uiObjects;
				chartGp.currentDeviceID = (eDeviceID)0;

				// Both dropdowns of every chart share the option lists built above.
				chartGp.dataOptions.options = dataOps;
				chartGp.deviceOptions.options = deviceOps;
				// The initial selection is the last entry of each list: NONE for data and HIP for
				// device.
				lastDeviceID = chartGp.deviceOptions.options.Count-1;
				lastDataType = chartGp.dataOptions.options.Count-1;

				// Values are set before the listeners are added, so neither handler runs for this
				// initial selection and the chart stays hidden.
				chartGp.dataOptions.value =  lastDataType;
				chartGp.deviceOptions.value = lastDeviceID;

				// The lambda captures chartGp, which is declared inside the loop, so each chart's
				// handler targets its own chart.
				chartGp.dataOptions.onValueChanged.AddListener((int v)=>
				{
					OnChartDataDpChanged(chartGp, v);
				});
				chartGp.deviceOptions.onValueChanged.AddListener((int v)=>
				{
					OnChartDeviceDpChanged(chartGp, v);
				});
				dataChartSelectedDevice.Add(i, lastDeviceID);
				dataChartSelectedDataType.Add(i, lastDataType);

				chartGp.dataChartX.pointWidth = 3.0f;
				chartGp.dataChartY.pointWidth = 3.0f;
				chartGp.dataChartZ.pointWidth = 3.0f;
				chartGp.dataChart.gameObject.SetActive(false);

				// Starts with NONE and scale 10. Once a chart with another type is shown, its
				// first frame counts as a change, so it redraws and sets line colours and
				// visibility.
				CDebugLastSetting lastSetting = new CDebugLastSetting();
				lastSetting.eLastDebugChart = eDebugChartData.NONE;
				lastSetting.eLastDebugDevice = (eDeviceID)0;
				lastSetting.fLastDataScale = 10.0f;
				dataChartLastSettings.Add(lastSetting);
			}
		}

		// Applies the serialized beShowChart to the toggle and root before the toggle listener is
		// attached.
		dataChartToggle.isOn = beShowChart;
		ShowDataChart(beShowChart);
		dataChartToggle.onValueChanged.AddListener(onShowChartToggleChanged);
	}

	/// <summary>
	/// For each visible chart, updates the hover readout for gp.hoverFrame. When new data arrived
	/// or the device, type or scale changed, it rewrites up to iLines points from the history.
	/// </summary>
	void UpdateDataCharts(bool bDataUpdated)
	{
		int iDataCharts = dataChartGPs.Count;
		CDebugData cData;
		CDebugLastSetting lastSetting;
		SYVEVODebugDataChart gp;
		// A zero level below 0.0001 is replaced by 1 to avoid dividing by zero. For example, a hip
		// level of 0.5 gives a factor of 2, while 0 gives 1.
		float oneOverHipZero = avatarHipAccZeroLevel;
		if (avatarHipAccZeroLevel < 0.0001f)
		{
			oneOverHipZero = 1.0f;
		}
		float oneOverHipZeroLevel = 1.0f / oneOverHipZero;

		float oneOverFootZero = avatarFootAccZeroLevel;
		if (avatarFootAccZeroLevel < 0.0001f)
		{
			oneOverFootZero = 1.0f;
		}
		float oneOverFootZeroLevel = 1.0f / oneOverFootZero;

		float fAccelScale = 1.0f;

		for (int id = 0; id < iDataCharts; ++id)
		{
			lastSetting = dataChartLastSettings[id];
			gp = dataChartGPs[id];
			// Hidden charts are skipped, and their last settings stay as they were.
			if (!gp.uiObjects.dataChart.gameObject.activeSelf)
			{
				continue;
			}

			CDebugChart chartGp = gp.uiObjects;
			UGUILine lineX = chartGp.dataChartX;
			UGUILine lineY = chartGp.dataChartY;
			UGUILine lineZ = chartGp.dataChartZ;
			
			eDeviceID currentDeviceID = gp.uiObjects.currentDeviceID;
			eDebugChartData currentChartType = gp.uiObjects.currentChartType;

			float currentScale = gp.dataScale;

			// A negative hoverFrame hides the readout. Otherwise it is used directly as a history
			// index, so it has to be below maxDebugFrame. A NONE chart type leaves the readout as
			// it was.
			if (gp.hoverFrame < 0)
			{
				gp.ShowHoverInfo(false);
			}
			else if (currentChartType == eDebugChartData.ACCEL) 
			{
				gp.ShowHoverInfo(true, true, true, true);
				cData = debugFrameA[(int)(gp.hoverFrame)].debugDevice[currentDeviceID]; 
				gp.UpdateHoverTextX("X:", cData.rawData[0]);
				gp.UpdateHoverTextY("Y:", cData.rawData[1]);
				gp.UpdateHoverTextZ("Z:", cData.rawData[2]);
				
			}
			else if (currentChartType == eDebugChartData.GRAVITY) 
			{
				gp.ShowHoverInfo(true, true, true, true);
				cData = debugFrameA[(int)(gp.hoverFrame)].debugDevice[currentDeviceID]; 
				gp.UpdateHoverTextX("X:", cData.rawData[3]);
				gp.UpdateHoverTextY("Y:", cData.rawData[4]);
				gp.UpdateHoverTextZ("Z:", cData.rawData[5]);
				
			}            
           else if (currentChartType == eDebugChartData.ACCEL_LEN) 
			{
				gp.ShowHoverInfo(true, true, false, false);
				cData = debugFrameA[(int)(gp.hoverFrame)].debugDevice[currentDeviceID]; 
				gp.UpdateHoverTextX("", cData.accelLen); 
				
			}

            else if (currentChartType == eDebugChartData.SLIDE) 
			{
				gp.ShowHoverInfo(true, true, true, true);
				cData = debugFrameA[(int)(gp.hoverFrame)].debugDevice[currentDeviceID]; 
				gp.UpdateHoverTextX("X:", cData.otherData[101]);
				gp.UpdateHoverTextY("Y:", cData.otherData[102]);
				gp.UpdateHoverTextZ("Z:", cData.otherData[103]);
				
			}

			// Devices outside 1..DEVICE_SYVEVO_RIGHTFOOT have no history entry and are not drawn.
			// This includes the initial (eDeviceID)0.
			if(debugFrameA[0].debugDevice.ContainsKey(currentDeviceID))
			{
				// Only the left hand is normalised by the hip zero level; every other device uses
				// the foot zero level.
				if (currentDeviceID == eDeviceID.DEVICE_SYVEVO_LEFTHAND)    
				{
					fAccelScale = oneOverHipZeroLevel;
				}
				else
				{
					fAccelScale = oneOverFootZeroLevel;
				}

				if (bDataUpdated 
					|| lastSetting.eLastDebugDevice != currentDeviceID 
					|| lastSetting.eLastDebugChart != currentChartType 
					|| lastSetting.fLastDataScale != currentScale)
				{
					// iLines is the smaller of the chart's point capacity and the history length;
					// the line point arrays must hold at least that many entries.
					int iLines = gp.maxLinePoint < maxDebugFrame ? gp.maxLinePoint : maxDebugFrame;
					float xDelta = gp.xDelta;

					
					if (currentChartType == eDebugChartData.ACCEL) 
					{
						// Colours and line visibility change only when the chart type changes,
						// since the last type is cached.
						if (lastSetting.eLastDebugChart != currentChartType)
						{
							lineZ.color = Color.blue;
							lineX.enabled = true;
							lineY.enabled = true;
							lineZ.enabled =true;
						}
						for (int i = 0; i < iLines; ++i)
						{
							cData = debugFrameA[(int)(i)].debugDevice[currentDeviceID];
							{
								// The newest sample sits at x = 0 and older ones further left:
								// with xDelta 2, frame 10 lands at x = -20.
								float yDelta = -xDelta * i;
								lineX.points[i].x = yDelta;
								lineX.points[i].y = cData.rawData[0] * currentScale;
								
								lineY.points[i].x = yDelta;
								lineY.points[i].y = cData.rawData[1] * currentScale;
								
								lineZ.pointColors[i] = Color.white;
								lineZ.points[i].x = yDelta;
								lineZ.points[i].y = cData.rawData[2] * currentScale;
							}
						}

						lineX.SetVerticesDirty();
						lineY.SetVerticesDirty();
						lineZ.SetVerticesDirty();
					}
					else if (currentChartType == eDebugChartData.GRAVITY) 
					{
						if (lastSetting.eLastDebugChart != currentChartType)
						{
							lineZ.color = Color.blue;
							lineX.enabled = true;
							lineY.enabled = true;
							lineZ.enabled =true;
						}
						for (int i = 0; i < iLines; ++i)
						{
							cData = debugFrameA[(int)(i)].debugDevice[currentDeviceID];
							{
								float yDelta = -xDelta * i;
								lineX.points[i].x = yDelta;
								lineX.points[i].y = cData.rawData[3] * currentScale;
								lineY.points[i].x = yDelta;
								lineY.points[i].y = cData.rawData[4] * currentScale;
								
								lineZ.pointColors[i] = Color.white;
								lineZ.points[i].x = yDelta;
								lineZ.points[i].y = cData.rawData[5] * currentScale;
							}
						}

						lineX.SetVerticesDirty();
						lineY.SetVerticesDirty();
						lineZ.SetVerticesDirty();
					}
					else if (currentChartType == eDebugChartData.ACCEL_LEN)
					{
						// Accel length is a single series, so only the Z line is shown.
						if (lastSetting.eLastDebugChart != currentChartType)
						{
							lineZ.color = Color.blue;
							lineX.enabled = false;
							lineY.enabled = false;
							lineZ.enabled =true;
						}
						for (int i = 0; i < iLines; ++i)
						{
							cData = debugFrameA[(int)(i)].debugDevice[currentDeviceID];
							{
								float yDelta = -xDelta * i;
							
								// Each point takes the gait colour recorded for that frame.
								lineZ.pointColors[i] = cData.gaitTypeColor;
								lineZ.points[i].x = yDelta;
								// y = length × zero-level factor × scale. For example, length 0.5,
								// foot level 0.5 and scale 10 give 0.5 × 2 × 10 = 10.
								lineZ.points[i].y = cData.accelLen * fAccelScale * currentScale;
							}
						}

						lineZ.SetVerticesDirty();
					}
					
					else if (currentChartType == eDebugChartData.SLIDE)
					{
						if (lastSetting.eLastDebugChart != currentChartType)
						{
							lineZ.color = Color.blue;
							lineX.enabled = true;
							lineY.enabled = true;
							lineZ.enabled =true;
						}
						for (int i = 0; i < iLines; ++i)
						{
							cData = debugFrameA[(int)(i)].debugDevice[currentDeviceID];
							{
								float yDelta = -xDelta * i;
								lineX.points[i].x = yDelta;
								lineX.points[i].y = cData.otherData[101] * currentScale;
								lineY.points[i].x = yDelta;
								lineY.points[i].y = cData.otherData[102] * currentScale;
								lineZ.pointColors[i] = Color.white;
								lineZ.points[i].x = yDelta;
								lineZ.points[i].y = cData.otherData[103] * currentScale;
							}
						}

						lineX.SetVerticesDirty();
						lineY.SetVerticesDirty();
						lineZ.SetVerticesDirty();
					}

					// Stored even for NONE, so a later switch back to a drawn type counts as a
					// change.
					lastSetting.eLastDebugChart = currentChartType;

					lastSetting.eLastDebugDevice= currentDeviceID;

					lastSetting.fLastDataScale = currentScale;
				}
			}
		}
	}

	/// <summary>
	/// Deactivating this object also stops LateUpdate, which is what records frames.
	/// </summary>
	public void EnableDebug(bool bEnable)
	{
		debugCanvas.SetActive(bEnable);
		debugCamera.gameObject.SetActive(bEnable);
		gameObject.SetActive(bEnable);
	}

	/// <summary>
	/// Initialization waits for the first activation, since Awake disables the object.
	/// </summary>
	void OnEnable()
	{
		if (!bInitialized)
		{
			InitializeData();
		}

	}

	/// <summary>
	/// Looks up the controller only when none is held or its channel differs from debugChannelID.
	/// The lookup runs under the manager's shared lock, and a null result makes it repeat next
	/// frame.
	/// </summary>
	public void UpdateDebugController()
	{
		// -1 and -2 are still looked up; only values below -2 mean no controller.
		if (debugChannelID < -2)
		{
			_mxCtrl = null;
			return;
		}

		if (_mxCtrl != null && _mxCtrl.GetChannelID() == debugChannelID)
		{
			return;
		}
		lock (SYVEVOManager.GetLockThreadObject())
		{
			_mxCtrl = SYVEVOManager.Instance().GetSYVEVOController(debugChannelID);
			
		}
	}

	// Use this for initialization
	void Start()
	{
		// Keeps the ground colour so LateUpdate can restore it when the floor status clears.
		oriGroundColor = groundRenderer.material.color;
		labelStyle.normal.textColor = Color.white;
		debugCamera.gameObject.SetActive(true);

		// Pre-creates 300 hidden joint and bone markers under bonesRoot; updateBoneRenderer adds
		// more when an avatar has more bones.
		for (int i = 0; i < 300; ++i)
		{
			CDebugBone boneObj = new CDebugBone();
			GameObject jointObject = UnityEngine.Object.Instantiate(boneJointPrefab) as GameObject;
			boneObj.boneJointRenderer = jointObject.GetComponent<Renderer>();

			GameObject childObject = UnityEngine.Object.Instantiate(bonePrefab) as GameObject;
			boneObj.boneRenderer = childObject.GetComponent<Renderer>();
			boneObj.radius = 0f;
			boneObjects.Add(boneObj);

			jointObject.transform.SetParent(bonesRoot);
			childObject.transform.SetParent(bonesRoot);

			jointObject.SetActive(false);
			childObject.SetActive(false);
			
		}
	}

	public void ShowContactInfo(bool bShow)
	{
		if (textContactRoot.activeSelf == bShow)
		{
			return;
		}
		textContactRoot.SetActive(bShow);
	}

	void ShowDataChart(bool bShow)
	{
		// The flag is recorded even when the root is already in the requested state.
		beShowChart = bShow;
		if (dataChartRoot.activeSelf == bShow)
		{
			return;
		}
		dataChartRoot.SetActive(bShow);
	}

	void CheckShowDataChart()
	{
		if(dataChartToggle == null)
		{
			return;
		}

		bool bShow = dataChartToggle.isOn;
		ShowDataChart(bShow);
	}

	public void onShowChartToggleChanged(bool bOn)
	{
		ShowDataChart(bOn);
	}

	void UpdateChartInGroup()
	{
	}

	/// <summary>
	/// Returns on a null group or chart, and toggles only when the state differs.
	/// </summary>
	public void ShowChartInGroup(CDebugChart gp, bool bShow)
	{
		if (gp == null || gp.dataChart == null)
		{
			return;
		}

		if (gp.dataChart.gameObject.activeSelf == bShow)
		{
			return;
		}

		gp.dataChart.gameObject.SetActive(bShow);
	}

	public void OnChartDataDpChanged(CDebugChart chartGp, int iValue)
	{
		if(chartGp == null)
		{
			return;
		}

		if (iValue < 0)
		{
			return;
		}

		List<TMP_Dropdown.OptionData> ops = chartGp.dataOptions.options;
		int iMaxOp = ops.Count;

		if (iValue < 0 || iValue >= iMaxOp)
		{
			return;
		}

		// Maps by option text rather than index; the texts are enum names, so Enum.Parse matches
		// them.
		string text = ops[iValue].text;
		if (text.Equals("NONE"))
		{
			chartGp.currentChartType = eDebugChartData.NONE;
			return;
		}

		eDebugChartData cData = (eDebugChartData)Enum.Parse(typeof(eDebugChartData), text);
		chartGp.currentChartType = cData;
	}
	
	public void OnChartDeviceDpChanged(CDebugChart chartGp, int iValue)
	{
		if (chartGp == null)
		{
			return;
		}

		if (iValue < 0)
		{
			return;
		}
		GameObject chartGpObj = chartGp.dataChart.transform.parent.gameObject;
		List<TMP_Dropdown.OptionData> ops = chartGp.deviceOptions.options;
		int iMaxOp = ops.Count;

		// Indices at or above Count-1 hide the chart. With the four devices listed, choosing index
		// 3 (HIP) hides the chart rather than selecting HIP.
		if (iValue < 0 || iValue >= iMaxOp-1)
		{
			ShowChartInGroup(chartGp, false);
			return;
		}

		string text = ops[iValue].text;
		if (text.Equals("NONE"))
		{
			ShowChartInGroup(chartGp, false);
			return;
		}

		// A listed device sets the chart's device and makes the chart visible.
		eDeviceID cData = (eDeviceID)Enum.Parse(typeof(eDeviceID), text);
		chartGp.currentDeviceID = cData;
		ShowChartInGroup(chartGp, true);
	}

	public void OnChannelInputEndEdit(string str)
	{
		int newCh = -1;
		// Unparseable text leaves the channel unchanged. For example, "abc" keeps the old value,
		// while "-3" clears the controller on the next frame.
		if (int.TryParse(str, out newCh))
		{
			debugChannelID = newCh;
		}
	}

	public void OnTextInfoDropdownChanged(int iValue)
	{
		List<TMP_Dropdown.OptionData> ops = textInfoDropdown.options;
		int iMaxOp = ops.Count;
		int iMaxType = (int)eDebugTextInfo.NUMBER_TYPE;

		// Index 0 (CONTACT_INFO) shows contact text, and the Disable entry at index 1 hides it.
		// LateUpdate re-shows the text on frames that reach the chart update, but only while index
		// 0 is selected.
		if (iValue < 0 || iValue >= iMaxType)
		{
			ShowContactInfo(false);
			return;
		}

		ShowContactInfo(true);
	}
	/// <summary>
	/// Records one frame for the left hand and both feet into the oldest history slot, then makes
	/// that slot the newest. The caller in LateUpdate holds the manager lock.
	/// </summary>
	public void UpdateDebugData( uint mxID)
	{
		int lastFrameIdx = maxDebugFrame-1;
		// The oldest frame object is reused, so its other device entries keep their earlier
		// values.
		CDebugFrameData tmpData = debugFrameA[lastFrameIdx];
		debugFrameA[lastFrameIdx] = null;

		//LeftHand
		int iDevice = (int)eDeviceID.DEVICE_SYVEVO_LEFTHAND;
		CDebugData freshData = tmpData.debugDevice[eDeviceID.DEVICE_SYVEVO_LEFTHAND];
		MOXICFunction.MxCGetDeviceRawData(mxID, iDevice, freshData.quat, freshData.rawData, null, true);
		// Length of the first three raw values; for example, (3, 4, 0) gives 5.
		freshData.accelLen = (float)System.Math.Sqrt(
					freshData.rawData[0] * freshData.rawData[0] +
					freshData.rawData[1] * freshData.rawData[1] +
					freshData.rawData[2] * freshData.rawData[2]);
		// The left hand has no gait colour and is always drawn white.
		freshData.gaitTypeColor = Color.white;

		//LeftFoot
		iDevice = (int)eDeviceID.DEVICE_SYVEVO_LEFTFOOT;
		freshData = tmpData.debugDevice[eDeviceID.DEVICE_SYVEVO_LEFTFOOT];
		MOXICFunction.MxCGetDeviceRawData(mxID, iDevice, freshData.quat, freshData.rawData, null, true);
		freshData.accelLen = (float)System.Math.Sqrt(
					freshData.rawData[0] * freshData.rawData[0] +
					freshData.rawData[1] * freshData.rawData[1] +
					freshData.rawData[2] * freshData.rawData[2]);

		int iGaitType = MOXICFunction.MxCGetGait(mxID, iDevice);
		if (iGaitType == (int)eDebugGaitType.SYVEVO_GAIT_TYPE_SWING)
		{
			freshData.gaitTypeColor = Color.red;
		}
		else if (iGaitType == (int)eDebugGaitType.SYVEVO_GAIT_TYPE_POSSIBLE_STAND)
		{
			freshData.gaitTypeColor = Color.yellow;
		}
		else
		{
			freshData.gaitTypeColor = Color.white;
		}

		//RightFoot
		iDevice = (int)eDeviceID.DEVICE_SYVEVO_RIGHTFOOT;
		freshData = tmpData.debugDevice[eDeviceID.DEVICE_SYVEVO_RIGHTFOOT];
		MOXICFunction.MxCGetDeviceRawData(mxID, iDevice, freshData.quat, freshData.rawData, null, true);
		freshData.accelLen = (float)System.Math.Sqrt(
					freshData.rawData[0] * freshData.rawData[0] +
					freshData.rawData[1] * freshData.rawData[1] +
					freshData.rawData[2] * freshData.rawData[2]);
		iGaitType = MOXICFunction.MxCGetGait(mxID, iDevice);
		if (iGaitType == (int)eDebugGaitType.SYVEVO_GAIT_TYPE_SWING)
		{
			freshData.gaitTypeColor = Color.red;
		}
		else if (iGaitType == (int)eDebugGaitType.SYVEVO_GAIT_TYPE_POSSIBLE_STAND)
		{
			freshData.gaitTypeColor = Color.yellow;
		}
		else
		{
			freshData.gaitTypeColor = Color.white;
		}

		//FOR DEBUG Only
		MOXICFunction.MxCGetDebugData(mxID, freshData.otherData, 101, 104);

		// Shifts every frame one slot toward the end. Array.Copy handles the overlapping range
		// within the same array, and the old second-to-last frame overwrites the null placed in
		// the last slot.
		System.Array.Copy(debugFrameA, 0, debugFrameA, 1, maxDebugFrame - 1);

		// The recycled frame becomes index 0, the newest.
		debugFrameA[0] = tmpData;
	}

	private void LateUpdate()
	{
        UpdateDebugController();
        
		// Without a controller, bone markers and contact text are hidden and nothing is read.
		if(_mxCtrl == null)
		{
			if (bonesRoot.gameObject.activeSelf)
			{
				bonesRoot.gameObject.SetActive(false);
			}
			ShowContactInfo(false);
			return;
		}

		if (!bonesRoot.gameObject.activeSelf)
		{
			bonesRoot.gameObject.SetActive(true);
		}
		// The debug camera follows the main camera's pose each frame.
		debugCamera.transform.position = mainCamera.transform.position;
		debugCamera.transform.rotation = mainCamera.transform.rotation;

		uint mxID = _mxCtrl.GetSyvevoID();
		int stat = MOXICFunction.MxCGetDeviceStatus(mxID);
        // The minimum device status is 2 for a negative channel and 21 otherwise. Below it, only
        // the bones are redrawn and no data is recorded.
        if (_mxCtrl.GetChannelID() < 0)
		{
			if(stat < 2)
			{
				updateBoneRenderer(-1);
				return;
			}
		}
		else if(stat < 21)
		{
			updateBoneRenderer(-1);
			return;
		}

		float chairHeight = 0f;
		bool lastStat = true;
		int contactLength = 0;
		bool bDebugDataUpdated = true;
		// All native reads and the history write share the manager's lock.
		lock (SYVEVOManager.GetLockThreadObject())
		{
			avatarHipAccZeroLevel = MOXICFunction.MxCGetHipAccelerationZeroLevel(mxID);
			avatarFootAccZeroLevel = MOXICFunction.MxCGetFootAccelerationZeroLevel(mxID);
			chairHeight = MOXICFunction.MxCGetChairHeight(mxID);
			lastStat = MOXICFunction.MxCGetLastOnFloorStatus(mxID);
			contactLength = MOXICFunction.MxCGetContactJoints(mxID, idArray, valueArray, 4, heightArray);
			// The frame counter is compared only for a negative channel. An unchanged counter
			// skips recording, and charts then redraw only if their settings changed. Other
			// channels record on every frame that passes the status check.
			if (_mxCtrl.GetChannelID() < 0)
			{
				int iFrame = MOXICFunction.MxCGetFrameCounter(mxID);
				if (lastDebugFrameCounter == iFrame)
				{
					bDebugDataUpdated = false;
				}
				lastDebugFrameCounter = iFrame;
			}
			if (bDebugDataUpdated)
			{
				UpdateDebugData(mxID);
			}
			
		}
		UpdateDataCharts(bDebugDataUpdated);
		if (textInfoDropdown.value == 0)
		{
			ShowContactInfo(true);
		}
		
		int iDesContact = -1;
		int iCurContactID = 0;
		// Ensures four slots exist, then clears them to -1 each frame.
		if (currentContactA == null || currentContactA.Count == 0)
		{
			currentContactA = new List<int>();
			currentContactA.Add(-1);
			currentContactA.Add(-1);
			currentContactA.Add(-1);
			currentContactA.Add(-1);
		}
		for (int reset = 0; reset < 4; ++reset)
		{
			currentContactA[reset] = -1;
		}
		// All four rows are written. Rows beyond contactLength show whatever the buffers hold and
		// are greyed, while active rows add their joint id to currentContactA.
		for (int i = 0; i < 4; i++)
		{
			contactsText[i].text = idArray[i].ToString("D2") + ":" + valueArray[i].ToString("F6") + "  height : " + heightArray[i].ToString("F6");
			if (i < contactLength)
			{
				currentContactA[iCurContactID] = idArray[i];
				iCurContactID++;
				contactsText[i].color = Color.white;
			}
			else
			{
				contactsText[i].color = Color.gray;
			}
		}

		chairText.text = "Chair Height : " + chairHeight.ToString("F6");
		// A true floor status tints the ground semi-transparent red; false restores the original
		// colour.
		if (lastStat)
		{
			groundRenderer.material.color = redColorAlpha;
		}
		else
		{
			groundRenderer.material.color = oriGroundColor;
			iDesContact = -1;
		}
		updateBoneRenderer(iDesContact);
	}

	/// <summary>
	/// Places one joint marker per avatar bone and, for every bone after the first, a segment
	/// toward its parent. Bones listed in currentContactA are yellow, the others green.
	/// </summary>
	void updateBoneRenderer(int iContactJoint)
	{
		if (_mxCtrl == null)
		{
			return;
		}


		List<cAvatarBone> bonesA = _mxCtrl.mxBonesData;
		if (bonesA == null)
		{
			return;
		}
		int iBonesCount = bonesA.Count;
		if (iBonesCount == 0)
		{
			return;
		}

		int i = 0;
		float radius = 0f;
		Color c;
		cAvatarBone bone = bonesA[0];
		// An invalid first bone skips the whole update.
		if (bone.iBone < 0 || bone.trBone == null)
		{
			return;
		}

		for (i = 0; i < iBonesCount; ++i)
		{
			bone = bonesA[i];
			// Later invalid bones are logged and skipped, and their pool entries keep their
			// previous placement.
			if (bone.iBone < 0 || bone.trBone == null)
			{
				Debug.LogWarning("something wrong in mxBonesData " + i.ToString());
				continue;
			}
			
			Transform parentNode = bone.trBone.parent;
			radius = MOXICFunction.MxCGetJointRadius(_mxCtrl.GetSyvevoID(), bone.iBone);
			// Grows the pool when the avatar has more bones than markers.
			if (i >= boneObjects.Count)
			{
				CDebugBone boneObj = new CDebugBone();
				GameObject jointObject = UnityEngine.Object.Instantiate(boneJointPrefab) as GameObject;
				boneObj.boneJointRenderer = jointObject.GetComponent<Renderer>();

				GameObject childObject = UnityEngine.Object.Instantiate(bonePrefab) as GameObject;
				boneObj.boneRenderer = childObject.GetComponent<Renderer>();
				boneObj.radius = 0f;
				boneObjects.Add(boneObj);

				jointObject.transform.SetParent(bonesRoot);
				childObject.transform.SetParent(bonesRoot);

				jointObject.SetActive(false);
				childObject.SetActive(false);
			}

			if (bone.iBone > -1 && currentContactA.Contains(bone.iBone))
			{
				c = Color.yellow;
			}
			else
			{
				c = Color.green;
			}

			boneObjects[i].boneJointRenderer.transform.position = bone.trBone.position;
			if (radius > 0f)
			{
				// Scale is the diameter, so radius 0.05 gives 0.1. A zero or negative radius
				// shrinks the marker to 0.0001 and greys it.
				boneObjects[i].boneJointRenderer.transform.localScale = Vector3.one * radius * 2;
				boneObjects[i].boneJointRenderer.material.color = c;
				
			}
			else
			{
				boneObjects[i].boneJointRenderer.transform.localScale = Vector3.one * 0.0001f;
				boneObjects[i].boneJointRenderer.material.color = Color.gray;
			}
			boneObjects[i].radius = radius;
			boneObjects[i].boneJointRenderer.gameObject.SetActive(true);

			// The first bone gets no segment.
			if (i > 0)
			{
				float fDefault = 0.02f;
				GameObject childObject = boneObjects[i].boneRenderer.gameObject;
				if (parentNode != null)
				{
					Vector3 vOffset = parentNode.position - bone.trBone.position;
					float boneLen = vOffset.magnitude;
					// A zero-length segment is left in whatever state it had.
					if (boneLen > Mathf.Epsilon)
					{
						
						childObject.SetActive(true);
						// Thickness is a tenth of the length, capped at 0.03: length 0.2 gives
						// 0.02, and length 0.5 gives 0.03. The segment sits at the midpoint, faces
						// the parent and is stretched to the full length on Z.
						fDefault = boneLen * 0.1f;
						fDefault = fDefault > 0.03f ? 0.03f : fDefault;
						childObject.transform.forward = parentNode.position - bone.trBone.position;
						childObject.transform.position = (parentNode.position + bone.trBone.position) * 0.5f;
						childObject.transform.localScale = new Vector3(fDefault, fDefault, boneLen);
					}
				}
				else
				{
					childObject.SetActive(false);
				}
			}
		}

	}

	void OnDrawGizmos()
	{

	}
}
