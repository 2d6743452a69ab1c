/*
 * Marks bad syntax; GAdtSqlEngine.FileCommand throws it when UNLOAD or LOAD text doesn't match its
 * pattern.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtInvalidSyntaxException : GAdtException
    {
        public GAdtInvalidSyntaxException(int a_context, int a_code, GAdtCommand a_command, params string[] a_args)
            : base(a_context, a_code, a_command, a_args)
        {
        }
    }
}
