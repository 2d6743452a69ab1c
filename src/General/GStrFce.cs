using System;

namespace Telvovio.General
{
    /// <summary>
    /// Text helpers used by the script engine. A trailing bool keeps the markers in the result
    /// when true.
    /// </summary>
    public static class GStrFce
    {
        /// <summary>
        /// The text after the first a_marker; "" when it is absent.
        /// </summary>
        public static string CutFrom(string a_text, string a_marker, bool a_with_marker = false)
        {
            return CutFrom(a_text, a_text, a_marker, a_with_marker);
        }

        /// <summary>
        /// Finds a_marker in a_search_text and cuts a_text at the same index, so the result keeps
        /// the case of a_text.
        /// </summary>
        public static string CutFrom(string a_text, string a_search_text, string a_marker, bool a_with_marker)
        {
            int i = a_search_text.IndexOf(a_marker, StringComparison.Ordinal);
            if (i < 0)
                return "";
            return a_text.Substring(a_with_marker ? i : i + a_marker.Length);
        }

        /// <summary>
        /// The text before the first a_marker; the whole text when it is absent.
        /// </summary>
        public static string CutTo(string a_text, string a_marker, bool a_with_marker = false)
        {
            int i = a_text.IndexOf(a_marker, StringComparison.Ordinal);
            if (i < 0)
                return a_text;
            return a_text.Substring(0, a_with_marker ? i + a_marker.Length : i);
        }

        public static string CutFromTo(string a_text, string a_from, string a_to, bool a_with_markers)
        {
            return CutFromTo(a_text, a_text, a_from, a_to, a_with_markers);
        }

        /// <summary>
        /// The text between the first a_from and the next a_to after it, both found in
        /// a_search_text; "" when a_from is absent, to the end when a_to is absent.
        /// </summary>
        public static string CutFromTo(string a_text, string a_search_text, string a_from, string a_to, bool a_with_markers)
        {
            int i = a_search_text.IndexOf(a_from, StringComparison.Ordinal);
            if (i < 0)
                return "";
            int start = i + a_from.Length;
            int j = a_search_text.IndexOf(a_to, start, StringComparison.Ordinal);
            if (j < 0)
                return a_text.Substring(a_with_markers ? i : start);
            if (a_with_markers)
                return a_text.Substring(i, j + a_to.Length - i);
            return a_text.Substring(start, j - start);
        }

        /// <summary>
        /// A copy of a_text of the same length in which every a_from and a_to nested inside the
        /// first a_from ... a_to pair is replaced by a space, so the first a_to after the first
        /// a_from in the copy is the one that matches it.
        /// </summary>
        public static string SubsSubstr(string a_text, string a_from, string a_to)
        {
            char[] result = a_text.ToCharArray();
            int i = a_text.IndexOf(a_from, StringComparison.Ordinal);
            if (i < 0)
                return a_text;
            int depth = 0;
            int k = i + a_from.Length;
            while (k < a_text.Length)
            {
                int len;
                if (string.CompareOrdinal(a_text, k, a_from, 0, a_from.Length) == 0)
                {
                    len = a_from.Length;
                    depth++;
                }
                else if (string.CompareOrdinal(a_text, k, a_to, 0, a_to.Length) == 0)
                {
                    if (depth == 0)
                        break;
                    len = a_to.Length;
                    depth--;
                }
                else
                {
                    k++;
                    continue;
                }
                for (int m = 0; m < len; m++)
                    result[k + m] = ' ';
                k += len;
            }
            return new string(result);
        }

        public static string Left(string a_text, int a_length)
        {
            if (a_length >= a_text.Length)
                return a_text;
            return a_text.Substring(0, Math.Max(0, a_length));
        }

        /// <summary>
        /// True for a non-empty run of digits, with an optional leading sign.
        /// </summary>
        public static bool IsNumber(string a_text)
        {
            string t = a_text.Trim();
            if (t.StartsWith("-") || t.StartsWith("+"))
                t = t.Substring(1);
            if (t.Length == 0)
                return false;
            foreach (char c in t)
            {
                if (c < '0' || c > '9')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The line without a trailing comment that starts with a_comment outside quotes.
        /// </summary>
        public static string VyhodKomentarRadek(string a_line, string a_comment)
        {
            char quote = ' ';
            for (int i = 0; i < a_line.Length; i++)
            {
                char c = a_line[i];
                if (quote != ' ')
                {
                    if (c == quote)
                        quote = ' ';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (string.CompareOrdinal(a_line, i, a_comment, 0, a_comment.Length) == 0)
                {
                    return a_line.Substring(0, i);
                }
            }
            return a_line;
        }
    }
}
