/*
 * Maps a plain .NET value to its IGDbType wrapper. The switch tests its cases in order. A value
 * that is already an IGDbType passes through untouched. A null becomes a GString holding null, and
 * double or float values are cast to decimal. Any type without a case, such as a boxed byte or
 * char, gives null and false, or throws when a_throw is set.
 */
using System;
using System.Data;

namespace Telvovio.General
{
    public static class GDbTypeConverter
    {
        /// <summary>
        /// Wraps a plain value in its typed value; false (or GInvalidCastException when a_throw)
        /// for a value of any other type.
        /// </summary>
        public static bool TryGetIGDbType(object a_value, out IGDbType a_result, bool a_throw)
        {
            switch (a_value)
            {
                // Null carries no type, so it is wrapped as a null string rather than rejected.
                case null:
                    a_result = new GString(null);
                    break;
                case IGDbType v:
                    a_result = v;
                    break;
                case string v:
                    a_result = new GString(v);
                    break;
                case short v:
                    a_result = new GInt16(v);
                    break;
                case int v:
                    a_result = new GInt32(v);
                    break;
                case long v:
                    a_result = new GInt64(v);
                    break;
                case decimal v:
                    a_result = new GDecimal(v);
                    break;
                // The decimal cast throws OverflowException for NaN, infinity or values outside
                // decimal's range; it does not return false.
                case double v:
                    a_result = new GDecimal((decimal)v);
                    break;
                case float v:
                    a_result = new GDecimal((decimal)v);
                    break;
                case bool v:
                    a_result = new GBoolean(v);
                    break;
                case DateTime v:
                    a_result = new GDateTime(v);
                    break;
                case byte[] v:
                    a_result = new GBlob(v);
                    break;
                case DataTable v:
                    a_result = new GTable(v);
                    break;
                // Null already matched the first case, so a_value has an object here for
                // GetType().FullName.
                default:
                    a_result = null;
                    if (a_throw)
                        throw new GInvalidCastException(21370058, 21300090, a_value, a_value.GetType().FullName);
                    return false;
            }
            return true;
        }
    }
}
