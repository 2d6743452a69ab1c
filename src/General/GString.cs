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
            object value = a_value is IGDbType ? ((IGDbType)a_value).DbValue : a_value;
            return new GString(value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
