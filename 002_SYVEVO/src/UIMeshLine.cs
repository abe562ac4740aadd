/*
 * Builds a polyline as a mesh of one quad per segment and renders it through a CanvasRenderer.
 * InitializeLine must run first: it sizes points and the vertex, color and triangle buffers for a
 * fixed point count and lays out placeholder quads. UpdateMesh then recomputes each quad from
 * points and resubmits the mesh.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasRenderer))]
public class UIMeshLine : MonoBehaviour
{
    /// <summary>
    /// Must keep the length InitializeLine gave it, since UpdateMesh writes four vertices per
    /// segment into buffers sized from that count.
    /// </summary>
    [HideInInspector]
    public Vector3[] points;

    public float thickness;
    public Color color;
    public Material material;

    private Mesh mesh;

    private Vector3[] meshVertices;
    private Color[] meshColors;
    private int[] meshTriangles;

    private CanvasRenderer cvRenderer;

    private int maxLineSeg;

    public bool InitializeLine(int maxLinePoint)
    {
        if (maxLinePoint < 2)
        {
            return false;
        }

        points = new Vector3[maxLinePoint];

        mesh = new Mesh();

        maxLineSeg = maxLinePoint - 1;

        // Example: maxLinePoint 3 gives 2 segments, 8 vertices, 8 colors and 12 triangle indices.
        int lineSegCount = maxLineSeg;

        int maxTri = lineSegCount * 2 * 3;


        meshVertices = new Vector3[lineSegCount * 4];
        meshColors = new Color[lineSegCount * 4];
        meshTriangles = new int[maxTri];

        System.Array.Clear(meshVertices, 0, meshVertices.Length);
        System.Array.Clear(meshTriangles, 0, meshTriangles.Length);

        int iLocalIdx;

        // Placeholder quads lie along x, with segment k spanning x = k to k + 1 and height
        // thickness. Color is written only here, so later color changes do not reach the mesh.
        float halfThickness = thickness * 0.5f;
        for (int k = 0; k < lineSegCount; k++)
        {
            iLocalIdx = k * 4;

            meshVertices[iLocalIdx] = new Vector3(k, -halfThickness);
            meshVertices[iLocalIdx + 1] = new Vector3(k, halfThickness);
            meshVertices[iLocalIdx + 2] = new Vector3(k + 1, halfThickness);
            meshVertices[iLocalIdx + 3] = new Vector3(k + 1, -halfThickness);

            meshColors[iLocalIdx] = color;
            meshColors[iLocalIdx + 1] = color;
            meshColors[iLocalIdx + 2] = color;
            meshColors[iLocalIdx + 3] = color;
        }

        int iTriCount = 0;
        // Each quad is split into triangles (0,1,3) and (3,2,0) relative to its first vertex; the
        // second quad of the example above uses 4,5,7 and 7,6,4.
        for (int k = 0; k < maxTri; k += 6)
        {
            meshTriangles[k] = iTriCount * 4;
            meshTriangles[k + 1] = iTriCount * 4 + 1;
            meshTriangles[k + 2] = iTriCount * 4 + 3;

            meshTriangles[k + 3] = iTriCount * 4 + 3;
            meshTriangles[k + 4] = iTriCount * 4 + 2;
            meshTriangles[k + 5] = iTriCount * 4;

            iTriCount = iTriCount + 1;
        }

        mesh.vertices = meshVertices;
        mesh.triangles = meshTriangles;
        mesh.colors = meshColors;

        cvRenderer = GetComponent<CanvasRenderer>();
        cvRenderer.SetMesh(mesh);
        cvRenderer.SetMaterial(material, null);


        return true;
    }

    /// <summary>
    /// Direction from vertex to target in degrees via Atan2, in the range -180 to 180; for example
    /// (0,0) to (0,1) gives 90.
    /// </summary>
    float GetRotateEulerAngle(Vector2 vertex, Vector2 target)
    {
        return Mathf.Atan2((target.y - vertex.y), (target.x - vertex.x)) * Mathf.Rad2Deg;
    }

    public void UpdateMesh()
    {
        if (points == null || points.Length < 2)
        {
            return;
        }

        int lineSegCount = points.Length - 1;

        float halfThickness = thickness * 0.5f;

        Vector3 v0, v1, vDir, wDir;
        Vector3 p0, p1;
        for (int k = 0; k < lineSegCount; k++)
        {
            p0 = points[k];
            p1 = points[k + 1];

            // If p0 equals p1, Normalize leaves a zero vector and the quad collapses onto the
            // point.
            vDir = p1 - p0;
            vDir.Normalize();
            // wDir is the unit perpendicular in the XY plane. For a segment along +X,
            // cross((1,0,0),(0,0,1)) is (0,-1,0), negated to (0,1,0), so v0 and v1 sit half a
            // thickness below and above p0, and v2 and v3 likewise at p1.
            wDir = -Vector3.Cross(vDir, Vector3.forward);


            var fromRotate = Quaternion.Euler(0f, 0f, GetRotateEulerAngle(p0, p1) + 90f);
            v0 = (wDir * -halfThickness) + p0;
            v1 = (wDir * halfThickness) + p0;

            var targetRotate = Quaternion.Euler(0f, 0f, GetRotateEulerAngle(p1, p0) - 90f);
            Vector3 v2, v3;
            v2 = (wDir * -halfThickness) + p1;
            v3 = (wDir * halfThickness) + p1;

            int iLocalIdx = k * 4;

            if (k == 0)
            {
                Debug.Log("p0 : " + p0.x.ToString() + ":" + p0.y.ToString());
                Debug.Log("p1 : " + p1.x.ToString() + ":" + p1.y.ToString());

                Debug.Log("pDir : " + vDir.x.ToString() + ":" + vDir.y.ToString());
                Debug.Log("wDir : " + wDir.x.ToString() + ":" + wDir.y.ToString());

                Debug.Log("v0 : " + v0.x.ToString() + ":" + v0.y.ToString());
                Debug.Log("v1 : " + v1.x.ToString() + ":" + v1.y.ToString());
                Debug.Log("v2 : " + v2.x.ToString() + ":" + v2.y.ToString());
                Debug.Log("v3 : " + v3.x.ToString() + ":" + v3.y.ToString());
            }

            meshVertices[iLocalIdx] = v0;
            meshVertices[iLocalIdx + 1] = v1;
            meshVertices[iLocalIdx + 2] = v2;
            meshVertices[iLocalIdx + 3] = v3;
        }
        mesh.vertices = meshVertices;

        cvRenderer.SetMesh(mesh);
    } 
}
