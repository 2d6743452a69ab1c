using System;
using Telvovio.Support.Database;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// A failed SQL command; the SQL details come from the inner GDBException when there is one.
    /// </summary>
    public class GAdtSqlCommandException : GAdtException
    {
        public GAdtSqlCommandException(int a_context, int a_code, Exception a_inner, GAdtCommand a_command, DatabaseType a_db_type, string a_message)
            : base(a_context, a_code, a_inner, a_command, new string[] { a_message })
        {
            DbType = a_db_type;
            GDBException db = a_inner as GDBException;
            SqlErrNumber = db?.SqlErrNumber ?? 0;
            SqlErrText = db?.SqlErrText ?? a_message;
            SqlCommand = db?.SqlCommand ?? a_command?.command_text_sql;
        }

        public DatabaseType DbType { get; }
        public int SqlErrNumber { get; }
        public string SqlErrText { get; }
        public string SqlCommand { get; }
    }
}
