using System.Runtime.InteropServices;

namespace Ixtarex.Engine.UI.Flash.Geom
{
    /// <summary>
    /// Axis-aligned rectangle in pixels. A negative width or height marks it invalid (empty), and
    /// expanding an invalid rectangle takes the other one as it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rectangle
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        /// <summary>
        /// The extreme position and negative size make IsValid false, and any valid rectangle
        /// expanded into it replaces it.
        /// </summary>
        public static readonly Rectangle Invalid = new Rectangle(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);

        public Rectangle(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float Left { get { return X; } }
        public float Top { get { return Y; } }
        public float Right { get { return X + Width; } }
        public float Bottom { get { return Y + Height; } }

        /// <summary>
        /// Zero width or height counts as valid, which lets Expand(x, y) add a single point.
        /// </summary>
        public bool IsValid { get { return Width >= 0 && Height >= 0; } }

        public void Expand(Rectangle other)
        {
            if (!other.IsValid)
                return;
            if (!IsValid)
            {
                this = other;
                return;
            }
            // Right and bottom are taken before X and Y move. (0,0,10,10) expanded by point (20,5)
            // gives (0,0,20,10).
            float right = System.Math.Max(Right, other.Right);
            float bottom = System.Math.Max(Bottom, other.Bottom);
            X = System.Math.Min(X, other.X);
            Y = System.Math.Min(Y, other.Y);
            Width = right - X;
            Height = bottom - Y;
        }

        public void Expand(float x, float y)
        {
            Expand(new Rectangle(x, y, 0, 0));
        }

        public bool ContainsPoint(Vector2 point)
        {
            // Edges are inclusive; an invalid rectangle contains nothing.
            return IsValid && point.X >= Left && point.X <= Right && point.Y >= Top && point.Y <= Bottom;
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ", " + Width + ", " + Height + ")";
        }
    }
}
