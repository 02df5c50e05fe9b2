using System.Diagnostics.CodeAnalysis;

namespace Ixtarex.Engine
{
    /// <summary>
    /// A Vector2Sizzle is an independant intermediate variable to
    /// perform the Sizzle operation on a vector
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames",
        MessageId = "long", Justification = "Accurate in this context")]
    public struct Vector2Sizzle
    {
		/// <summary>
		/// X
		/// </summary>
        public float X;

		/// <summary>
		/// Y
		/// </summary>
        public float Y;

		/// <summary>
		/// XXX
		/// </summary>
        public Vector3 XXX
        {
            // Every swizzle builds a new vector by copying the chosen components in the order of
            // the letters; no Z exists here, so only X and Y combinations appear.
            get
            {
                return new Vector3(this.X, this.X, this.X);
            }
        }

		/// <summary>
		/// XXY
		/// </summary>
        public Vector3 XXY
        {
            get
            {
                return new Vector3(this.X, this.X, this.Y);
            }
        }

		/// <summary>
		/// XYX
		/// </summary>
        public Vector3 XYX
        {
            get
            {
                return new Vector3(this.X, this.Y, this.X);
            }
        }

		/// <summary>
		/// XYY
		/// </summary>
        public Vector3 XYY
        {
            get
            {
                return new Vector3(this.X, this.Y, this.Y);
            }
        }

		/// <summary>
		/// YXX
		/// </summary>
        public Vector3 YXX
        {
            get
            {
                return new Vector3(this.Y, this.X, this.X);
            }
        }

		/// <summary>
		/// YXY
		/// </summary>
        public Vector3 YXY
        {
            get
            {
                return new Vector3(this.Y, this.X, this.Y);
            }
        }

		/// <summary>
		/// YYX
		/// </summary>
        public Vector3 YYX
        {
            get
            {
                return new Vector3(this.Y, this.Y, this.X);
            }
        }

		/// <summary>
		/// YYY
		/// </summary>
        public Vector3 YYY
        {
            get
            {
                return new Vector3(this.Y, this.Y, this.Y);
            }
        }

		/// <summary>
		/// XX
		/// </summary>
        public Vector2 XX
        {
            // The two-component swizzles follow the same rule, e.g. YX on (1, 2) gives (2, 1).
            get
            {
                return new Vector2(this.X, this.X);
            }
        }

		/// <summary>
		/// XY
		/// </summary>
        public Vector2 XY
        {
            get
            {
                return new Vector2(this.X, this.Y);
            }
        }

		/// <summary>
		/// YX
		/// </summary>
        public Vector2 YX
        {
            get
            {
                return new Vector2(this.Y, this.X);
            }
        }

		/// <summary>
		/// YY
		/// </summary>
        public Vector2 YY
        {
            get
            {
                return new Vector2(this.Y, this.Y);
            }
        }
    }
}
