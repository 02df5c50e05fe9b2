using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A 4x4 matrix of sixteen sequential floats, as the camera natives return it by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix4
    {
#pragma warning disable 1591
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;
#pragma warning restore 1591
    }
}
