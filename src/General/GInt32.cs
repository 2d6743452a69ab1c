using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GInt32 : GDbValue<int>
    {
        public GInt32(int? a_value)
            : base(a_value)
        {
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GInt32 Parse(object a_value)
        {
            object value = Plain(a_value);
            return new GInt32(value == null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }

        public static explicit operator int(GInt32 a_value)
        {
            return a_value.Value.Value;
        }
    }
}
