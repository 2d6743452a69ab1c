using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GInt64 : IGDbType
    {
        public long? Value { get; }

        public GInt64(long? a_value)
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
        public static GInt64 Parse(object a_value)
        {
            if (a_value == null || a_value is DBNull)
                return new GInt64(null);
            if (a_value is IGDbType)
                return Parse(((IGDbType)a_value).DbValue);
            return new GInt64(Convert.ToInt64(a_value, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
