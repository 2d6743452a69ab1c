/*
 * Wraps a failed database call in the program's exception type, taking the server's error number
 * and text from the cause and keeping the failing command and its parameters. When the cause is
 * itself a GDBException, its recorded details win, except the command and parameters passed in
 * here. Otherwise a MySqlException found anywhere in the inner chain supplies the number and the
 * message. The chain is also scanned for signs of a lost connection, which set exceptionCategory.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using MySqlConnector;
using Telvovio.General;

namespace Telvovio.Support.Database
{
    /// <summary>
    /// A database server's error, with the command that failed.
    /// </summary>
    public class GDBException : GException
    {
        public DatabaseType ConnectionDbType { get; }
        public int SqlErrNumber { get; }
        public string SqlErrText { get; }
        public string SqlCommand { get; }
        public string SqlCommandOrig { get; }
        public string SqlParamsIn { get; }

        /// <summary>
        /// 3660 when the connection was lost; null otherwise.
        /// </summary>
        public int? exceptionCategory { get; }

        public GDBException(int context, int code, DatabaseType connection_db_type, Exception ex, string sql_command = null, string sql_params_in = null)
            : base(context, code, ex, ex.Message)
        {
            ConnectionDbType = connection_db_type;
            GDBException inner_db = ex as GDBException;
            MySqlException my = FindMySqlException(ex);
            // Server numbers are stored negated, so a server error numbered 1234 is kept as -1234;
            // 0 means no number was found.
            SqlErrNumber = inner_db?.SqlErrNumber ?? (my != null ? -my.Number : 0);
            SqlErrText = inner_db?.SqlErrText ?? my?.Message ?? ex.Message;
            SqlCommand = sql_command ?? inner_db?.SqlCommand;
            // SqlCommandOrig keeps the first command recorded through nested wrappers, while
            // SqlCommand takes the newest one given.
            SqlCommandOrig = inner_db?.SqlCommandOrig ?? SqlCommand;
            SqlParamsIn = sql_params_in ?? inner_db?.SqlParamsIn;
            if (IsConnectionLost(ex))
                exceptionCategory = 3660;
        }

        /// <summary>
        /// A DbException, or a GDBException around one.
        /// </summary>
        public static bool IsSqlError(Exception a_exc)
        {
            // Recurses through nested GDBExceptions until it meets a DbException; a GDBException
            // without an inner exception does not count.
            return a_exc is DbException || (a_exc is GDBException && a_exc.InnerException != null && IsSqlError(a_exc.InnerException));
        }

        private static MySqlException FindMySqlException(Exception a_exc)
        {
            for (Exception e = a_exc; e != null; e = e.InnerException)
            {
                if (e is MySqlException)
                    return (MySqlException)e;
            }
            return null;
        }

        private static bool IsConnectionLost(Exception a_exc)
        {
            for (Exception e = a_exc; e != null; e = e.InnerException)
            {
                MySqlException my = e as MySqlException;
                // These three server error numbers count as a lost connection, and so does an
                // end-of-stream, I/O or socket exception at any depth of the chain.
                if (my != null && (my.Number == 1927 || my.Number == 2006 || my.Number == 2013))
                    return true;
                if (e is EndOfStreamException || e is IOException || e is SocketException)
                    return true;
            }
            return false;
        }
    }
}
