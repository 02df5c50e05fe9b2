/*
 * Runs MathExpression.ParseAndEvaluate with a resolver that knows only "width", set to 10. It
 * checks operator precedence, that division groups from the left, and where a minus counts as a
 * sign. It also checks that unknown names, unbalanced parentheses and two operands in a row make
 * the call return false.
 */
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Tests.EngineMath
{
    public class ExpressionTests
    {
        /// <summary>
        /// The resolver passed to every call. It writes 10 for any name but returns true only for
        /// "width", so "height" fails to resolve.
        /// </summary>
        static bool Width(string name, out float value)
        {
            value = 10;
            return name == "width";
        }

        [Fact]
        public void EvaluatesWithNamesAndPrecedence()
        {
            // Traced: (10 + 2) * 3 / 4 gives 36 / 4 = 9.
            Assert.True(MathExpression.ParseAndEvaluate("(width + 2) * 3 / 4", Width, out float result));
            Assert.Equal(9f, result);
        }

        [Theory]
        [InlineData("3-2", 1f)]
        [InlineData("-(2)", -2f)]
        [InlineData("2*-3", -6f)]
        [InlineData("1/-(2)", -0.5f)]
        [InlineData("width-1", 9f)]
        [InlineData("8/2/2", 2f)]
        public void MinusIsASignOnlyWhereNoOperandPrecedesIt(string expr, float expected)
        {
            // "8/2/2" must come out as (8/2)/2 = 2, not 8/(2/2) = 8. "1/-(2)" shows that a minus
            // straight after an operator negates the whole bracket.
            Assert.True(MathExpression.ParseAndEvaluate(expr, Width, out float result));
            Assert.Equal(expected, result);
        }

        [Theory]
        [InlineData("height")]
        [InlineData("(1")]
        [InlineData("1)")]
        [InlineData("1 2")]
        public void RefusesUnknownNamesAndUnbalancedInput(string expr)
        {
            Assert.False(MathExpression.ParseAndEvaluate(expr, Width, out _));
        }
    }
}
