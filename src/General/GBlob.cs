/*
 * Wraps a byte array as a typed database value; DbValue returns the same array reference.
 */
namespace Telvovio.General
{
    public class GBlob : IGDbType
    {
        public byte[] Value { get; }

        public GBlob(byte[] a_value)
        {
            Value = a_value;
        }

        public object DbValue
        {
            get { return Value; }
        }
    }
}
