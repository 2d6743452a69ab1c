using System;
using System.Globalization;

namespace Telvovio.General
{
    public class GString : IGDbType
    {
        public string Value { get; }

        public GString(string a_value)
        {
            Value = a_value;
        }

        public object DbValue
        {
            get { return Value; }
        }

        public static GString Parse(object a_value)
        {
            if (a_value is IGDbType)
                return Parse(((IGDbType)a_value).DbValue);
            return new GString(a_value == null || a_value is DBNull ? null : Convert.ToString(a_value, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
