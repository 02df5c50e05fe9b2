using System.Runtime.InteropServices;

namespace Ixtarex.Engine.UI.Flash.Geom
{
    /// <summary>
    /// 2D affine transform as the native Flash player keeps it: two rows of (scale/shear, shear/scale,
    /// translation). a * b applies a first, then b, so a child's absolute matrix is
    /// child.Matrix * parentAbsolute; m * point transforms the point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix
    {
        public float M00, M01, M02;
        public float M10, M11, M12;

        public static readonly Matrix Identity = new Matrix { M00 = 1, M11 = 1 };

        /// <summary>
        /// Scale, then rotation about Z (degrees), then translation; only the X and Y parts of
        /// scale and translation are used.
        /// </summary>
        public Matrix(Vector3 scale, Vector3 rotation, Vector3 translation)
        {
            double r = rotation.Z * System.Math.PI / 180;
            float cos = (float)System.Math.Cos(r);
            float sin = (float)System.Math.Sin(r);
            M00 = cos * scale.X;
            M01 = -sin * scale.Y;
            M02 = translation.X;
            M10 = sin * scale.X;
            M11 = cos * scale.Y;
            M12 = translation.Y;
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            Matrix m;
            m.M00 = b.M00 * a.M00 + b.M01 * a.M10;
            m.M01 = b.M00 * a.M01 + b.M01 * a.M11;
            m.M02 = b.M00 * a.M02 + b.M01 * a.M12 + b.M02;
            m.M10 = b.M10 * a.M00 + b.M11 * a.M10;
            m.M11 = b.M10 * a.M01 + b.M11 * a.M11;
            m.M12 = b.M10 * a.M02 + b.M11 * a.M12 + b.M12;
            return m;
        }

        public static Vector2 operator *(Matrix m, Vector2 p)
        {
            return new Vector2(m.M00 * p.X + m.M01 * p.Y + m.M02, m.M10 * p.X + m.M11 * p.Y + m.M12);
        }

        /// <summary>
        /// A singular matrix (zero scale) gives Identity, so points stay where they are.
        /// </summary>
        public Matrix Inverse()
        {
            float det = M00 * M11 - M01 * M10;
            if (det == 0)
                return Identity;
            float inv = 1 / det;
            Matrix m;
            m.M00 = M11 * inv;
            m.M01 = -M01 * inv;
            m.M10 = -M10 * inv;
            m.M11 = M00 * inv;
            m.M02 = -(m.M00 * M02 + m.M01 * M12);
            m.M12 = -(m.M10 * M02 + m.M11 * M12);
            return m;
        }
    }
}
