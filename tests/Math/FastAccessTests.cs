/*
 * Reads and writes members of Color, Vector2 and Angle values through integer tokens. The tokens
 * come from FastAccess.GetFastToken or from the instance's own GetFastToken, and are passed to
 * GetFastValue and SetFastValue on the IFastAccess value. A token of 0 means the member has no
 * fast access.
 */
using Ixtarex.Aspects;
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Tests.EngineMath
{
    public class FastAccessTests
    {
        [Fact]
        public void TokensReadAndWriteMembers()
        {
            IFastAccess color = new Color(0.1f, 0.2f, 0.3f, 1);
            // Color's R field is expected to have token 1 exactly, while Vector2's X is only
            // required to be nonzero.
            int r = FastAccess.GetFastToken(typeof(Color), typeof(Color).GetField("R"));
            Assert.Equal(1, r);
            color.SetFastValue(r, 0.5f);
            // The changed R is read back from the same IFastAccess reference that was set.
            Assert.Equal(0.5f, ((Color)color).R);

            IFastAccess vector = new Vector2(3, 4);
            int x = FastAccess.GetFastToken(typeof(Vector2), typeof(Vector2).GetField("X"));
            Assert.NotEqual(0, x);
            vector.SetFastValue(x, 7f);
            Assert.Equal(7f, vector.GetFastValue(x));

            IFastAccess angle = Angle.FromDegrees(90);
            int degrees = angle.GetFastToken(typeof(Angle).GetProperty("Degrees"));
            Assert.NotEqual(0, degrees);
            // GetFastValue returns object, so it is cast to float and compared to three decimal
            // places.
            Assert.Equal(90f, (float)angle.GetFastValue(degrees), 3);
        }

        [Fact]
        public void MembersWithoutTokenGiveZero()
        {
            // A method and Time.Seconds both give 0, the no-token value.
            Assert.Equal(0, FastAccess.GetFastToken(typeof(Vector2), typeof(Vector2).GetMethod("Normalize")));
            Assert.Equal(0, FastAccess.GetFastToken(typeof(Time), typeof(Time).GetProperty("Seconds")));
        }
    }
}
