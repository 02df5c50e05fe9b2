/*
 * Holds an axis-aligned 2D rectangle stored as a corner plus width and height, with derived edges
 * and center. It offers tests for points, other rectangles and lines, tolerance-based equality,
 * scaling about the center and bounding unions. Union relies on LINQ Min and Max over its inputs.
 */
using System.Linq;

namespace Ixtarex.Engine
{
    public struct Rect
    {
        public float X;             ///<summary>x-coordinate of the rectangle's top-left corner</summary>
        public float Y;             ///<summary>y-coordinate of the rectangle's top-left corner</summary>
        public float Width;         ///<summary>width</summary>
        public float Height;        ///<summary>height</summary>

        public Rect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Normalizes any two opposite corners into a minimum corner and positive extents. For
        /// example, begin (3,5) and end (1,2) give X=1, Y=2, Width=2, Height=3.
        /// </summary>
        public Rect(Vector2 begin, Vector2 end)
        {
            X = GameMath.Min(begin.X, end.X);
            Y = GameMath.Min(begin.Y, end.Y);
            Width = GameMath.Abs(end.X - begin.X);
            Height = GameMath.Abs(end.Y - begin.Y);
        }

        /// <summary>x max</summary>
        public float XMax { get { return X + Width; } }
        /// <summary>y max</summary>
        public float YMax { get { return Y + Height; } }
        /// <summary>Returns the center of the rectangle</summary>
        public Vector2 Center { get { return new Vector2(X + 0.5f * Width, Y + 0.5f * Height); } }

        /// <summary>Checks inclusivity</summary>
        public bool Contains(Vector2 p)
        {
            // Points lying exactly on XMax or YMax count as inside, so the test is closed on all
            // four edges.
            return !(p.X < X) && !(p.Y < Y) && !(p.X > XMax) && !(p.Y > YMax);
        }

        public bool Overlaps(Rect r)
        {
            // The comparisons are strict, so rectangles that only share an edge or a corner do not
            // overlap.
            return X < r.XMax && XMax > r.X && Y < r.YMax && YMax > r.Y;
        }

        public bool Intersects(Line2 line)
        {
            // Check if all the points are on one side;
            float a = line.End.Y - line.Start.Y;
            // a, b and c define the implicit line a*x + b*y + c = 0 through Start and End. The
            // sign of this expression tells which side of the line a point is on.
            float b = line.Start.X - line.End.X;
            float c = line.End.X * line.Start.Y - line.Start.X * line.End.Y;
            // Each flag records whether one corner lies strictly on the positive side. A corner
            // exactly on the line counts as the non-positive side.
            bool s1 = (a * X + b * Y + c) > 0;
            bool s2 = (a * X + b * YMax + c) > 0;
            bool s3 = (a * XMax + b * Y + c) > 0;
            bool s4 = (a * XMax + b * YMax + c) > 0;
            if ((s1 && s2 && s3 && s4) ||
               (!s1 && !s2 && !s3 && !s4))
            {
                // If all four corners are on the same side, the infinite line misses the
                // rectangle.
                return false;
            }

            // Check if both end points lie beyond the same edge of the rectangle
            if ((line.Start.X > XMax && line.End.X > XMax) ||
                (line.Start.X < X && line.End.X < X) ||
                (line.Start.Y > YMax && line.End.Y > YMax) ||
                (line.Start.Y < Y && line.End.Y < Y))
            {
                return false;
            }
            return true;
        }

        public static bool operator ==(Rect lhs, Rect rhs)
        {
            // Compares the fields through GameMath.FPEqual rather than exact float equality.
            return GameMath.FPEqual(lhs.X, rhs.X) &&
                GameMath.FPEqual(lhs.Y, rhs.Y) &&
                GameMath.FPEqual(lhs.Width, rhs.Width) &&
                GameMath.FPEqual(lhs.Height, rhs.Height);
        }

        public static bool operator !=(Rect lhs, Rect rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj)
        {
            // A non-Rect or null argument returns false rather than throwing on the cast.
            return !ReferenceEquals(obj, null) && obj is Rect && this == (Rect)obj;
        }

        public bool Equals(Rect v)
        {
            return this == v;
        }

        public override int GetHashCode()
        {
            // Combines the four field hashes with the usual multiply-by-23 scheme; unchecked lets
            // the arithmetic wrap on overflow.
            return unchecked(((((17 * 23) + X.GetHashCode()) * 23 + Y.GetHashCode()) * 23 + Width.GetHashCode()) * 23 + Height.GetHashCode());
        }

        public override string ToString()
        {
            return string.Format("(x={0}, y={1}, w={2}, h={3})", X, Y, Width, Height);
        }

        public static Rect ScaleFromCenter(Rect rect, float scale)
        {
            // For example, rect (0,0,4,2) with scale 0.5 gives w=2, h=1 and center (2,1), which
            // yields (1,0.5,2,1).
            float w = scale * rect.Width, h = scale * rect.Height;
            Vector2 c = rect.Center;        // Calculate it once
            return new Rect(c.X - w / 2, c.Y - h / 2, w, h);
        }

        public Rect Union(Rect rect)
        {
            // Forwards to the params overload with exactly two rectangles.
            return Union(this, rect);
        }

        public static Rect Union(params Rect[] rectangles)
        {
            // Enumerable.Min and Max throw on an empty array, so at least one rectangle must be
            // passed. The result is the smallest rectangle that covers them all.
            float xmin = rectangles.Min(x => x.X);
            float xmax = rectangles.Max(x => x.XMax);
            float ymin = rectangles.Min(x => x.Y);
            float ymax = rectangles.Max(x => x.YMax);
            return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        }

        public static Rect Unit { get { return new Rect(0, 0, 1, 1); } }
    }
} // namespace Ixtarex.Engine
