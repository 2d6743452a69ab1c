/*
 * Wraps a possibly null string as a typed database value; ToString returns the raw string,
 * including null.
 */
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

        public override string ToString()
        {
            return Value;
        }
    }
}
