/*
 * Evaluates an expression while reading it, by recursive descent. Each Parse method handles one
 * precedence tier and calls the next tighter one: || (loosest), &&, == !=, the comparisons, + -, *
 * /, unary operators, then numbers, variables and parentheses. So "1 + 2 * 3" gives 7, and "a || b
 * && c" groups as "a || (b && c)". The three fields hold the text, cursor and variables of the
 * current call and are reset by Parse, so one instance serves one Parse call at a time.
 */
using System;
using System.Collections;
using System.Globalization;

namespace RennoRio.Business
{
    /// <summary>
    /// Reads arithmetic and comparison expressions of composite definitions: numbers, variables,
    /// + - * /, parentheses, comparisons (&lt; &lt;= &gt; &gt;= == !=) and logical operators
    /// (&amp;&amp; || !), where comparisons and logical operators give 1 or 0.
    /// </summary>
    public class ExpressionParser
    {
        private string text;
        private int position;
        private Hashtable values;

        public double Parse(string expression, Hashtable variables)
        {
            // A null or empty expression fails in ParsePrimary with a FormatException at position
            // 0 rather than returning 0.
            text = expression ?? "";
            position = 0;
            values = variables ?? new Hashtable();
            double result = ParseOr();
            SkipSpaces();
            // Any unread text is an error, e.g. "1 2" reads 1 and then throws at the "2".
            if (position < text.Length)
            {
                throw Error();
            }
            return result;
        }

        private double ParseOr()
        {
            double left = ParseAnd();
            while (Take("||"))
            {
                double right = ParseAnd();
                // Both sides are always evaluated, so an unknown variable on the right throws even
                // when the left is already nonzero. Any nonzero value counts as true, so 2 || 0
                // gives 1.
                left = left != 0 || right != 0 ? 1 : 0;
            }
            return left;
        }

        private double ParseAnd()
        {
            double left = ParseEquality();
            while (Take("&&"))
            {
                double right = ParseEquality();
                left = left != 0 && right != 0 ? 1 : 0;
            }
            return left;
        }

        private double ParseEquality()
        {
            double left = ParseComparison();
            while (true)
            {
                if (Take("=="))
                {
                    // Doubles are compared exactly, and chains run left to right. "2 == 2 == 2"
                    // becomes (2 == 2) == 2, then 1 == 2, which gives 0.
                    left = left == ParseComparison() ? 1 : 0;
                }
                else if (Take("!="))
                {
                    left = left != ParseComparison() ? 1 : 0;
                }
                else
                {
                    return left;
                }
            }
        }

        private double ParseComparison()
        {
            double left = ParseSum();
            while (true)
            {
                // The two-character operators are tried before "<" and ">"; otherwise "a <= b"
                // would take "<" and then fail on "=".
                if (Take("<="))
                {
                    left = left <= ParseSum() ? 1 : 0;
                }
                else if (Take(">="))
                {
                    left = left >= ParseSum() ? 1 : 0;
                }
                else if (Take("<"))
                {
                    left = left < ParseSum() ? 1 : 0;
                }
                else if (Take(">"))
                {
                    left = left > ParseSum() ? 1 : 0;
                }
                else
                {
                    return left;
                }
            }
        }

        private double ParseSum()
        {
            double left = ParseProduct();
            while (true)
            {
                if (Take("+"))
                {
                    // The loop makes operators left-associative, so "5 - 2 - 1" gives (5 - 2) - 1
                    // = 2.
                    left += ParseProduct();
                }
                else if (Take("-"))
                {
                    left -= ParseProduct();
                }
                else
                {
                    return left;
                }
            }
        }

        private double ParseProduct()
        {
            double left = ParseUnary();
            while (true)
            {
                if (Take("*"))
                {
                    left *= ParseUnary();
                }
                else if (Take("/"))
                {
                    // Division by zero follows double rules, giving Infinity or NaN instead of
                    // throwing.
                    left /= ParseUnary();
                }
                else
                {
                    return left;
                }
            }
        }

        private double ParseUnary()
        {
            // Unary operators bind tighter than * and / and may repeat, so "--2" gives 2 and "-2 *
            // 3" gives -6.
            if (Take("-"))
            {
                return -ParseUnary();
            }
            if (Take("+"))
            {
                return ParseUnary();
            }
            // The Peek guard keeps "!=" from being read as logical not. "!0" gives 1, "!5" gives
            // 0, and "!a == b" groups as (!a) == b.
            if (!Peek("!=") && Take("!"))
            {
                return ParseUnary() == 0 ? 1 : 0;
            }
            return ParsePrimary();
        }

        private double ParsePrimary()
        {
            SkipSpaces();
            if (Take("("))
            {
                double inner = ParseOr();
                if (!Take(")"))
                {
                    throw Error();
                }
                return inner;
            }
            int start = position;
            // Digits and dots are gathered greedily, with no sign or exponent. ".5" reads as 0.5,
            // while "1.2.3" fails to parse.
            if (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.'))
            {
                while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.'))
                {
                    position++;
                }
                double number;
                if (!double.TryParse(text.Substring(start, position - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                {
                    // The cursor is moved back so that the error reports where the bad number
                    // starts.
                    position = start;
                    throw Error();
                }
                return number;
            }
            if (position < text.Length && (char.IsLetter(text[position]) || text[position] == '_'))
            {
                while (position < text.Length && (char.IsLetterOrDigit(text[position]) || text[position] == '_'))
                {
                    position++;
                }
                string name = text.Substring(start, position - start);
                if (!values.ContainsKey(name))
                {
                    throw new FormatException("Unknown variable '" + name + "' in expression: " + text);
                }
                // The invariant culture makes a string value such as "1.5" read the same under any
                // current culture.
                return Convert.ToDouble(values[name], CultureInfo.InvariantCulture);
            }
            throw Error();
        }

        private bool Peek(string token)
        {
            SkipSpaces();
            // Near the end of the text the compared span is shorter than the token, so no match is
            // reported. Even a failed Peek leaves the cursor past any whitespace.
            return string.CompareOrdinal(text, position, token, 0, token.Length) == 0;
        }

        private bool Take(string token)
        {
            if (!Peek(token))
            {
                return false;
            }
            position += token.Length;
            return true;
        }

        private void SkipSpaces()
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }
        }

        private FormatException Error()
        {
            return new FormatException("Cannot read expression at position " + position + ": " + text);
        }
    }
}
