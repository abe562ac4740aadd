// Stand-in for UnityEngine.Rect (Unity engine): 2D rectangle by position and size.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect
    {
        private float m_XMin;
        private float m_YMin;
        private float m_Width;
        private float m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x; m_YMin = y; m_Width = width; m_Height = height;
        }

        public float width => m_Width;
        public float height => m_Height;

        public Vector2 size => new Vector2(m_Width, m_Height);
    }
}
