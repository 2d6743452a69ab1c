using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using MySqlConnector;

namespace Telvovio.Support.Database
{
    /// <summary>
    /// One connection to the MariaDB server. Work stays in one transaction until Commit or
    /// Rollback; other connections' committed rows are seen.
    /// </summary>
    public class GDatabase : IDisposable
    {
        private MySqlConnection _connection;
        private bool _autocommit = false;

        public GDatabaseSetup Setup { get; private set; }

        /// <summary>
        /// Connected once and not closed on purpose.
        /// </summary>
        public bool ShouldBeConnected { get; private set; }

        public bool Connected
        {
            get { return _connection != null && _connection.State == ConnectionState.Open; }
        }

        public void Connect(GDatabaseSetup a_setup)
        {
            Setup = a_setup;
            Open();
            ShouldBeConnected = true;
        }

        private void Open()
        {
            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(Setup.ConnectionString);
            csb.UserID = Setup.Login;
            csb.Password = Setup.Password?.GetPlainText();
            csb.AllowUserVariables = true;
            csb.Pooling = false;
            Close();
            _connection = new MySqlConnection(csb.ConnectionString);
            try
            {
                _connection.Open();
                ExecuteNonQuery("SET autocommit=" + (_autocommit ? "1" : "0"), null);
                ExecuteNonQuery("SET SESSION TRANSACTION ISOLATION LEVEL READ COMMITTED", null);
            }
            catch (MySqlException ex)
            {
                throw new GDBException(21370087, 21300190, Setup.ActiveDatabase, ex);
            }
        }

        private void Close()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        public void ReConnect()
        {
            Open();
        }

        /// <summary>
        /// Opens the connection again after it was lost; a failure leaves it closed.
        /// </summary>
        public void EmergencyRestoreConnect()
        {
            try
            {
                Open();
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Commit()
        {
            ExecuteNonQuery("COMMIT", null);
        }

        public void Rollback()
        {
            ExecuteNonQuery("ROLLBACK", null);
        }

        /// <summary>
        /// A new connection with the same setup, on which each command commits by itself; an
        /// unconnected database gives another unconnected one.
        /// </summary>
        public GDatabase Clone()
        {
            GDatabase db = new GDatabase();
            db._autocommit = true;
            if (Setup != null)
                db.Connect(Setup);
            return db;
        }

        /// <summary>
        /// Makes a_schema the current database of the connection and returns the one before.
        /// </summary>
        public string ChangeDatabase(string a_schema)
        {
            string old = _connection.Database;
            _connection.ChangeDatabase(a_schema);
            return old;
        }

        /// <summary>
        /// Runs a statement; a_params fill the @name parameters of the text.
        /// </summary>
        public int ExecuteNonQuery(string a_sql, IDictionary<string, object> a_params)
        {
            using (MySqlCommand cmd = MakeCommand(a_sql, a_params))
            {
                try
                {
                    return cmd.ExecuteNonQuery();
                }
                catch (MySqlException ex)
                {
                    throw MakeException(ex, a_sql, a_params);
                }
            }
        }

        /// <summary>
        /// Runs a query; the caller disposes the reader before the next command.
        /// </summary>
        public DbDataReader ExecuteReader(string a_sql, IDictionary<string, object> a_params)
        {
            MySqlCommand cmd = MakeCommand(a_sql, a_params);
            try
            {
                return cmd.ExecuteReader();
            }
            catch (MySqlException ex)
            {
                throw MakeException(ex, a_sql, a_params);
            }
        }

        private MySqlCommand MakeCommand(string a_sql, IDictionary<string, object> a_params)
        {
            MySqlCommand cmd = new MySqlCommand(a_sql, _connection);
            if (a_params != null)
            {
                foreach (KeyValuePair<string, object> p in a_params)
                    cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
            }
            return cmd;
        }

        private GDBException MakeException(MySqlException a_ex, string a_sql, IDictionary<string, object> a_params)
        {
            string params_in = a_params == null ? "" : string.Join(", ", a_params.Select(p => p.Key + "=" + p.Value));
            if (a_ex.SqlState == "45000")
                return new GDBSplException(21370088, 21300191, Setup.ActiveDatabase, a_ex, a_sql, params_in);
            return new GDBException(21370088, 21300191, Setup.ActiveDatabase, a_ex, a_sql, params_in);
        }

        public void Dispose()
        {
            ShouldBeConnected = false;
            Close();
        }
    }
}
