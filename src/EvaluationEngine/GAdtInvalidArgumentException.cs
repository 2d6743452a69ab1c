/*
 * Marks bad arguments; GAdtSqlEngine.Db_Select throws it when the column count and target count
 * differ.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtInvalidArgumentException : GAdtException
    {
        public GAdtInvalidArgumentException(int a_context, int a_code, GAdtCommand a_command, params string[] a_args)
            : base(a_context, a_code, a_command, a_args)
        {
        }
    }
}
