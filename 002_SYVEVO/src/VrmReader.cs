/*
 * Static helpers for loading VRM avatars at runtime with UniVRM. One LoadVRM overload goes through
 * Vrm10.LoadPathAsync, which also accepts VRM 0.x files, and reports coarse progress to a
 * callback. The other parses the GLB and runs the VRM importer directly, returning the runtime
 * instance. GetVRMData parses a file into the static gltfData that the GLTF property reads, and
 * VrmOnProgress turns importer step keys into a progress fraction.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

using UniGLTF;
using UniVRM10;
using UniGLTF.Extensions.VRMC_vrm;
using VRM;

using UnityEngine;
using UnityEngine.Networking;

public class VrmReader
{
    private static List<ImporterContextSpeedLog.KeyElapsed> m_speedReports = new List<ImporterContextSpeedLog.KeyElapsed>();
    private static System.Action<float> m_stateCallback = null;
    private static int m_BuildMesh = 0;
    private static GltfData gltfData = null;
    private static int m_MaxBuildMesh = 50;
    private static UniGLTF.glTF GLTF => gltfData.GLTF;

    /// <summary>
    /// Ordered step names whose index gives progress: 2 load steps, a ReadMesh/BuildMesh pair for
    /// each of the first 50 meshes, then 7 later steps, 109 names in all, built once on first use.
    /// </summary>
    private static string[] m_stateProgressNames
    {
        get
        {
            if (_m_stateProgressNames == null)
            {
                List<string> stringProgressList = new List<string>();

                stringProgressList.Add("LoadTextures");
                stringProgressList.Add("LoadMaterials");

                for (int i = 0; i < m_MaxBuildMesh; i++)
                {
                    stringProgressList.Add(string.Format("ReadMesh{0}", i));
                    stringProgressList.Add(string.Format("BuildMesh{0}", i));
                }


                stringProgressList.Add("LoadNodes");
                stringProgressList.Add("BuildHierarchy");
                stringProgressList.Add("LoadMeta");
                stringProgressList.Add("LoadHumanoid");
                stringProgressList.Add("LoadBlendShapeMaster");
                stringProgressList.Add("LoadSecondary");
                stringProgressList.Add("LoadFirstPerson");
                _m_stateProgressNames = stringProgressList.ToArray();
            }
            return _m_stateProgressNames;
        }
    }
    static string[] _m_stateProgressNames = null;
    public static VRMData GetVRMData(string path)
    {
        gltfData = new UniGLTF.GlbFileParser(path).Parse();
        return new VRMData(gltfData);
    }

    public static async Task<GameObject> LoadVRM(string path, System.Action<float> MeasureTime = null)
    {
        // Progress is reported at fixed points: 0 at start, 0.5 when metadata arrives, 0.7 after
        // loading, then 1 after a 100 ms delay. The result is null if the loader returned no
        // instance.
        MeasureTime?.Invoke(0);

        var instance = await Vrm10.LoadPathAsync(path, showMeshes: true, controlRigGenerationOption: ControlRigGenerationOption.None,
                                                   loadAnimation: true,
                                                   canLoadVrm0X: true,
                                                   vrmMetaInformationCallback: (thumbnail, meta, meta0) =>
                                                   {
                                                       MeasureTime?.Invoke(0.5f);
                                                   }
                                                   );

        MeasureTime?.Invoke(0.7f);
        await Task.Delay(100);

        MeasureTime?.Invoke(1);
        return instance == null ? null : instance.gameObject;
    }
    public static async Task<RuntimeGltfInstance> LoadVRM(string path)
    {
        //
        // parse glb and VRM, read some metadata
        //
        using (var glb = new GlbFileParser(path).Parse())
        {
            var vrm = new VRMData(glb);
            using (var loader = new VRMImporterContext(vrm))
            {
                // Create meshes, load textures, creat materials
                var instance = await loader.LoadAsync(new RuntimeOnlyAwaitCaller(0.001f));
                // The instance is prepared and its meshes shown before the importer and parsed
                // data are disposed as the using blocks exit.
                instance.EnableUpdateWhenOffscreen();
                instance.ShowMeshes();

                return instance;
            }
        }
    }

    static System.IDisposable VrmOnProgress(string key)
    {
        var sw = Stopwatch.StartNew();
        // ReadMesh and BuildMesh keys get the current mesh number appended, and BuildMesh then
        // advances it. For example, the third mesh maps to ReadMesh2 at index 6 and reports 6/109,
        // about 0.055. Past 50 meshes the bare key matches no name and no progress is reported.
        // m_BuildMesh only grows in this class, so numbering carries on across loads.
        if (key == "ReadMesh" && m_BuildMesh < m_MaxBuildMesh)
        {
            key = key + m_BuildMesh;
        }
        if (key == "BuildMesh" && m_BuildMesh < m_MaxBuildMesh)
        {
            key = key + m_BuildMesh;
            m_BuildMesh++;
        }
        var stateIndex = System.Array.FindIndex(m_stateProgressNames, w => w == key);
        if (stateIndex >= 0)
        {
            m_stateCallback?.Invoke((float)stateIndex / m_stateProgressNames.Length);
        }

        // The scope is given an action that stores the key and the elapsed stopwatch time in
        // m_speedReports.
        return new ImporterContextSpeedLog.MeasureScope(() =>
        {
            m_speedReports.Add(new ImporterContextSpeedLog.KeyElapsed(key, sw.Elapsed));
        });
    }
}
