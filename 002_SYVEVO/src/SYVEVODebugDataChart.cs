/*
 * Drives a three-line debug chart and works out which frame the mouse is over. Awake sizes the X,
 * Y and Z point arrays to maxLinePoint and wires the scale input. Pointer enter and leave toggle
 * hover tracking, and Update turns the mouse position into hoverFrame. Callers then use
 * ShowHoverInfo and the UpdateHoverText methods to place the marker and print values. Frames run
 * right to left from x = -1 in steps of xDelta.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using TMPro;

public class SYVEVODebugDataChart : MonoBehaviour
{
    public int maxLinePoint;
    public float xDelta;
    public RectTransform lineRootRect;

    public RectTransform hoverLine;
    public TMP_Text hoverTextX;
    public TMP_Text hoverTextY;
    public TMP_Text hoverTextZ;

    private float fDataScale = 10.0f;
    public float dataScale {
        get
        {
            return fDataScale;
        }
        set
        {
            fDataScale = value;
        }
    }
    /// <summary>
    /// -1 means no frame has been resolved. It is reset on pointer enter and leave and stays -1 for
    /// the first 0.1 s of a hover.
    /// </summary>
    private int iHoverFrame = -1;
    public int hoverFrame
    {
        get
        {
            return iHoverFrame;
        }
    }

    public SYVEVODebugInformation.CDebugChart uiObjects;

    private bool bCheckPointer = false;
    private float fHoverTimer = 0.0f;

    public void Awake()
    {
        RectTransform _line = this.GetComponent<RectTransform>();
        uiObjects.dataChartX.points = new Vector2[maxLinePoint];
        uiObjects.dataChartY.points = new Vector2[maxLinePoint];
        uiObjects.dataChartZ.points = new Vector2[maxLinePoint];
        uiObjects.dataScaleInput.text = fDataScale.ToString();
        uiObjects.dataScaleInput.onEndEdit.AddListener(OnDataScaleInputEndEdit);
        hoverLine.gameObject.SetActive(false);
    }

    public void OnDataScaleInputEndEdit(string str)
    {
        float _scale = 10.0f;
        // An unparsable entry keeps the previous scale; the 10.0f seed is overwritten by TryParse
        // and never used.
        if(float.TryParse(str, out _scale) == true)
        {
            this.dataScale = _scale;
        }
    }

    public void OnPointerEnterChart()
    {
        bCheckPointer = true;
        fHoverTimer = 0.0f;
        iHoverFrame = -1;
    }

    public void OnPointerLeaveChart()
    {
        bCheckPointer = false;
        fHoverTimer = 0.0f;
        iHoverFrame = -1;
    }

    public void Update()
    {
        if(bCheckPointer == true)
        {
            // The timer is checked before it is incremented, so resolving starts on the frame
            // after it passes 0.1 s and then repeats every frame until the pointer leaves.
            if(fHoverTimer > 0.1f)
            {
                Vector3 _mousePosition = Input.mousePosition;
                Vector2 resultPoint = Vector2.zero;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(lineRootRect, _mousePosition, null, out resultPoint);
                float _findX = -resultPoint.x - 1.0f;
                // Example: xDelta 2 and local x -21 give (21 - 1) / 2 = 10. The result is not
                // clamped, so points right of x = -1 give negative frames, and far-left points can
                // exceed maxLinePoint.
                iHoverFrame = Mathf.RoundToInt(_findX / xDelta);
            }
            fHoverTimer += Time.deltaTime;
        }  
    }

    public void ShowHoverInfo(bool bShow, bool bShowTextX = true, bool bShowTextY = true, bool bShowTextZ = true)
    {
        if(hoverLine.gameObject.activeSelf != bShow)
        {
            hoverLine.gameObject.SetActive(bShow);
        }
        if(bShow == true)
        {
            Vector2 _pos = Vector2.zero;
            // Inverse of the Update mapping: frame 10 with xDelta 2 lands at x = -21.
            _pos.x = -(float)iHoverFrame * xDelta - 1.0f;
            hoverLine.anchoredPosition = _pos;
            hoverTextX.enabled = bShowTextX;
            hoverTextY.enabled = bShowTextY;
            hoverTextZ.enabled = bShowTextZ;
        }
    }

    public void UpdateHoverTextX(string prefix, float fValue)
    {
        hoverTextX.text = prefix + fValue.ToString("F6");
    }

    public void UpdateHoverTextY(string prefix, float fValue)
    {
        hoverTextY.text = prefix + fValue.ToString("F6");
    }

    public void UpdateHoverTextZ(string prefix, float fValue)
    {
        hoverTextZ.text = prefix + fValue.ToString("F6");
    }
}
