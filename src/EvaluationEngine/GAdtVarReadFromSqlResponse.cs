/*
 * Holds the text the host found; VarReadFromSql returns value unchanged.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtVarReadFromSqlResponse
    {
        public string value { get; }

        public GAdtVarReadFromSqlResponse(string a_value)
        {
            value = a_value;
        }
    }
}
