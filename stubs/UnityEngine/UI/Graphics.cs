// Stand-in for the Unity engine's UI drawing types (CanvasRenderer, UIVertex, Graphic,
// MaskableGraphic, VertexHelper, Image, RawImage): they hold their values and draw nothing.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Keeps the mesh given to it (GetMesh lets tests see it); materials draw nothing.</summary>
    public sealed class CanvasRenderer : Component
    {
        private Mesh m_Mesh;

        public void SetMesh(Mesh mesh) { m_Mesh = mesh; }
        public Mesh GetMesh() { return m_Mesh; }
        public void SetMaterial(Material material, Texture texture) { }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;

        /// <summary>Unity's default vertex: normal (0,0,-1), tangent (1,0,0,-1), white, the rest zero.</summary>
        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = new Vector3(0f, 0f, -1f),
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
        };
    }
}

namespace UnityEngine.UI
{
    /// <summary>Vertex and index lists filled by Graphic.OnPopulateMesh.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> m_Verts = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public int currentVertCount { get { return m_Verts.Count; } }

        public void Clear()
        {
            m_Verts.Clear();
            m_Indices.Clear();
        }

        public void AddVert(UIVertex v) { m_Verts.Add(v); }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = m_Verts[i]; }

        /// <summary>The triangle index list (stand-in accessor).</summary>
        public void GetIndices(List<int> indices)
        {
            indices.Clear();
            indices.AddRange(m_Indices);
        }
    }

    /// <summary>A UI element with a colour whose mesh is rebuilt through OnPopulateMesh.</summary>
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        private VertexHelper m_VertexHelper;

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        /// <summary>Rebuilds the mesh at once (Unity does it before the frame renders).</summary>
        public virtual void SetVerticesDirty()
        {
            Rebuild();
        }

        /// <summary>Runs OnPopulateMesh and returns the result (used by SetVerticesDirty and the host).</summary>
        internal VertexHelper Rebuild()
        {
            m_VertexHelper ??= new VertexHelper();
            OnPopulateMesh(m_VertexHelper);
            return m_VertexHelper;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private float m_FillAmount = 1f;

        /// <summary>Shown part of a filled image, clamped to 0..1.</summary>
        public float fillAmount
        {
            get { return m_FillAmount; }
            set
            {
                float v = Mathf.Clamp01(value);
                if (m_FillAmount == v) return;
                m_FillAmount = v;
                SetVerticesDirty();
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;

        public Texture texture
        {
            get { return m_Texture; }
            set
            {
                if (m_Texture == value) return;
                m_Texture = value;
                SetVerticesDirty();
            }
        }
    }
}
