/*
 * Compiles an expression text once into a tree of closures and evaluates it on demand. The
 * constructor tokenizes the text, and a recursive-descent parser builds nested Func<object> values
 * by precedence: OR, AND, NOT, comparison, + and -, * and /, unary minus, then literals,
 * parentheses, names and calls. Names become lookups through the engine's ResolveName at every
 * evaluation. Calls bind by reflection to a public instance method of the engine's runtime type.
 * The token list is dropped after parsing, while the list of variable names read stays for
 * GetUserVariableList.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// A parsed expression of the script language. Names are resolved through the engine each
    /// time it is evaluated.
    /// </summary>
    public class Expression
    {
        private readonly GEvaluationEngine _engine;
        private readonly string _text;
        private readonly List<string> _variables = new List<string>();
        /// <summary>
        /// Closure for the whole expression; each Evaluate runs it anew, so variable values are
        /// read at that moment.
        /// </summary>
        private readonly Func<object> _root;
        /// <summary>
        /// Used only while parsing; the constructor sets _tokens to null afterwards.
        /// </summary>
        private List<string> _tokens;
        private int _pos;

        public Expression(GEvaluationEngine a_engine, string a_text)
        {
            _engine = a_engine;
            _text = a_text;
            _tokens = Tokenize(a_text);
            _pos = 0;
            _root = ParseOr();
            // Leftover tokens mean the text was not a single expression; "1 2" parses 1 and then
            // fails on "2".
            if (_pos < _tokens.Count)
                throw Error(_tokens[_pos]);
            _tokens = null;
        }

        public object Evaluate()
        {
            return _root();
        }

        /// <summary>
        /// The variable names the expression reads, once each, in order.
        /// </summary>
        public List<string> GetUserVariableList()
        {
            // Returns a copy, so callers cannot change the recorded list.
            return new List<string>(_variables);
        }

        /// <summary>
        /// Null for null, else invariant text: dates yyyy-MM-dd (with HH:mm:ss when they have a
        /// time), booleans true/false.
        /// </summary>
        public static string To_string(object a_value)
        {
            switch (a_value)
            {
                case null:
                case DBNull _:
                    return null;
                case string s:
                    return s;
                case bool b:
                    return b ? "true" : "false";
                case DateTime d:
                    // Only a time of exactly zero drops the time part; any other time prints whole
                    // seconds, and fractions are dropped.
                    return d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case IFormattable f:
                    // Numbers use the invariant format, so 1.5m gives "1.5" under any culture.
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return a_value.ToString();
            }
        }

        private GAdtInvalidSyntaxException Error(string a_token)
        {
            return new GAdtInvalidSyntaxException(21370105, 21300121, null, _text, a_token ?? "");
        }

        #region tokens
        private static List<string> Tokenize(string a_text)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < a_text.Length)
            {
                char c = a_text[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '\'' || c == '"')
                {
                    i++;
                    // Inside quotes a doubled quote is an escaped quote and is skipped as a pair,
                    // and the loop stops at a single quote; 'it''s' is one token, and '' is an
                    // empty string.
                    while (i < a_text.Length && !(a_text[i] == c && !(i + 1 < a_text.Length && a_text[i + 1] == c)))
                        i += a_text[i] == c ? 2 : 1;
                    // Running off the end means there was no closing quote.
                    if (i >= a_text.Length)
                        throw new GAdtInvalidSyntaxException(21370105, 21300121, null, a_text);
                    i++;
                }
                else if (char.IsDigit(c))
                {
                    // A dot continues a number only before another digit, so "1.5" is one token,
                    // while "1." yields "1" and then an error on the dot.
                    while (i < a_text.Length && (char.IsDigit(a_text[i]) || (a_text[i] == '.' && i + 1 < a_text.Length && char.IsDigit(a_text[i + 1]))))
                        i++;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    // Dots belong to names, so Con.x or a.b is a single name token.
                    while (i < a_text.Length && (char.IsLetterOrDigit(a_text[i]) || a_text[i] == '_' || a_text[i] == '.'))
                        i++;
                }
                else if (i + 1 < a_text.Length && new[] { "<>", "!=", "<=", ">=" }.Contains(a_text.Substring(i, 2)))
                {
                    i += 2;
                }
                else if ("()+-*/=<>,".IndexOf(c) >= 0)
                {
                    i++;
                }
                else
                {
                    throw new GAdtInvalidSyntaxException(21370105, 21300121, null, a_text, c.ToString());
                }
                tokens.Add(a_text.Substring(start, i - start));
            }
            return tokens;
        }

        private string Peek()
        {
            return _pos < _tokens.Count ? _tokens[_pos] : null;
        }

        private bool Accept(string a_token)
        {
            // Keywords match ignoring case, so or, Or and OR all work; the null that Peek returns
            // at the end never matches.
            if (string.Equals(Peek(), a_token, StringComparison.OrdinalIgnoreCase))
            {
                _pos++;
                return true;
            }
            return false;
        }

        private void Expect(string a_token)
        {
            if (!Accept(a_token))
                throw Error(Peek());
        }
        #endregion tokens

        #region parser
        /// <summary>
        /// Each binary level loops and nests to the left, so a OR b OR c evaluates as (a OR b) OR
        /// c.
        /// </summary>
        private Func<object> ParseOr()
        {
            Func<object> left = ParseAnd();
            while (Accept("OR"))
            {
                // The values are copied into l and r because left is reassigned; capturing left
                // itself would make the closure call itself.
                Func<object> l = left, r = ParseAnd();
                // || short-circuits, so the right side is skipped when the left is true. Each side
                // that is evaluated must be bool, or ToBool throws.
                left = () => ToBool(l()) || ToBool(r());
            }
            return left;
        }

        private Func<object> ParseAnd()
        {
            Func<object> left = ParseNot();
            while (Accept("AND"))
            {
                Func<object> l = left, r = ParseNot();
                left = () => ToBool(l()) && ToBool(r());
            }
            return left;
        }

        private Func<object> ParseNot()
        {
            // NOT binds tighter than AND but looser than comparison, so NOT a = b means NOT (a =
            // b).
            if (Accept("NOT"))
            {
                Func<object> e = ParseNot();
                return () => !ToBool(e());
            }
            return ParseCompare();
        }

        private Func<object> ParseCompare()
        {
            Func<object> left = ParseAdd();
            string op = Peek();
            // Only one comparison is taken here, so in a = b = c the "= c" is left over and
            // reported as an error by the enclosing parse.
            if (op == "=" || op == "<>" || op == "!=" || op == "<" || op == "<=" || op == ">" || op == ">=")
            {
                _pos++;
                Func<object> right = ParseAdd();
                return () => Compare(op, left(), right());
            }
            return left;
        }

        private Func<object> ParseAdd()
        {
            return ParseArithmetic(ParseMul, "+", "-");
        }

        private Func<object> ParseMul()
        {
            return ParseArithmetic(ParseUnary, "*", "/");
        }

        /// <summary>
        /// Operands read by a_next, joined left to right by a_op1 or a_op2.
        /// </summary>
        private Func<object> ParseArithmetic(Func<Func<object>> a_next, string a_op1, string a_op2)
        {
            Func<object> left = a_next();
            // Left nesting keeps left associativity, so 8 - 3 - 2 gives 3, not 7.
            while (Peek() == a_op1 || Peek() == a_op2)
            {
                string op = _tokens[_pos++];
                Func<object> l = left, r = a_next();
                left = () => Arithmetic(op, l(), r());
            }
            return left;
        }

        private Func<object> ParseUnary()
        {
            if (Accept("-"))
            {
                Func<object> e = ParseUnary();
                // Unary minus is computed as 0 - e, so -5 gives int -5, -NULL gives null and -'a'
                // throws.
                return () => Arithmetic("-", 0, e());
            }
            return ParsePrimary();
        }

        private Func<object> ParsePrimary()
        {
            string t = Peek();
            if (t == null)
                throw Error(null);
            _pos++;
            if (t == "(")
            {
                Func<object> e = ParseOr();
                Expect(")");
                return e;
            }
            if (t[0] == '\'' || t[0] == '"')
            {
                // Strips the quotes and turns each doubled quote back into one, so 'it''s' gives
                // it's.
                string s = t.Substring(1, t.Length - 2).Replace(new string(t[0], 2), t[0].ToString());
                return () => s;
            }
            if (char.IsDigit(t[0]))
            {
                // A dot makes a decimal; otherwise the value is an int when it fits and a long
                // when it doesn't, so 3000000000 becomes a long. The value is parsed once, and the
                // closure returns it on every call.
                object n;
                if (t.Contains("."))
                    n = decimal.Parse(t, CultureInfo.InvariantCulture);
                else if (int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out int i))
                    n = i;
                else
                    n = long.Parse(t, CultureInfo.InvariantCulture);
                return () => n;
            }
            if (char.IsLetter(t[0]) || t[0] == '_')
            {
                // TRUE, FALSE and NULL are recognised ignoring case.
                if (t.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                    return () => true;
                if (t.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    return () => false;
                if (t.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    return () => null;
                // A name followed by "(" is a call, not a variable.
                if (Accept("("))
                    return ParseCall(t);
                // Names starting with Con. are resolved like any other but not reported as user
                // variables; names differing only in case are recorded once.
                if (!t.StartsWith("Con.", StringComparison.OrdinalIgnoreCase) && !_variables.Contains(t, StringComparer.OrdinalIgnoreCase))
                    _variables.Add(t);
                return () => _engine.ResolveName(t);
            }
            throw Error(t);
        }

        private Func<object> ParseCall(string a_name)
        {
            List<Func<object>> args = new List<Func<object>>();
            if (!Accept(")"))
            {
                do
                {
                    args.Add(ParseOr());
                } while (Accept(","));
                Expect(")");
            }
            // Takes the first public instance method whose name matches ignoring case and that can
            // take the argument count, meaning at least as many parameters and no more required
            // ones than arguments. Among overloads, the order that reflection returns decides.
            MethodInfo method = _engine.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name.Equals(a_name, StringComparison.OrdinalIgnoreCase) && !m.IsGenericMethodDefinition)
                .FirstOrDefault(m => m.GetParameters().Length >= args.Count && m.GetParameters().Count(p => !p.IsOptional) <= args.Count);
            // A missing method fails at parse time, not at evaluation.
            if (method == null)
                throw new GAdtInvalidArgumentException(21370106, 21300122, null, a_name, args.Count.ToString());
            ParameterInfo[] pars = method.GetParameters();
            return () =>
            {
                object[] values = new object[pars.Length];
                for (int i = 0; i < pars.Length; i++)
                    values[i] = i < args.Count ? ConvertTo(args[i](), pars[i].ParameterType) : pars[i].DefaultValue;
                try
                {
                    return method.Invoke(_engine, values);
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrows the engine method's own exception with its stack trace instead of
                    // the reflection wrapper; the throw after it is never reached and only ends
                    // the catch block.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            };
        }
        #endregion parser

        #region operations
        private static object ConvertTo(object a_value, Type a_type)
        {
            // Null passes through unchanged, and a value already of the target type is not
            // converted.
            if (a_value == null || a_type == typeof(object) || a_type.IsInstanceOfType(a_value))
                return a_value;
            if (a_type == typeof(string))
                return To_string(a_value);
            Type t = Nullable.GetUnderlyingType(a_type) ?? a_type;
            // Enums parse from the value's text ignoring case, so "red" matches a member Red, and
            // a number's text parses as the underlying value.
            if (t.IsEnum)
                return Enum.Parse(t, To_string(a_value), true);
            // Other types go through Convert.ChangeType with the invariant culture, such as the
            // string "1.5" to decimal 1.5 or int 3 to long 3.
            return Convert.ChangeType(a_value, t, CultureInfo.InvariantCulture);
        }

        private static bool ToBool(object a_value)
        {
            if (a_value is bool)
                return (bool)a_value;
            // Only a real bool is accepted, so 1 or NULL used as a condition throws.
            throw new InvalidCastException(a_value == null ? "null" : a_value.GetType().ToString());
        }

        private static bool IsNumber(object a_value)
        {
            return a_value is int || a_value is long || a_value is short || a_value is decimal || a_value is double || a_value is float || a_value is byte;
        }

        private static bool IsInteger(object a_value)
        {
            return a_value is int || a_value is long || a_value is short || a_value is byte;
        }

        private static object Arithmetic(string a_op, object a_left, object a_right)
        {
            // A + with a string on either side concatenates text, and null becomes empty, so 'a' +
            // NULL gives "a" and 'n' + 1.5 gives "n1.5".
            if (a_op == "+" && (a_left is string || a_right is string))
                return To_string(a_left) + To_string(a_right);
            // Otherwise a NULL operand makes the whole result NULL.
            if (a_left == null || a_right == null)
                return null;
            if (!IsNumber(a_left) || !IsNumber(a_right))
                throw new InvalidCastException(a_left.GetType() + " " + a_op + " " + a_right.GetType());
            // All arithmetic runs in decimal, and the result type is chosen afterwards from the
            // operand types.
            decimal l = Convert.ToDecimal(a_left, CultureInfo.InvariantCulture);
            decimal r = Convert.ToDecimal(a_right, CultureInfo.InvariantCulture);
            decimal result;
            switch (a_op)
            {
                case "+":
                    result = l + r;
                    break;
                case "-":
                    result = l - r;
                    break;
                case "*":
                    result = l * r;
                    break;
                default:
                    // Division always returns a decimal, even for integers: 7 / 2 gives 3.5, and a
                    // zero divisor throws DivideByZeroException.
                    return l / r;
            }
            if (IsInteger(a_left) && IsInteger(a_right))
            {
                // Two integer operands give an int, which widens to a long when either operand is
                // a long or the result leaves the int range; 2147483647 + 1 gives long 2147483648.
                // Any non-integer operand keeps the decimal result.
                if (a_left is long || a_right is long || result < int.MinValue || result > int.MaxValue)
                    return (long)result;
                return (int)result;
            }
            return result;
        }

        private static object Compare(string a_op, object a_left, object a_right)
        {
            // With a NULL operand only = and <> give a real answer: NULL = NULL is true and NULL =
            // 1 is false, while every ordering comparison is false.
            if (a_left == null || a_right == null)
            {
                bool both = a_left == null && a_right == null;
                if (a_op == "=")
                    return both;
                if (a_op == "<>" || a_op == "!=")
                    return !both;
                return false;
            }
            int c;
            // Numbers of any kind compare by value as decimals, so 1 = 1.0 is true. Mixed other
            // types fall back to an ordinal comparison of their invariant text, so 10 = '10' is
            // true and '10' < '9' is true.
            if (IsNumber(a_left) && IsNumber(a_right))
                c = Convert.ToDecimal(a_left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(a_right, CultureInfo.InvariantCulture));
            else if (a_left is DateTime && a_right is DateTime)
                c = ((DateTime)a_left).CompareTo((DateTime)a_right);
            else if (a_left is bool && a_right is bool)
                c = ((bool)a_left).CompareTo((bool)a_right);
            else
                c = string.CompareOrdinal(To_string(a_left), To_string(a_right));
            switch (a_op)
            {
                case "=":
                    return c == 0;
                case "<>":
                case "!=":
                    return c != 0;
                case "<":
                    return c < 0;
                case "<=":
                    return c <= 0;
                case ">":
                    return c > 0;
                default:
                    // The default case covers >=, the only operator left after the parser's check.
                    return c >= 0;
            }
        }
        #endregion operations
    }
}
