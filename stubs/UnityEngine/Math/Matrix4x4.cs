// Stand-in for UnityEngine.Matrix4x4 (Unity engine): 4x4 matrix, fields mRC (row R, column C),
// flat index in column-major order (index = row + column * 4).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds a 4x4 matrix whose two indexers are read-only in this stub, unlike Unity's, which can
    /// also set elements; Rotate copies the 3x3 from Affine.FromRotation and sets m33 to 1.
    /// </summary>
    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public float this[int row, int column]
        {
            get => this[row + column * 4];
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00;
                    case 1: return m10;
                    case 2: return m20;
                    case 3: return m30;
                    case 4: return m01;
                    case 5: return m11;
                    case 6: return m21;
                    case 7: return m31;
                    case 8: return m02;
                    case 9: return m12;
                    case 10: return m22;
                    case 11: return m32;
                    case 12: return m03;
                    case 13: return m13;
                    case 14: return m23;
                    case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        // Rotation matrix of q; its columns are q * right, q * up, q * forward.
        public static Matrix4x4 Rotate(Quaternion q)
        {
            var r = Affine.FromRotation(q);
            return new Matrix4x4
            {
                m00 = r.M00, m01 = r.M01, m02 = r.M02,
                m10 = r.M10, m11 = r.M11, m12 = r.M12,
                m20 = r.M20, m21 = r.M21, m22 = r.M22,
                m33 = 1f
            };
        }
    }
}
