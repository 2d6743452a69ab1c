/*
 * Carries a stored routine's signalled error as a database exception that also exposes it as a
 * GSplError, built from the server exception and the failing command.
 */
using System;
using MySqlConnector;

namespace Telvovio.Support.Database
{
    /// <summary>
    /// A stored routine's own error (SIGNAL, SQLSTATE 45000).
    /// </summary>
    public class GDBSplException : GDBException, IGSplException
    {
        public GSplError SplError { get; }

        public GDBSplException(int context, int code, DatabaseType connection_db_type, MySqlException ex, string sql_command, string sql_params_in)
            : base(context, code, connection_db_type, ex, sql_command, sql_params_in)
        {
            // ErrCode keeps the server's number as it is, while SqlErr gets the negated copy made
            // by the base constructor.
            SplError = new GSplError { ErrCode = ex.Number, TxtErr = ex.Message, LokErr = sql_command, SqlErr = SqlErrNumber };
        }
    }
}
