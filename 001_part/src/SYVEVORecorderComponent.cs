using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
using UnityEditor.Animations;
#endif // UNITY_EDITOR

#if UNITY_EDITOR
public class SYVEVORecorderComponent : MonoBehaviour
{

    private static SYVEVORecorderComponent _instance;

    public bool bExportMXMFile = false;


    public static SYVEVORecorderComponent Instance()
    {
        return _instance;
    }

    void Awake()
    {
        _instance = this;
    }

    // Use this for initialization
    void Start()
    {
    }
}
#endif // UNITY_EDITOR
