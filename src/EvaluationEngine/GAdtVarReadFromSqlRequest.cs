/*
 * Names a file and a variable for VarReadFromSql, which passes this to OnVarReadFromSqlRequred and
 * returns the answer's value.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtVarReadFromSqlRequest
    {
        public string file_name { get; }
        public string var_name { get; }

        public GAdtVarReadFromSqlRequest(string a_file_name, string a_var_name)
        {
            file_name = a_file_name;
            var_name = a_var_name;
        }
    }
}
