using System;
using System.Globalization;

namespace Telvovio.General
{
    /// <summary>
    /// A typed value that wraps a nullable T.
    /// </summary>
    public abstract class GDbValue<T> : IGDbType where T : struct
    {
        public T? Value { get; }

        protected GDbValue(T? a_value)
        {
            Value = a_value;
        }

        public object DbValue
        {
            get { return Value; }
        }

        /// <summary>
        /// The plain value of a_value for Parse; null for null and DBNull.
        /// </summary>
        protected static object Plain(object a_value)
        {
            object value = a_value is IGDbType ? ((IGDbType)a_value).DbValue : a_value;
            return value is DBNull ? null : value;
        }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
