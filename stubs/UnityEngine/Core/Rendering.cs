// Stand-in for Unity's rendering-side objects (textures, camera, renderers, mesh, material, Gizmos, GUI): they hold
// their values and draw nothing; Texture2D encodes/decodes real PNG through StbImageWriteSharp/StbImageSharp.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width => m_width;
        public virtual int height => m_height;
    }

    /// <summary>Pixels kept as 8-bit RGBA rows, first row at the top (PNG order) whatever the format.</summary>
    public sealed class Texture2D : Texture
    {
        byte[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        void Resize(int w, int h)
        {
            m_width = w;
            m_height = h;
            m_pixels = new byte[Math.Max(0, w) * Math.Max(0, h) * 4];
        }

        public byte[] EncodeToPNG()
        {
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(m_pixels, m_width, m_height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        /// <summary>Decodes PNG/JPG data and takes the image's size; false (texture unchanged) when it can't.</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);

        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable; in Unity, true drops the CPU
        /// copy after upload.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                m_width = img.Width;
                m_height = img.Height;
                m_pixels = img.Data;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Nothing is rendered: the copied region (from RenderTexture.active) is blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = destY; y < Math.Min(m_height, destY + (int)source.height); y++)
                for (int x = destX; x < Math.Min(m_width, destX + (int)source.width); x++)
                    Array.Clear(m_pixels, (y * m_width + x) * 4, 4);
        }

        /// <summary>
        /// Does nothing here, since nothing is uploaded; in Unity, Apply sends pixel changes to the
        /// GPU.
        /// </summary>
        public void Apply() { }

        internal override Object CloneShallow()
        {
            var c = (Texture2D)base.CloneShallow();
            c.m_pixels = (byte[])m_pixels.Clone();
            return c;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { m_width = width; m_height = height; }
        public static RenderTexture active { get; set; }
    }

    /// <summary>Holds its settings; renders nothing.</summary>
    public class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
    }

    /// <summary>Material slots; <see cref="material"/> gives this renderer its own instance (as Unity does).</summary>
    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        bool m_instanced;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial => m_materials.Length > 0 ? m_materials[0] : null;

        public Material material
        {
            get
            {
                if (!m_instanced)
                {
                    var shared = sharedMaterial;
                    m_materials = new[] { shared != null ? new Material(shared) : new Material() };
                    m_instanced = true;
                }
                return m_materials[0];
            }
        }

        /// <summary>
        /// Returns the array as held, so no material is instanced; in Unity this getter gives every
        /// slot its own copy, as material does for the first.
        /// </summary>
        public Material[] materials => (Material[])m_materials.Clone();
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        public Mesh mesh => m_mesh ?? (m_mesh = new Mesh());
    }

    /// <summary>Vertex data; arrays are copied in and out as in Unity.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        int[] m_triangles = new int[0];
        Color[] m_colors = new Color[0];

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = (int[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }
    }

    /// <summary>Property bag: color, named colors/floats and the main texture.</summary>
    public class Material : Object
    {
        Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        Dictionary<string, float> m_floats = new Dictionary<string, float>();

        public Material() { }

        public Material(Material source)
        {
            m_name = source.m_name;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            mainTexture = source.mainTexture;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get; set; }

        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var c) ? c : new Color(1f, 1f, 1f, 1f);
        public void SetFloat(string name, float value) => m_floats[name] = value;

        internal override Object CloneShallow()
        {
            var c = (Material)base.CloneShallow();
            c.m_colors = new Dictionary<string, Color>(m_colors);
            c.m_floats = new Dictionary<string, float>(m_floats);
            return c;
        }
    }

    /// <summary>Editor drawing: no-op.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    /// <summary>Draws nothing. Labels are kept per frame (Host.GUILabels); a button returns true once after Host.ClickGUI(its label).</summary>
    public static class GUI
    {
        internal static string pendingClick;
        internal static readonly List<string> labels = new List<string>();
        static int labelFrame = -1;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            lock (labels)
            {
                if (labelFrame != Time.frameCount) { labels.Clear(); labelFrame = Time.frameCount; }
                labels.Add(text);
            }
        }

        public static bool Button(Rect position, string text)
        {
            if (pendingClick == null || pendingClick != text) return false;
            pendingClick = null;
            return true;
        }

        internal static void Reset()
        {
            pendingClick = null;
            lock (labels) { labels.Clear(); labelFrame = -1; }
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal { get; } = new GUIStyleState();
        public int fontSize { get; set; }
    }
}
