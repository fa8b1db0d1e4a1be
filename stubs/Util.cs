// Stand-in for the agent's framework (namespace dradaria.agent.framework.util): time text, quoting,
// message texts, reverse Polish arithmetic and regular-expression search.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace dradaria.agent.framework.util
{
    public static class Utility
    {
        /// <summary>
        /// The local time as "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public static string GetCurrentTimeString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts double quotes round the value; a double quote inside it gets a backslash before it.
        /// </summary>
        public static string SQLQuote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>
    /// Message texts. The agent looks each message id up in its table of texts; with no table, a
    /// message id stands for its own text, so the ids stay in every message.
    /// </summary>
    public static class NLocalMsg
    {
        /// <summary>
        /// The message for each part (a message id or plain text), joined by spaces.
        /// </summary>
        public static string Get_Exception_String(params string[] parts)
        {
            return string.Join(" ", parts);
        }

        /// <summary>
        /// The message for one id, ready for a value to be appended; the number picks the form of the
        /// text in the agent's table, which has no meaning without one.
        /// </summary>
        public static string Get_Exception_String(string id, int form)
        {
            return id + ": ";
        }
    }

    public class RPNCalculation
    {
        /// <summary>
        /// Works out a space-separated reverse Polish expression of numbers and + - * /. Returns 0
        /// with the value in result, -1 for a division by zero, -2 for an empty expression, -3 for an
        /// operator short of operands or numbers left over, -4 for a token that is no number.
        /// </summary>
        public int Calculate(string rpn, ref double result)
        {
            string[] tokens = (rpn ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return -2;
            }

            Stack<double> stack = new Stack<double>();
            foreach (string token in tokens)
            {
                if (token.Length == 1 && "+-*/".IndexOf(token[0]) >= 0)
                {
                    if (stack.Count < 2)
                    {
                        return -3;
                    }
                    double right = stack.Pop();
                    double left = stack.Pop();
                    switch (token[0])
                    {
                        case '+':
                            stack.Push(left + right);
                            break;
                        case '-':
                            stack.Push(left - right);
                            break;
                        case '*':
                            stack.Push(left * right);
                            break;
                        default:
                            if (right == 0)
                            {
                                return -1;
                            }
                            stack.Push(left / right);
                            break;
                    }
                }
                else
                {
                    double number;
                    if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    {
                        return -4;
                    }
                    stack.Push(number);
                }
            }

            if (stack.Count != 1)
            {
                return -3;
            }
            result = stack.Pop();
            return 0;
        }
    }

    public static class RegexCommand
    {
        /// <summary>
        /// Whether the pattern matches anywhere in the input; a null input never matches.
        /// </summary>
        public static bool Search(string input, string pattern, bool ignoreCase)
        {
            return input != null
                && Regex.IsMatch(input, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }
    }
}
