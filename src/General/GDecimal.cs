using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GDecimal : IGDbType
    {
        public decimal? Value { get; }

        public GDecimal(decimal? a_value)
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
        public static GDecimal Parse(object a_value)
        {
            if (a_value == null || a_value is DBNull)
                return new GDecimal(null);
            if (a_value is IGDbType)
                return Parse(((IGDbType)a_value).DbValue);
            return new GDecimal(Convert.ToDecimal(a_value, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
