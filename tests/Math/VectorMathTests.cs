/*
 * Checks vector, angle and quaternion arithmetic on cases with known answers. Results are compared
 * through Near, which accepts any difference shorter than 1e-4. It covers the cross product,
 * length, 2D rotation, signed angle difference, quaternion composition and inverse, from-to, look
 * and yaw-pitch rotations, and barycentric round trips.
 */
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Tests.EngineMath
{
    public class VectorMathTests
    {
        static void Near(Vector3 expected, Vector3 actual)
        {
            // Measuring the length of the difference lets small float rounding from sines and
            // cosines pass where exact component equality would fail.
            Assert.True((expected - actual).Length < 1e-4f, $"expected {expected}, got {actual}");
        }

        [Fact]
        public void VectorsAnglesAndQuaternionsCompute()
        {
            Near(new Vector3(0, 0, 1), new Vector3(1, 0, 0).Cross(new Vector3(0, 1, 0)));
            // 3-4-5 triangle: sqrt(9 + 16) = 5.
            Assert.Equal(5f, new Vector3(3, 4, 0).Length);
            Assert.Equal(0f, Vector2.Rotate(new Vector2(1, 0), Angle.FromDegrees(90)).X, 5);
            // Going from 170 to -170 degrees crosses 180, so the smallest signed step is +20
            // degrees, not -340.
            Assert.Equal(20f, Angle.SmallestSignedDifference(Angle.FromDegrees(170), Angle.FromDegrees(-170)).Degrees, 3);
            Assert.Equal(90f, Vector3.AngleAroundAxis(new Vector3(0, 1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1)).Degrees, 3);

            var quarter = Quaternion.FromAngleAxis(Angle.FromDegrees(90), new Vector3(0, 0, 1));
            // A quarter turn about Z takes X to Y. Applied twice it takes X to -X, and the inverse
            // undoes one turn.
            Near(new Vector3(0, 1, 0), quarter * new Vector3(1, 0, 0));
            Near(new Vector3(-1, 0, 0), (quarter * quarter) * new Vector3(1, 0, 0));
            Near(new Vector3(1, 0, 0), quarter.Inverse() * (quarter * new Vector3(1, 0, 0)));

            // (1,2,2) has length sqrt(1 + 4 + 4) = 3, so dir is a unit vector.
            var dir = new Vector3(1, 2, 2) / 3;
            Near(dir, Quaternion.FromToRotation(new Vector3(1, 0, 0), dir) * new Vector3(1, 0, 0));
            var look = Quaternion.LookRotation(dir, Vector3.Up);
            Assert.True(look.IsValid);
            // The look rotation built towards dir must carry Vector3.Front onto dir.
            Near(dir, look * Vector3.Front);

            // Yaw from -Z towards +X and pitch towards Up, as TargetControllerComponent measures them.
            Angle yaw = GameMath.Atan2(dir.X, -dir.Z);
            // Pitch is the angle above the XZ plane: atan2(2/3, sqrt(1/9 + 4/9)).
            Angle pitch = GameMath.Atan2(dir.Y, GameMath.Sqrt(dir.X * dir.X + dir.Z * dir.Z));
            Near(dir, Quaternion.FromYawPitch(yaw, pitch) * Vector3.Front);
        }

        [Fact]
        public void BarycentricWeightsRoundTrip()
        {
            // p = (1,2) lies inside the triangle (0,0), (4,0), (0,4). Converting its weights back
            // gives p exactly, and the same weights on the matching 3D triangle give (1,2,0).
            Vector2 p1 = new Vector2(0, 0), p2 = new Vector2(4, 0), p3 = new Vector2(0, 4), p = new Vector2(1, 2);
            Vector2 weights = p.ToBarycentric(p1, p2, p3);
            Assert.Equal(p, weights.FromBarycentric(p1, p2, p3));
            Near(new Vector3(1, 2, 0), weights.FromBarycentric(new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(0, 4, 0)));
        }
    }
}
