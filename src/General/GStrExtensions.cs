/*
 * Extension-method forms of the GStrFce cutting helpers, plus small string, StringBuilder and
 * assembly helpers. The one-marker CutFrom and CutTo pass false, so their results exclude the
 * marker.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Telvovio.General
{
    /// <summary>
    /// Extension methods used by the script engine; the cutting rules are those of GStrFce.
    /// </summary>
    public static class GStrExtensions
    {
        /// <summary>
        /// Uses LINQ Contains with default string equality, which is ordinal and case-sensitive; a
        /// null a_text matches a null entry.
        /// </summary>
        public static bool In(this string a_text, params string[] a_values)
        {
            return a_values.Contains(a_text);
        }

        public static string CutFrom(this string a_text, string a_marker)
        {
            return GStrFce.CutFrom(a_text, a_marker, false);
        }

        /// <summary>
        /// Searches a_search_text but cuts the receiver at the same index. Matching can therefore
        /// run on an upper-cased copy while the result keeps the original case.
        /// </summary>
        public static string CutFrom(this string a_text, string a_search_text, string a_marker, bool a_with_marker)
        {
            return GStrFce.CutFrom(a_text, a_search_text, a_marker, a_with_marker);
        }

        public static string CutTo(this string a_text, string a_marker)
        {
            return GStrFce.CutTo(a_text, a_marker, false);
        }

        public static bool EndsWith(this StringBuilder a_sb, string a_text, StringComparison a_comparison)
        {
            // This guard keeps the start index from going negative, and only the tail is copied
            // out of the builder.
            if (a_sb.Length < a_text.Length)
                return false;
            return a_sb.ToString(a_sb.Length - a_text.Length, a_text.Length).Equals(a_text, a_comparison);
        }

        public static Assembly GetAssembly(this object a_object)
        {
            return a_object.GetType().Assembly;
        }
    }
}
