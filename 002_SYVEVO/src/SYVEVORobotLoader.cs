/*
 * Declares the native plugin's exports for loading a URDF robot description and reading its
 * joints, visuals and mesh geometry, with enums for the integer codes these calls take or return.
 * A typical path is MxURDF_Load, then per-joint queries, then MxURDF_LoadVisualGeometry for one
 * visual, after which GetLoadedVertexArray and GetLoadedIndexArray copy the plugin's current mesh
 * out of native memory. Both helpers reuse static arrays that only grow, so a returned array is
 * shared, is overwritten by the next call and can be longer than the data. Callers should take the
 * real size from MxURDF_GetLoadedVertexCount and MxURDF_GetLoadedTriangleCount, not from the array
 * length.
 */
using UnityEngine;
using System.Runtime.InteropServices;
using System.Text;

public class SYVEVORobotLoader
{
    // 创建缓存数组（动态扩展）
    private static float[] _vertexCache;
    /// <summary>
    /// Shared buffer for triangle indices, three ints per triangle.
    /// </summary>
    private static int[] _triangleCache;
    /// <summary>
    /// Capacities in vertices and triangles; -1 means no buffer has been allocated yet.
    /// </summary>
    private static int _cachedVertexCount = -1;
    private static int _cachedTriangleCount = -1;
    
    /**
     * 共通定数
     */
    public const int VERTEX_LEN = 6;

    /// <summary>
    /// The single library name that every DllImport below binds to.
    /// </summary>
    const string PLUGINNAME = "SYVEVORobotLoader";

    // 几何要素タイプ
    public enum eURDF_GEOMETRY_TYPE
    {
        NONE = -1,
        FILE = 0,  //メッシュ
        BOX,  //直方体形状
        SPHERE,  //球
        CYLINDER,  //円柱 
    };

    // ジョイントタイプ
    public enum eURDF_JOINT_TYPE
    {
        /// <summary>
        /// MxURDF_GetJointType returns a plain int that maps to these by value, for example 2 is
        /// REVOLUTE_JOINT and -1 is UNKNOWN_JOINT.
        /// </summary>
        UNKNOWN_JOINT = -1,
        ROOT_JOINT = 0,
        FIXED_JOINT,
        REVOLUTE_JOINT, //上下限値をもち、一軸回転
        CONTINUOUS_JOINT, //無限回転
        PRISMATIC_JOINT,
        FLOATING_JOINT, //並進 + 回転
    };

    //座標タイプ
    public enum eCOORDINATE
    {
        /// <summary>
        /// Passed to the pose and information calls as the int iCoordinate, for example
        /// (int)eCOORDINATE.UNITY is 2.
        /// </summary>
        ROBOT = 0,  //左手座標(ロボット既定の標準座標系)
        SYVEVO,   //右手座標系(URDFローダー独自？)
        UNITY, //左手座標系(Unity用)
    }

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool MxURDF_Load(string cFile); //urdf読み込み

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void MxURDF_UnLoad(bool unLoadMemory); //読み込んだurdf開放 unLoadMemory:urdfで読み込まれたメモリも開放するか否か？

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MxURDF_GetRootNumber(); //ルートジョイント番号取得

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MxURDF_GetJointNumber(); //ジョイント数取得

    /// <summary>
    /// Both StringBuilders are marshaled as buffers that the plugin fills in; bufSize tells the
    /// plugin how much room each has, so their capacity should be at least that.
    /// </summary>
    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool MxURDF_GetJointName(int iJoint, StringBuilder outName, StringBuilder outParentName, int bufSize); //ジョイント名称取得

    /// <summary>
    /// The [Out] arrays are allocated by the caller and filled by the plugin; the bool result
    /// reports success.
    /// </summary>
    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]//ジョイント位置姿勢 将来的に廃止予定->MxURDF_GetJointInformationへ統合
    public static extern bool MxURDF_GetJointPose(int iJoint, [Out] float[] outPos, [Out] float[] outQuat, int iCoordinate);
    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MxURDF_GetJointType(int iJoint); //ジョイントタイプ取得eURDF_JOINT_TYPE

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]//ジョイント情報取得
    public static extern bool MxURDF_GetJointInformation(int iJoint, [Out] int[] rotationAxis, [Out] float[] rotationLimits, [Out] float[] initialRotation, int iCoordinate);

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MxURDF_GetVisualNumber(int iJoint); //ビジュアル数取得

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool MxURDF_GetVisualRootPose(int iJoint, [Out] float[] outPos, [Out] float[] outQuat, int iCoordinate);//将来的に廃止予定->MxURDF_GetVisualPoseへ統合


    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]//ビジュアル位置取得（虚カプセル位置オフセットを加算した位置）
    public static extern bool MxURDF_GetVisualPose(int iJoint, int iVisual, [Out] float[] outPos, [Out] float[] outQuat, int iCoordinate);

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]//jVisu=0 のメッシュデータをプラグイン内に読み込む
    public static extern bool MxURDF_LoadVisualGeometry(int iJoint, int iVisual, int iCoordinate);

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]//jVisu=0 のメッシュ情報を取得しつつ、頂点数を返す
    public static extern int MxURDF_GetVisualGeometryInfo(int iJoint, int iVisual, StringBuilder outName, int nameBufSize);

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]//ロボットの一番低い位置を返す(iJoint=0 の origin.z)
    public static extern float MxURDF_GetRobotBottom();

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MxURDF_GetLoadedVertexCount();

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern System.IntPtr MxURDF_GetLoadedVertices();

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int MxURDF_GetLoadedTriangleCount();

    [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
    private static extern System.IntPtr MxURDF_GetLoadedTriangleIndices();

    /// <summary>
    ///  頂点配列を取得
    ///  リターン：[x, y, z, nx, ny, nz, ...](6 * 頂点数)
    /// </summary>
    /// <returns></returns>
    public static float[] GetLoadedVertexArray()
    {
        // The count and pointer are both read before the empty check.
        int vertexCount = MxURDF_GetLoadedVertexCount();
        System.IntPtr vertexPtr = MxURDF_GetLoadedVertices();

        // A mesh with no vertices yields null rather than an empty array.
        if (vertexCount == 0)
            return null;

        // Reallocates only when larger: after a 100-vertex mesh (600 floats), a 40-vertex mesh
        // reuses that buffer, copying 240 floats and leaving 360 stale ones at the end.
        if (_vertexCache == null || _cachedVertexCount < vertexCount)
        {
            _vertexCache = new float[VERTEX_LEN * vertexCount];
            _cachedVertexCount = vertexCount;
        }

        // Copies VERTEX_LEN floats per vertex from the plugin's memory, so the pointer has to stay
        // valid until this copy finishes.
        Marshal.Copy(vertexPtr, _vertexCache, 0, VERTEX_LEN * vertexCount);
        // The same static array is returned each time, so copy it if it must outlive the next
        // call.
        return _vertexCache;
    }

    /// <summary>
    /// 頂点インデックスを取得
    /// リターン：[index0, index1, index2(3indexで1面、反時計回りで定義)]
    /// </summary>
    /// <returns></returns>
    public static int[] GetLoadedIndexArray()
    {
        int triangleCount = MxURDF_GetLoadedTriangleCount();
        System.IntPtr trianglePtr = MxURDF_GetLoadedTriangleIndices();

        // メモリ確保
        if (triangleCount == 0)
            return null;

        // Same grow-only rule as the vertex cache; for example 50 triangles need 150 ints.
        if (_triangleCache == null || _cachedTriangleCount < triangleCount)
        {
            _cachedTriangleCount = triangleCount;
            _triangleCache = new int[triangleCount * 3];
        }

        // Copies three indices per triangle from the plugin's buffer into the shared array.
        Marshal.Copy(trianglePtr, _triangleCache, 0, triangleCount*3);
        return _triangleCache;
    }
}
