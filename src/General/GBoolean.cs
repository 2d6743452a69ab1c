using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GBoolean : IGDbType
    {
        public bool? Value { get; }

        public GBoolean(bool? a_value)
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
        public static GBoolean Parse(object a_value)
        {
            if (a_value == null || a_value is DBNull)
                return new GBoolean(null);
            if (a_value is IGDbType)
                return Parse(((IGDbType)a_value).DbValue);
            return new GBoolean(Convert.ToBoolean(a_value, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
