using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GInt64 : GDbValue<long>
    {
        public GInt64(long? a_value)
            : base(a_value)
        {
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GInt64 Parse(object a_value)
        {
            object value = Plain(a_value);
            return new GInt64(value == null ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }
    }
}
