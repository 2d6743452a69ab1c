using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GDate : GDbValue<DateTime>
    {
        public GDate(DateTime? a_value)
            : base(a_value?.Date)
        {
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GDate Parse(object a_value)
        {
            object value = Plain(a_value);
            return new GDate(value == null ? null : Convert.ToDateTime(value, CultureInfo.InvariantCulture));
        }
    }
}
