using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GBoolean : GDbValue<bool>
    {
        public GBoolean(bool? a_value)
            : base(a_value)
        {
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GBoolean Parse(object a_value)
        {
            object value = Plain(a_value);
            return new GBoolean(value == null ? null : Convert.ToBoolean(value, CultureInfo.InvariantCulture));
        }
    }
}
