/*
 * Checks easing curves, decay, SmoothDamp and numeric helpers against values worked out by hand
 * from their formulas.
 */
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Tests.EngineMath
{
    public class EasingTests
    {
        [Fact]
        public void EasingCurvesAndNumericsFollowTheirFormulas()
        {
            var transition = new Transition(2, 10, 20, Transition.Smoothing.Quadratic, Transition.Smoothing.Quadratic);
            transition.CurrentTime = 1;
            // A two-second quadratic transition from 10 to 20, halfway through, gives the midpoint
            // 15.
            Assert.Equal(15f, transition.Value);

            var decay = new Decay(8, 0, Time.FromSeconds(1));
            decay.Update(Time.FromSeconds(0.5f));
            // Expected 8 − 8 × 0.6931472 × 0.5 ≈ 5.2274, to 4 decimal places.
            Assert.Equal(8 - 8 * 0.6931472f * 0.5f, decay.Value, 4);

            var ease = new CubicBezier(new Vector2(0, 0), new Vector2(0.42f, 0), new Vector2(0.58f, 1), new Vector2(1, 1));
            // With control points mirrored about the centre, x = 0.5 gives y = 0.5.
            Assert.Equal(0.5f, ease.GetY(0.5f), 3);

            float velocity = 0;
            float value = GameMath.SmoothDamp(0, 10, ref velocity, Time.FromSeconds(1), Time.FromSeconds(0.1f), 100);
            Assert.InRange(value, 0.01f, 1f);
            Assert.True(velocity > 0);
            velocity = 0;
            // The last argument caps the speed: at 1 per second over 0.1 s the value can move at
            // most 0.1.
            value = GameMath.SmoothDamp(0, 100, ref velocity, Time.FromSeconds(1), Time.FromSeconds(0.1f), 1);
            Assert.InRange(value, 0.01f, 0.1f);

            // Simpson's rule is exact for x², so four intervals over [0, 1] give 1/3.
            Assert.Equal(1f / 3, Numerics.SimpsonRule(x => x * x, 0, 1, 4), 4);
            // 2 in binary is 10; mirrored about the point it is 0.01, which is 0.25.
            Assert.Equal(0.25f, Numerics.VanDerCorput(2));
            Assert.Equal(1f, Numerics.HemisphereUniformMap(new Vector2(0.3f, 0.7f)).Length, 4);
        }

        [Fact]
        public void LinearCubicBezierGivesItsX()
        {
            // With control points on the diagonal the curve is y = x, so GetY(0.25) returns 0.25.
            var linear = new CubicBezier(new Vector2(0, 0), new Vector2(1 / 3f, 1 / 3f), new Vector2(2 / 3f, 2 / 3f), new Vector2(1, 1));
            Assert.Equal(0.25f, linear.GetY(0.25f), 4);
        }
    }
}
