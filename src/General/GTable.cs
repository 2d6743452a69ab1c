/*
 * Wraps a DataTable as a typed database value, returning the same table reference as DbValue.
 */
using System.Data;

namespace Telvovio.General
{
    public class GTable : IGDbType
    {
        public DataTable Value { get; }

        public GTable(DataTable a_value)
        {
            Value = a_value;
        }

        public object DbValue
        {
            get { return Value; }
        }
    }
}
