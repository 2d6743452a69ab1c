using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GDecimal : GDbValue<decimal>
    {
        public GDecimal(decimal? a_value)
            : base(a_value)
        {
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GDecimal Parse(object a_value)
        {
            object value = Plain(a_value);
            return new GDecimal(value == null ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture));
        }
    }
}
