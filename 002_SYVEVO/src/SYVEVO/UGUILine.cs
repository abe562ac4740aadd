/*
 * Draws a polyline as a UI graphic. Each segment between consecutive points becomes a quad of
 * width thickness in the graphic's color, and the start point of each segment gets a square marker
 * in its pointColors entry. For every segment, OnPopulateMesh adds four line vertices and then
 * four marker vertices. Segment k therefore owns vertices 8k to 8k+7, and its triangles index them
 * by those positions.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SYVEVO
{
    [RequireComponent(typeof(CanvasRenderer))]
    public class UGUILine : MaskableGraphic
    {
        public float thickness = 2;

        /// <summary>
        /// Half the side length of each square marker.
        /// </summary>
        public float pointWidth = 1;

        public Vector2[] points;

        /// <summary>
        /// Replaced with all white when missing or shorter than points.
        /// </summary>
        [HideInInspector]
        public Color[] pointColors;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            // Fewer than two points leave an empty mesh.
            if (points.Length < 2)
            {
                return;
            }

            int i = 0;
            if (pointColors == null || pointColors.Length < points.Length)
            {
                pointColors = new Color[points.Length];
                for (i = 0; i < points.Length; i++)
                {
                    pointColors[i] = Color.white;
                }
            }

            i = 0;
            CreateLineSegment(points[i], points[i + 1], vh);

            int index = 0;
            var size = pointWidth;
            // Indices 0 to 3 are the line quad that CreateLineSegment just added; triangles
            // (0,1,3) and (3,2,0) cover it.
            vh.AddTriangle(index, index + 1, index + 3);
            vh.AddTriangle(index + 3, index + 2, index);

            UIVertex vert = UIVertex.simpleVert;
            vert.color = pointColors[i];
            vert.position = points[i] + new Vector2(-size, -size);
            vh.AddVert(vert);
            vert.position = points[i] + new Vector2(-size, size);
            vh.AddVert(vert);
            vert.position = points[i] + new Vector2(size, -size);
            vh.AddVert(vert);
            vert.position = points[i] + new Vector2(size, size);
            vh.AddVert(vert);

            index += 4;
            // Marker vertices 4 to 7 sit at offsets (-s,-s), (-s,s), (s,-s) and (s,s) around the
            // point, a square of side 2*pointWidth.
            vh.AddTriangle(index, index + 1, index + 3);
            vh.AddTriangle(index + 3, index + 2, index);

            int j = 0;
            // The last point is only a segment end and gets no marker.
            for (i = 1; i < points.Length - 1; i++)
            {
                CreateLineSegment(points[i], points[i + 1], vh);

                // Segment i starts at vertex 8*i, e.g. i = 2 uses 16 to 19 for the line and 20 to
                // 23 for the marker.
                index = 8 + j * 8;
                vh.AddTriangle(index, index + 1, index + 3);
                vh.AddTriangle(index + 3, index + 2, index);

                vert = UIVertex.simpleVert;
                vert.color = pointColors[i];
                vert.position = points[i] + new Vector2(-size, -size);
                vh.AddVert(vert);
                vert.position = points[i] + new Vector2(-size, size);
                vh.AddVert(vert);
                vert.position = points[i] + new Vector2(size, -size);
                vh.AddVert(vert);
                vert.position = points[i] + new Vector2(size, size);
                vh.AddVert(vert);

                index += 4;
                vh.AddTriangle(index, index + 1, index + 3);
                vh.AddTriangle(index + 3, index + 2, index);

                j += 1;
            }
        }

        private float GetRotateEulerAngle(Vector2 vertex, Vector2 target)
        {
            // Direction angle in degrees, e.g. from (0,0) to (0,5) gives 90.
            return (float)(Mathf.Atan2(target.y - vertex.y, target.x - vertex.x) * Mathf.Rad2Deg);
        }

        private void CreateLineSegment(Vector3 p0, Vector3 p1, VertexHelper vh)
        {
            UIVertex vert = UIVertex.simpleVert;
            // Line quads use the graphic's own color, not pointColors.
            vert.color = this.color;

            // The half-width offsets are rotated perpendicular to the segment. The end-point angle
            // is reversed and turned by -90 degrees, which gives the same perpendicular. Example:
            // (0,0) to (10,0) with thickness 2 yields (0,-1), (0,1), (10,-1) and (10,1).
            Quaternion v0Rotate = Quaternion.Euler(0, 0, GetRotateEulerAngle(p0, p1) + 90);
            vert.position = v0Rotate * new Vector3(-thickness / 2, 0, 0);
            vert.position += p0;
            vh.AddVert(vert);
            vert.position = v0Rotate * new Vector3(thickness / 2, 0, 0);
            vert.position += p0;
            vh.AddVert(vert);

            Quaternion v1Rotate = Quaternion.Euler(0, 0, GetRotateEulerAngle(p1, p0) - 90);
            vert.position = v1Rotate * new Vector3(-thickness / 2, 0, 0);
            vert.position += p1;
            vh.AddVert(vert);
            vert.position = v1Rotate * new Vector3(thickness / 2, 0, 0);
            vert.position += p1;
            vh.AddVert(vert);
        }
    }
}
