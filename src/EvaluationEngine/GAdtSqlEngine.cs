/*
 * Executes a script's SQL commands against the GDatabase of a GEvaluationEngine. The query and
 * file methods first parse their command text, then pass the database work to RunSql. RunSql
 * rewrites the text with BuildSql, records the final SQL and its parameters on the command, and
 * afterwards sets the Var.sql* variables and durationSql. Results go back into the engine as
 * variables through SetVar or as printed lines through Print_Ln. Apart from the engine reference,
 * the class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Telvovio.General;
using Telvovio.Support.Database;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// Runs the SQL commands of a script on the engine's database. The script's SQL is sent as
    /// written; only its binds (:Var.x, :VAL.(expr)) become parameters.
    /// </summary>
    public class GAdtSqlEngine
    {
        private readonly GEvaluationEngine _engine;

        public GAdtSqlEngine(GEvaluationEngine a_engine)
        {
            _engine = a_engine;
        }

        private GDatabase Database
        {
            get { return _engine.Database; }
        }

        #region SQL text
        /// <summary>
        /// Puts the command's symbols back into a_text: constants as quoted text, comments as
        /// comments, binds as @parameters filled into a_params.
        /// </summary>
        private string BuildSql(GAdtCommand a_command, string a_text, Dictionary<string, object> a_params)
        {
            string text = a_text;
            // Each symbol is replaced wherever its key occurs, and keys missing from the text are
            // skipped. Keys without one of the prefixes below stay in the text unchanged. A value
            // that isn't a string counts as empty.
            foreach (KeyValuePair<string, object> s in a_command.symbols)
            {
                string val = s.Value as string ?? "";
                if (!text.Contains(s.Key))
                    continue;
                if (s.Key.StartsWith("Con._csa") || s.Key.StartsWith("Con._csn"))
                {
                    text = text.Replace(s.Key, "'" + _engine.Subst_Vars(val, false) + "'");
                }
                else if (s.Key.StartsWith("Con._csu"))
                {
                    text = text.Replace(s.Key, "\"" + _engine.Subst_Vars(val, false) + "\"");
                }
                else if (s.Key.StartsWith("Com._c"))
                {
                    // When Var.remove_comments is true (it defaults to false), the comment is
                    // removed; otherwise it is written back after "--".
                    text = text.Replace(s.Key, _engine.GetVar<bool>("Var.remove_comments", false) ? "" : "--" + val);
                }
                else if (s.Key.StartsWith("Bin._ca") || s.Key.StartsWith("Bin._cv"))
                {
                    // For example, key Bin._ca1 becomes parameter @Bin_ca1. Replace covers every
                    // occurrence, so the expression is evaluated once per command.
                    string name = "@" + s.Key.Replace(".", "");
                    // For keys starting with Bin._cv, the first four characters of the value are
                    // dropped before evaluation.
                    string expr = s.Key.StartsWith("Bin._cv") ? val.Substring(4) : val;
                    a_params[name] = _engine.Evaluate(expr);
                    text = text.Replace(s.Key, name);
                }
            }
            return text;
        }

        /// <summary>
        /// Turns a token that is a symbol key into its text with variables substituted, casting the
        /// value to string. Any other token comes back as written.
        /// </summary>
        private string Resolve(GAdtCommand a_command, string a_token)
        {
            if (a_command.symbols.ContainsKey(a_token))
                return _engine.Subst_Vars((string)a_command.symbols[a_token], false);
            return a_token;
        }

        /// <summary>
        /// Sets all four result variables together so that none keeps a value from an earlier
        /// command.
        /// </summary>
        private void SetSqlVars(int a_sqlcode, int a_nrows, string a_errtext, int a_dbcode)
        {
            _engine.SetVar("Var.sqlcode", a_sqlcode);
            _engine.SetVar("Var.sqlnrows", a_nrows);
            _engine.SetVar("Var.sqlerrtext", a_errtext);
            _engine.SetVar("Var.sqldbcode", a_dbcode);
        }

        /// <summary>
        /// Runs a_action on the SQL built from a_text, timing it and setting the Var.sql*
        /// variables; a database error sets them too and is thrown on.
        /// </summary>
        private void RunSql(GAdtCommand a_command, string a_text, Func<string, Dictionary<string, object>, int> a_action, bool a_query)
        {
            Dictionary<string, object> pars = new Dictionary<string, object>();
            // Binds are evaluated here, before the stopwatch starts, so their cost isn't counted
            // in durationSql.
            string sql = BuildSql(a_command, a_text, pars).Trim();
            string pars_text = string.Join(", ", pars.Select(p => p.Key + "=" + Expression.To_string(p.Value)));
            _engine.SetGVar("Var.akt_sql_cmd", sql);
            a_command.command_text_sql = sql;
            // When there are parameters, the log text gets a second line that starts with "--" and
            // lists each name=value pair.
            a_command.command_log_sql_text = pars.Count == 0 ? sql : sql + Environment.NewLine + "-- " + pars_text;
            a_command.command_sql_in_arguments = pars_text;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                int n = a_action(sql, pars);
                // A query that returns nothing gives sqlcode 100 and sqlnrows 0; a non-query that
                // affects no rows gives 0 and 0.
                SetSqlVars(a_query && n == 0 ? 100 : 0, n, "", 0);
            }
            catch (GDBException ex)
            {
                // Only GDBException updates the variables. Other exceptions from a_action, such as
                // Db_Select's count check, leave them as they were.
                SetSqlVars(ex.SqlErrNumber, 0, ex.SqlErrText, -ex.SqlErrNumber);
                throw;
            }
            finally
            {
                // This is in finally so that failed runs are timed too.
                a_command.durationSql = sw.Elapsed;
            }
        }

        /// <summary>
        /// DBNull becomes null, so variables and printed values see a plain null.
        /// </summary>
        private static object DbValue(object a_value)
        {
            return a_value is DBNull ? null : a_value;
        }
        #endregion SQL text

        public bool Delej_SqlCommand(GAdtCommand a_command)
        {
            RunSql(a_command, a_command.command_text, (sql, pars) => Database.ExecuteNonQuery(sql, pars), false);
            return true;
        }

        /// <summary>
        /// Prints a header line of the column names and one line per row, values joined by |.
        /// </summary>
        public bool Delej_Select(GAdtCommand a_command)
        {
            RunSql(a_command, a_command.command_text, (sql, pars) =>
            {
                int rows = 0;
                using (DbDataReader r = Database.ExecuteReader(sql, pars))
                {
                    // The header line is printed even when no row follows.
                    _engine.Print_Ln(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(r.GetName)));
                    while (r.Read())
                    {
                        _engine.Print_Ln(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Expression.To_string(DbValue(r.GetValue(i))))));
                        rows++;
                    }
                }
                return rows;
            }, true);
            return true;
        }

        /// <summary>
        /// LET a, b = (select ...): the first row's columns go into the targets in order; a single
        /// VTADODB_CONNECTION target gets the whole row.
        /// </summary>
        public bool Db_Select(GAdtCommand a_command)
        {
            string[] targets = GStrFce.CutFromTo(a_command.command_text, " ", "=", false).Split(',').Select(t => t.Trim()).ToArray();
            string select = GStrFce.CutFrom(a_command.command_text, "=", false).Trim();
            // Expects the select to sit inside one pair of parentheses; the first and last
            // characters are dropped without a check.
            select = select.Substring(1, select.Length - 2);
            RunSql(a_command, select, (sql, pars) =>
            {
                using (DbDataReader r = Database.ExecuteReader(sql, pars))
                {
                    bool row = r.Read();
                    // A single target of type VTADODB_CONNECTION receives the whole row as a
                    // case-insensitive GAdtDataRow, or null when there is no row.
                    if (targets.Length == 1 && _engine.GetVarType(targets[0]) == VTYPE.VTADODB_CONNECTION)
                    {
                        GAdtDataRow data = null;
                        if (row)
                        {
                            data = new GAdtDataRow();
                            for (int i = 0; i < r.FieldCount; i++)
                                data[r.GetName(i)] = DbValue(r.GetValue(i));
                        }
                        _engine.SetVar(targets[0], data);
                    }
                    else
                    {
                        // This check runs before any target is set, so a mismatch changes nothing.
                        // When there is no row, every target becomes null.
                        if (r.FieldCount != targets.Length)
                            throw new GAdtInvalidArgumentException(21370113, 21300129, a_command, r.FieldCount.ToString(), targets.Length.ToString());
                        for (int i = 0; i < targets.Length; i++)
                            _engine.SetVar(targets[i], row ? DbValue(r.GetValue(i)) : null);
                    }
                    // Returns one or zero, so an empty result sets sqlcode 100; rows after the
                    // first are never read.
                    return row ? 1 : 0;
                }
            }, true);
            return true;
        }

        /// <summary>
        /// List_From_Select((db1, db2), select ...): the first column of the select, run in each
        /// listed database in turn (the current one when the list is empty).
        /// </summary>
        public bool Db_List_From_Select(GAdtCommand a_command)
        {
            string text = a_command.command_text;
            // Takes everything after the function name, found ignoring case, and then drops the
            // outer parentheses without a check.
            string args = text.Substring(text.IndexOf("List_From_Select", StringComparison.OrdinalIgnoreCase) + "List_From_Select".Length).Trim();
            args = args.Substring(1, args.Length - 2);
            string[] schemas = GStrFce.CutFromTo(args, "(", ")", false).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            string select = GStrFce.CutFrom(GStrFce.CutFrom(args, ")", false), ",", false);
            List<object> list = new List<object>();
            RunSql(a_command, select, (sql, pars) =>
            {
                // An empty list such as "()" leaves no names, and the single null then stands for
                // the current database, which is left unchanged.
                foreach (string schema in schemas.Length == 0 ? new string[] { null } : schemas)
                {
                    // Each name goes through Resolve. Whatever ChangeDatabase returns is passed
                    // back to it in the finally block, even when the read fails.
                    string old = schema == null ? null : Database.ChangeDatabase(Resolve(a_command, schema));
                    try
                    {
                        // The same SQL and parameters serve every database, so binds are evaluated
                        // once. Only the first column is read, and values are appended in list
                        // order.
                        using (DbDataReader r = Database.ExecuteReader(sql, pars))
                        {
                            while (r.Read())
                                list.Add(DbValue(r.GetValue(0)));
                        }
                    }
                    finally
                    {
                        if (old != null)
                            Database.ChangeDatabase(old);
                    }
                }
                return list.Count;
            }, true);
            // The command type is compared case-sensitively; any other type prints each value on
            // its own line.
            if (a_command.command_type == "LET")
            {
                _engine.SetVar(GStrFce.CutFromTo(text, " ", "=", false), list);
            }
            else
            {
                foreach (object value in list)
                    _engine.Print_Ln(Expression.To_string(value));
            }
            return true;
        }

        /// <summary>
        /// Commit, rollback and reconnect bypass RunSql, so they set no Var.sql* variables and no
        /// durationSql.
        /// </summary>
        public bool Delej_Commit(GAdtCommand a_command)
        {
            Database.Commit();
            return true;
        }

        public bool Delej_Rollback(GAdtCommand a_command)
        {
            Database.Rollback();
            return true;
        }

        public bool Delej_ReConnect(GAdtCommand a_command)
        {
            Database.ReConnect();
            return true;
        }

        private Encoding UnlEncoding
        {
            // Var.unl_unicode, true by default, selects UTF-8 without a byte order mark; false
            // selects Latin-1. LOAD and UNLOAD share this setting.
            get { return _engine.GetVar<bool>("Var.unl_unicode", true) ? new UTF8Encoding(false) : Encoding.Latin1; }
        }

        /// <summary>
        /// Splits "a_head 'file' [DELIMITER 'c'] rest" into the file, the delimiter (| when not
        /// given) and the rest, which a_rest matches.
        /// </summary>
        private string FileCommand(GAdtCommand a_command, string a_head, string a_rest, out string a_file, out string a_delimiter)
        {
            // a_head must contain no capturing group and a_rest exactly one, which becomes group
            // 3. The file and delimiter are single tokens without spaces. For example, "UNLOAD TO
            // f DELIMITER d select * from t" gives f, d and "select * from t". Singleline lets the
            // rest span lines.
            Match m = Regex.Match(a_command.command_text, @"^\s*" + a_head + @"\s+(\S+)\s+(?:DELIMITER\s+(\S+)\s+)?" + a_rest + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success)
                throw new GAdtInvalidSyntaxException(21370114, 21300130, a_command, a_command.command_text);
            a_file = Resolve(a_command, m.Groups[1].Value);
            a_delimiter = m.Groups[2].Success ? Resolve(a_command, m.Groups[2].Value) : "|";
            return m.Groups[3].Value;
        }

        /// <summary>
        /// UNLOAD TO 'file' [DELIMITER 'c'] select ...: each row on one line, each value followed
        /// by the delimiter, null as empty.
        /// </summary>
        public bool Delej_Unload(GAdtCommand a_command)
        {
            string file, delimiter;
            string select = FileCommand(a_command, @"(?:UNLOAD|OUTPUT)\s+TO", "(.*)", out file, out delimiter);
            RunSql(a_command, select, (sql, pars) =>
            {
                int rows = 0;
                // The file is created or truncated before the query runs, so a failing query
                // leaves it empty or partly written.
                using (StreamWriter w = new StreamWriter(file, false, UnlEncoding))
                using (DbDataReader r = Database.ExecuteReader(sql, pars))
                {
                    while (r.Read())
                    {
                        StringBuilder line = new StringBuilder();
                        for (int i = 0; i < r.FieldCount; i++)
                            line.Append(Expression.To_string(DbValue(r.GetValue(i)))).Append(delimiter);
                        w.Write(line.Append('\n').ToString());
                        rows++;
                    }
                }
                return rows;
            }, false);
            return true;
        }

        /// <summary>
        /// LOAD FROM 'file' [DELIMITER 'c'] INSERT INTO t [(cols)]: one INSERT per line, the
        /// values as parameters, an empty field as NULL.
        /// </summary>
        public bool Delej_Load(GAdtCommand a_command)
        {
            string file, delimiter;
            string insert_into = FileCommand(a_command, @"LOAD\s+FROM", @"(INSERT\s+INTO\s+.*)", out file, out delimiter);
            RunSql(a_command, insert_into, (insert, no_pars) =>
            {
                int rows = 0;
                // The whole file is read before the first insert, and empty lines are skipped.
                foreach (string line in File.ReadAllLines(file, UnlEncoding).Where(l => l != ""))
                {
                    // For example, "a|b||" with delimiter | splits into a, b, "" and "". Because
                    // the line ends with the delimiter, the last field is dropped, leaving @p0=a,
                    // @p1=b and @p2=NULL.
                    List<string> fields = line.Split(delimiter).ToList();
                    if (line.EndsWith(delimiter))
                        fields.RemoveAt(fields.Count - 1);
                    Dictionary<string, object> pars = new Dictionary<string, object>();
                    for (int i = 0; i < fields.Count; i++)
                        pars["@p" + i] = fields[i] == "" ? null : fields[i];
                    // Builds "INSERT INTO t (cols) VALUES (@p0, @p1, @p2)". A database error stops
                    // the loop with earlier lines already executed; otherwise rows adds up the
                    // affected counts.
                    rows += Database.ExecuteNonQuery(insert + " VALUES (" + string.Join(", ", pars.Keys) + ")", pars);
                }
                return rows;
            }, false);
            return true;
        }
    }
}
