/*
 * Checks planes, spheres, axis boxes and 2D and 3D lines against hand-worked answers. It also
 * checks that AxisBox3 treats a Line3 as an endless line, as a ray from its first point or as a
 * segment between its points, depending on which method is called.
 */
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Tests.EngineMath
{
    public class GeometryTests
    {
        [Fact]
        public void GeometryQueriesAnswer()
        {
            // All three points have y = 1, so the plane is y = 1. The point (5,3,5) lies 2 above
            // it, and the vertical line from the origin to (0,2,0) crosses it at (0,1,0).
            var plane = Plane.FromPoints(new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 1));
            Assert.Equal(2f, plane.DistanceToPoint(new Vector3(5, 3, 5)), 4);
            Assert.Equal(new Vector3(0, 1, 0), plane.IntersectWithLine(new Line3(new Vector3(0, 0, 0), new Vector3(0, 2, 0))));

            // The ray leaves the origin along +Z, and the unit sphere centred at z = 5 is first
            // hit at z = 4.
            Assert.True(new Sphere(new Vector3(0, 0, 5), 1).IntersectsWithRay(new Line3(new Vector3(0, 0, 0), new Vector3(0, 0, 1)), out var near, out var far));
            Assert.Equal(new Vector3(0, 0, 4), near);

            var box = AxisBox3.FromPoints(new Vector3(2, -1, -1), new Vector3(4, 1, 1));
            Assert.True(box.Contains(new Vector3(3, 0, 0)));
            // The segment from x = 0 to 10 enters the box at its x = 2 face.
            Assert.True(box.IntersectsWithSegment(new Line3(new Vector3(0, 0, 0), new Vector3(10, 0, 0)), out var enter, out var leave));
            Assert.Equal(new Vector3(2, 0, 0), enter);

            // The two diagonals of the square from 0 to 2 cross at its centre, (1,1).
            Assert.Equal(new Vector2(1, 1), Line2.FromPoints(new Vector2(0, 0), new Vector2(2, 2)).Intersect(Line2.FromPoints(new Vector2(0, 2), new Vector2(2, 0))));
            // One line runs along Z through the origin and the other along X at y = 1, so their
            // closest gap is 1.
            Assert.Equal(1f, Line3.LineToLineDistance(new Line3(new Vector3(0, 0, -5), new Vector3(0, 0, 5)), new Line3(new Vector3(-5, 1, 0), new Vector3(5, 1, 0))), 4);
        }

        [Fact]
        public void ParallelLinesKeepTheirGap()
        {
            var line1 = new Line3(new Vector3(0, 0, 0), new Vector3(10, 0, 0));
            var line2 = new Line3(new Vector3(1, 1, 0), new Vector3(21, 1, 0));
            // Both lines run along X, at y = 0 and y = 1. They have different lengths, yet the
            // squared distance is 1 * 1 = 1.
            Assert.Equal(1f, Line3.LineToLineDistanceSq(line1, line2), 4);
        }

        [Fact]
        public void LinesHitBoxesOnBothSidesWhileRaysAndSegmentsDoNot()
        {
            var box = AxisBox3.FromPoints(new Vector3(2, -1, -1), new Vector3(4, 1, 1));
            var beyond = new Line3(new Vector3(10, 0, 0), new Vector3(11, 0, 0));
            // Extended both ways, the line through (10,0,0) and (11,0,0) crosses the box at x = 2
            // and x = 4. The ray starting at 10 points away from the box and the segment stops at
            // 11, so both of those miss.
            Assert.True(box.IntersectsWithLine(beyond, out var p1, out var p2));
            Assert.Equal(new Vector3(2, 0, 0), p1);
            Assert.Equal(new Vector3(4, 0, 0), p2);
            Assert.False(box.IntersectsWithRay(beyond, out _, out _));
            Assert.False(box.IntersectsWithSegment(beyond, out _, out _));
        }
    }
}
