using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GInt16 : GDbValue<short>
    {
        public GInt16(short? a_value)
            : base(a_value)
        {
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GInt16 Parse(object a_value)
        {
            object value = Plain(a_value);
            return new GInt16(value == null ? null : Convert.ToInt16(value, CultureInfo.InvariantCulture));
        }
    }
}
