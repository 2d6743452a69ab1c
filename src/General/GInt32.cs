using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GInt32 : IGDbType
    {
        public int? Value { get; }

        public GInt32(int? a_value)
        {
            Value = a_value;
        }

        public object DbValue
        {
            get { return Value; }
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GInt32 Parse(object a_value)
        {
            if (a_value == null || a_value is DBNull)
                return new GInt32(null);
            if (a_value is IGDbType)
                return Parse(((IGDbType)a_value).DbValue);
            return new GInt32(Convert.ToInt32(a_value, CultureInfo.InvariantCulture));
        }

        public static explicit operator int(GInt32 a_value)
        {
            return a_value.Value.Value;
        }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
