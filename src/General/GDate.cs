using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GDate : IGDbType
    {
        public DateTime? Value { get; }

        public GDate(DateTime? a_value)
        {
            Value = a_value?.Date;
        }

        public object DbValue
        {
            get { return Value; }
        }

        /// <summary>
        /// Converts a value; null and DBNull give a null value.
        /// </summary>
        public static GDate Parse(object a_value)
        {
            if (a_value == null || a_value is DBNull)
                return new GDate(null);
            if (a_value is IGDbType)
                return Parse(((IGDbType)a_value).DbValue);
            return new GDate(Convert.ToDateTime(a_value, CultureInfo.InvariantCulture).Date);
        }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
