/*
 * Evaluates an infix arithmetic expression to a float by the shunting-yard method, applying each
 * operator as soon as it is popped instead of building postfix output. TokenRegex splits the text
 * into numbers, signs, operators, parentheses and names. ParseAndEvaluate keeps an operand stack
 * and an operator stack, and GetOperatorPrecedence and IsOperator decide when to pop. Names are
 * resolved through the caller's delegate, and errors found during evaluation return false with
 * result left at 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixtarex.Engine
{
    public static class MathExpression
    {
        /// <summary>
        /// Maps a name to its value; returning false makes the whole evaluation fail.
        /// </summary>
        public delegate bool GetNamedConstantValueDelegate(string identifier, out float value);

        /// <summary>
        /// A '-' is read as a sign only where no operand precedes it, so "3-2" is 3 minus 2 and
        /// "2*-3" is 2 times -3; a sign before '(' or a name is "neg". Characters that match no
        /// group are skipped silently.
        /// </summary>
        public static Regex TokenRegex = new Regex(@"(?<num>(?:(?<![\w.)]\s*)-)?(\d+\.?\d*)|(\.\d+))|(?<neg>(?<![\w.)]\s*)-(?=\s*[\(a-zA-Z_]))|(?<op>[\+\-\*/])|(?<pr>[\(\)])|(?<id>[a-zA-Z_][a-zA-Z_0-9]*)", RegexOptions.Compiled);

        public static bool ParseAndEvaluate(string expr, GetNamedConstantValueDelegate GetNamedConstantValue, out float result)
        {
            result = 0;
            var outputStack = new Stack<float>();
            var operatorStack = new Stack<char>();
            // Pops the right operand first, so for "8-3" left is 8 and right is 3. '~' is the sign
            // operator and multiplies, which is why a sign is pushed as the operand -1.
            var applyOverStack = new Action<char>((op) =>
            {
                float right = outputStack.Pop();
                float left = outputStack.Pop();
                float res = 0;
                switch (op)
                {
                    case '*':
                    case '~':
                        res = left * right;
                        break;
                    case '/':
                        res = left / right;
                        break;
                    case '-':
                        res = left - right;
                        break;
                    case '+':
                        res = left + right;
                        break;
                }
                outputStack.Push(res);
            });

            // Wrapping the expression in parentheses makes the final ')' flush every remaining
            // operator, so no separate drain step follows the loop. Example "2+3*4": '*' outranks
            // '+' and stays stacked, then the closing ')' applies '*' for 12 and '+' for 14.
            foreach (Match match in TokenRegex.Matches($"({expr})"))
            {
                if (match.Groups["num"].Captures.Count > 0)
                {
                    outputStack.Push(float.Parse(match.Value, CultureInfo.InvariantCulture));
                    continue;
                }
                if (match.Groups["neg"].Captures.Count > 0)
                {
                    // A sign multiplies what follows by -1, binding tighter than any operator.
                    outputStack.Push(-1);
                    // Example "-(2+3)*4": -1 and '~' are stacked, and the inner group gives 5.
                    // Then '*' pops '~' (precedence 4) to make -5, and the result is -20.
                    operatorStack.Push('~');
                    continue;
                }
                if (match.Groups["op"].Captures.Count > 0)
                {
                    char currentOperator = match.Value[0];

                    // Pops while the top operator has equal or higher precedence, which makes
                    // operators of the same level left-associative: "8-3-2" applies 8-3 before
                    // pushing the second '-', giving 3.
                    while (operatorStack.Count > 0)
                    {
                        char stackTopOper = operatorStack.Peek();
                        if (!IsOperator(stackTopOper))
                        {
                            break;
                        }

                        int currentPrecedence = GetOperatorPrecedence(currentOperator);
                        int topOperatorPrecedence = GetOperatorPrecedence(stackTopOper);
                        if (currentPrecedence == topOperatorPrecedence || currentPrecedence < topOperatorPrecedence)
                        {
                            operatorStack.Pop();
                            // Fewer than two operands means a binary operator lacks a side, e.g.
                            // "2*+3", where '+' pops '*' with only 2 stacked.
                            if (outputStack.Count >= 2)
                            {
                                applyOverStack(stackTopOper);
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    operatorStack.Push(currentOperator);

                    continue;
                }
                if (match.Groups["pr"].Captures.Count > 0)
                {
                    char parenthesis = match.Value[0];
                    if (parenthesis == '(')
                    {
                        operatorStack.Push(parenthesis);
                        continue;
                    }
                    // A ')' applies operators until its '(' is found. Running out first means an
                    // unbalanced ')', as in "2)".
                    bool foundClosing = false;
                    while (!foundClosing && operatorStack.Count > 0)
                    {
                        char op = operatorStack.Pop();
                        if (op == '(')
                        {
                            foundClosing = true;
                            break;
                        }

                        if (IsOperator(op) && outputStack.Count >= 2)
                        {
                            applyOverStack(op);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    if (!foundClosing)
                    {
                        return false;
                    }
                    continue;
                }
                if (match.Groups["id"].Captures.Count > 0)
                {
                    // Without a resolver, every name is an error.
                    if (GetNamedConstantValue != null)
                    {
                        float namedValue;
                        if (GetNamedConstantValue(match.Value, out namedValue))
                        {
                            outputStack.Push(namedValue);
                            continue;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                // If we get here it means nothing got matched
                return false;
            }
            // A leftover operator means an unclosed '(' in the input. More than one operand means
            // values with no operator between them, as in "2 3".
            if (operatorStack.Count > 0 || outputStack.Count != 1)
            {
                return false;
            }
            result = outputStack.Pop();
            return true;
        }

        /// <summary>
        /// Higher binds tighter: the sign is 4, multiply and divide are 3, and everything else is
        /// 2, so the '.' case gives the same as the default.
        /// </summary>
        private static int GetOperatorPrecedence(char op)
        {
            switch (op)
            {
                case '~':
                    return 4;
                case '*':
                case '/':
                    return 3;
                case '+':
                case '-':
                case '.':
                    return 2;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Every character except a parenthesis counts as an operator, so '(' is the only stack
        /// entry that stops a pop loop.
        /// </summary>
        private static bool IsOperator(char token)
        {
            return (token != '(' && token != ')');
        }
    }
}
