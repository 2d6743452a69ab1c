using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GDateTime : GDbValue<DateTime>
    {
        public GDateTime(DateTime? a_value)
            : base(a_value)
        {
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GDateTime Parse(object a_value)
        {
            object value = Plain(a_value);
            return new GDateTime(value == null ? null : Convert.ToDateTime(value, CultureInfo.InvariantCulture));
        }
    }
}
