/*
 * A GException for failed conversions; the value form adds the value's short type name, or "null",
 * before the text.
 */
namespace Telvovio.General
{
    public class GInvalidCastException : GException
    {
        public GInvalidCastException(int a_context, int a_code, string a_text)
            : base(a_context, a_code, a_text)
        {
        }

        public GInvalidCastException(int a_context, int a_code, object a_value, string a_text)
            : base(a_context, a_code, a_value?.GetType().Name ?? "null", a_text)
        {
        }
    }
}
