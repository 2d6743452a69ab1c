using System;
using System.Reflection;
using Telvovio.General;

namespace Telvovio.Support.EvaluationEngine
{
    public static class GAdtAppUtils
    {
        /// <summary>
        /// A GRevize made from the entry assembly's version; null when there is none.
        /// </summary>
        public static GRevize ReadAppParams()
        {
            Version v = Assembly.GetEntryAssembly()?.GetName().Version;
            string text = v == null ? "" : v.ToString();
            string error_text;
            return GRevize.IsValidRevize(text, out error_text) ? new GRevize(text) : null;
        }
    }
}
