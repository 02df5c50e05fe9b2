using System.Diagnostics.CodeAnalysis;

namespace Ixtarex.Engine
{
	/// <summary>
    /// A Vector3Sizzle is an independant intermediate variable to
    /// perform the Sizzle operation on a vector
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames",
    MessageId = "long", Justification = "Accurate in this context")]
    public struct Vector3Sizzle
    {
        /// <summary>
        /// X vector
        /// </summary>
        public float X;

        /// <summary>
        /// Y vector
        /// </summary>
        public float Y;

        /// <summary>
        /// Z vector
        /// </summary>
        public float Z;

        /// <summary>
        /// Return XXX
        /// </summary>
        public Vector3 XXX { get { return new Vector3(this.X, this.X, this.X); } }
        /// <summary>
        /// XXY
        /// </summary>
        public Vector3 XXY { get { return new Vector3(this.X, this.X, this.Y); } }
        /// <summary>
        /// XXZ
        /// </summary>
        public Vector3 XXZ { get { return new Vector3(this.X, this.X, this.Z); } }
        /// <summary>
        /// XYX
        /// </summary>
        public Vector3 XYX { get { return new Vector3(this.X, this.Y, this.X); } }
        /// <summary>
        /// XYY
        /// </summary>
        public Vector3 XYY { get { return new Vector3(this.X, this.Y, this.Y); } }
        /// <summary>
        /// XYZ
        /// </summary>
        public Vector3 XYZ { get { return new Vector3(this.X, this.Y, this.Z); } }
        /// <summary>
        /// XZX
        /// </summary>
        public Vector3 XZX { get { return new Vector3(this.X, this.Z, this.X); } }
        /// <summary>
        /// XZY
        /// </summary>
        public Vector3 XZY { get { return new Vector3(this.X, this.Z, this.Y); } }
        /// <summary>
        /// XZZ
        /// </summary>
        public Vector3 XZZ { get { return new Vector3(this.X, this.Z, this.Z); } }
        /// <summary>
        /// YXX
        /// </summary>
        public Vector3 YXX { get { return new Vector3(this.Y, this.X, this.X); } }
        /// <summary>
        /// YXY
        /// </summary>
        public Vector3 YXY { get { return new Vector3(this.Y, this.X, this.Y); } }
        /// <summary>
        /// YXZ
        /// </summary>
        public Vector3 YXZ { get { return new Vector3(this.Y, this.X, this.Z); } }
        /// <summary>
        /// YYX
        /// </summary>
        public Vector3 YYX { get { return new Vector3(this.Y, this.Y, this.X); } }
        /// <summary>
        /// YYY
        /// </summary>
        public Vector3 YYY { get { return new Vector3(this.Y, this.Y, this.Y); } }
        /// <summary>
        /// YYZ
        /// </summary>
        public Vector3 YYZ { get { return new Vector3(this.Y, this.Y, this.Z); } }
        /// <summary>
        /// YZX
        /// </summary>
        public Vector3 YZX { get { return new Vector3(this.Y, this.Z, this.X); } }
        /// <summary>
        /// YZY
        /// </summary>
        public Vector3 YZY { get { return new Vector3(this.Y, this.Z, this.Y); } }
        /// <summary>
        /// YZZ
        /// </summary>
        public Vector3 YZZ { get { return new Vector3(this.Y, this.Z, this.Z); } }
        /// <summary>
        /// ZXX
        /// </summary>
        public Vector3 ZXX { get { return new Vector3(this.Z, this.X, this.X); } }
        /// <summary>
        /// ZXY
        /// </summary>
        public Vector3 ZXY { get { return new Vector3(this.Z, this.X, this.Y); } }
        /// <summary>
        /// ZXZ
        /// </summary>
        public Vector3 ZXZ { get { return new Vector3(this.Z, this.X, this.Z); } }
        /// <summary>
        /// ZYX
        /// </summary>
        public Vector3 ZYX { get { return new Vector3(this.Z, this.Y, this.X); } }
        /// <summary>
        /// ZYY
        /// </summary>
        public Vector3 ZYY { get { return new Vector3(this.Z, this.Y, this.Y); } }
        /// <summary>
        /// ZYZ
        /// </summary>
        public Vector3 ZYZ { get { return new Vector3(this.Z, this.Y, this.Z); } }
        /// <summary>
        /// ZZX
        /// </summary>
        public Vector3 ZZX { get { return new Vector3(this.Z, this.Z, this.X); } }
        /// <summary>
        /// ZZY
        /// </summary>
        public Vector3 ZZY { get { return new Vector3(this.Z, this.Z, this.Y); } }
        /// <summary>
        /// ZZZ
        /// </summary>
        public Vector3 ZZZ { get { return new Vector3(this.Z, this.Z, this.Z); } }

        /// <summary>
        /// XX
        /// </summary>
        public Vector2 XX { get { return new Vector2(this.X, this.X); } }
        /// <summary>
        /// XY
        /// </summary>
        public Vector2 XY { get { return new Vector2(this.X, this.Y); } }
        /// <summary>
        /// XZ
        /// </summary>
        public Vector2 XZ { get { return new Vector2(this.X, this.Z); } }
        /// <summary>
        /// YX
        /// </summary>
        public Vector2 YX { get { return new Vector2(this.Y, this.X); } }
        /// <summary>
        /// YY
        /// </summary>
        public Vector2 YY { get { return new Vector2(this.Y, this.Y); } }
        /// <summary>
        /// YZ
        /// </summary>
        public Vector2 YZ { get { return new Vector2(this.Y, this.Z); } }
        /// <summary>
        /// ZX
        /// </summary>
        public Vector2 ZX { get { return new Vector2(this.Z, this.X); } }
        /// <summary>
        /// ZY
        /// </summary>
        public Vector2 ZY { get { return new Vector2(this.Z, this.Y); } }
        /// <summary>
        /// ZZ
        /// </summary>
        public Vector2 ZZ { get { return new Vector2(this.Z, this.Z); } }
    }
}
