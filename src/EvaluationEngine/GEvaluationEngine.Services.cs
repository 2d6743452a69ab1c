/*
 * Gives the engine its services: output and log lines written under one process-wide lock, the
 * Delej_ methods for include, return, throw, message, pause and error script, and the bridge to
 * host delegates that load scripts, read files and show dialogs. Commands evaluate their
 * expressions with Evaluate and leave results in Var. variables (Var.in_arg_N, Var.out_arg_N,
 * Var.error_number), where the host and later commands read them by name. Log settings are read on
 * every call, so changing Var.log_file or Var.err_nepis mid-script takes effect at once. The
 * database is either owned (created and disposed here) or lent by a caller, and _owns_database
 * decides which.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telvovio.Support.Database;

namespace Telvovio.Support.EvaluationEngine
{
    public partial class GEvaluationEngine : IDisposable
    {
        // MULTITASK workers write the same files at the same time.
        private static readonly object _file_lock = new object();

        /// <summary>
        /// Created lazily by the Database getter; a child engine points this at its parent's
        /// instance without owning it.
        /// </summary>
        private GDatabase _database;
        /// <summary>
        /// True only when this engine created the database (Database getter, DbConnect,
        /// CloneEvaluationEngine); Dispose and UseDatabase dispose _database only then, so an
        /// ExternalDatabase or a parent's database outlives this engine.
        /// </summary>
        private bool _owns_database = false;

        #region output and logs
        private void AppendLine(string a_file, string a_text)
        {
            // The lock is static, so lines written here by every engine in the process, console
            // included, are serialized and do not interleave.
            lock (_file_lock)
            {
                // A null or empty file name means the console, e.g. Print_Ln with Var.out_file
                // unset.
                if (string.IsNullOrEmpty(a_file))
                    Console.Out.WriteLine(a_text);
                else
                    File.AppendAllText(a_file, a_text + Environment.NewLine);
            }
        }

        /// <summary>
        /// Appends a line to the file in Var.out_file, or writes it to the console.
        /// </summary>
        public void Print_Ln(string a_text)
        {
            AppendLine(GetVar<string>("Var.out_file", ""), a_text);
        }

        private void Log(string a_text, bool a_force)
        {
            string file = GetVar<string>("Var.log_file", "");
            // Nothing is written without Var.log_file; a_force bypasses Var.log_all, which counts
            // as true while unset.
            if (file != "" && (a_force || GetVar<bool>("Var.log_all", true)))
                AppendLine(file, a_text);
        }

        public void LogAdtCommand(GAdtCommand a_command, bool a_force = false)
        {
            Log(a_command.command_log_text ?? a_command.command_text_orig, a_force);
        }

        public void LogAdtCommand(string a_text, bool a_force)
        {
            Log(a_text, a_force);
        }

        public void LogSkippedCommand(GAdtCommand a_command)
        {
            // from_line is printed plus one, so from_line 0 appears as [1].
            Log("-- skipped [" + (a_command.from_line + 1) + "]: " + a_command.command_type, false);
        }

        public void LogAdtSuccess(GAdtCommand a_command)
        {
            Log("-- OK [" + (a_command.from_line + 1) + "]: " + a_command.command_type, false);
        }

        /// <summary>
        /// Appends to Var.err_file (else Var.log_file) unless ERROR NEPIS is on or a_code is
        /// listed in Var.err_nepis.
        /// </summary>
        private void LogErr(string a_text, int? a_code)
        {
            string file = GetVar<string>("Var.err_file", "");
            // Errors fall back to Var.log_file when Var.err_file is empty or unset.
            if (file == "")
                file = GetVar<string>("Var.log_file", "");
            // Var.err_pis counts as true while unset; InList is false for a null code, so errors
            // with no number are never filtered out by Var.err_nepis.
            if (file != "" && GetVar<bool>("Var.err_pis", true) && !InList(GetVar<string>("Var.err_nepis", ""), a_code))
                AppendLine(file, a_text);
        }

        public void LogError(string a_text)
        {
            LogErr(a_text, null);
        }

        public void LogAdtError(GAdtException a_exc)
        {
            LogErr(a_exc.LongMessage, ErrorNumber(a_exc));
        }

        public void LogSqlError(GAdtException a_exc, string a_text)
        {
            LogErr(a_text + Environment.NewLine + a_exc.LongMessage, ErrorNumber(a_exc));
        }
        #endregion output and logs

        #region include, return, throw
        /// <summary>
        /// Splits a_text at the commas that stand outside parentheses.
        /// </summary>
        private static List<string> SplitTopLevel(string a_text)
        {
            // depth counts open parentheses, so a comma inside f(a, b) stays in its piece: "x,
            // f(a, b), y" gives "x", " f(a, b)", " y", untrimmed.
            List<string> result = new List<string>();
            int depth = 0;
            StringBuilder sb = new StringBuilder();
            foreach (char c in a_text)
            {
                if (c == ',' && depth == 0)
                {
                    result.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }
                if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                sb.Append(c);
            }
            result.Add(sb.ToString());
            // Blank pieces are dropped, so "" yields none and "a,,b" yields two, with b at index
            // 1.
            return result.Where(s => s.Trim() != "").ToList();
        }

        /// <summary>
        /// Runs the script named by a_script_expr with the parameters Var.in_arg_0, ... and
        /// returns the values it returned.
        /// </summary>
        public List<object> Delej_Include(GAdtCommand a_command, string a_script_expr, string a_param_list)
        {
            // The script name is an expression, so a literal or a variable holding the name both
            // work.
            string file_name = Expression.To_string(Evaluate(a_script_expr));
            Dictionary<string, object> parametry = new Dictionary<string, object>();
            List<string> pars = SplitTopLevel(a_param_list ?? "");
            for (int i = 0; i < pars.Count; i++)
                parametry.Add("Var.in_arg_" + i, Evaluate(pars[i]));
            // Only a command_type of exactly MACRO, in that case, picks MACRO; any other type is
            // an INCLUDE.
            VTYPEINCLUDE type = a_command.command_type == "MACRO" ? VTYPEINCLUDE.MACRO : VTYPEINCLUDE.INCLUDE;
            // The host must have set OnIncludeRequred; its answer brings the return values and the
            // halt flag.
            GAdtIncludeResponse response = OnIncludeRequred(new GAdtIncludeRequest(this, type, file_name, parametry));
            // A halt is passed up, but this method never clears IsHalt, so an earlier halt stays
            // set.
            if (response.IsHalt)
                IsHalt = true;
            return response.returnValues;
        }

        /// <summary>
        /// Evaluates each comma-separated expression into Var.out_arg_0, Var.out_arg_1, ...
        /// </summary>
        public bool Delej_Return(string a_list)
        {
            List<string> values = SplitTopLevel(a_list);
            // Values are set one by one, so if the third expression throws, out_arg_0 and
            // out_arg_1 are already set.
            for (int i = 0; i < values.Count; i++)
                SetLVar("Var.out_arg_" + i, Evaluate(values[i]));
            return true;
        }

        /// <summary>
        /// Copies a macro's locals into this engine.
        /// </summary>
        public void ReturnFromMacro(GEvaluationEngine a_child)
        {
            // Types are copied first so the OnVarValueChanged calls made by SetLVar below report
            // the child's types.
            foreach (KeyValuePair<string, VTYPE> t in a_child._types)
                _types[t.Key] = t.Value;
            // Every child local is copied back, changed or not, and each copy fires
            // OnVarValueChanged; parent locals unknown to the child remain.
            foreach (KeyValuePair<string, object> v in a_child.Variables)
                SetLVar(v.Key, v.Value);
        }

        public bool Delej_Throw(GAdtCommand a_command, string a_expr)
        {
            string text = Expression.To_string(Evaluate(a_expr));
            // Always throws; AdtErrText keeps the evaluated text so SaveCommandState stores it
            // rather than the formatted message.
            throw new GAdtException(21370111, 21300127, a_command, text) { AdtErrText = text };
        }

        /// <summary>
        /// Sets Var.(label) to the error's text and Var.error_number to its number.
        /// </summary>
        public void SaveCommandState(string a_label, Exception a_exc)
        {
            GAdtException adt = a_exc as GAdtException;
            // SetVar is used, so an existing global label is updated rather than shadowed by a new
            // local.
            SetVar(a_label, adt != null ? adt.AdtErrText : a_exc.Message);
            SetVar("Var.error_number", ErrorNumber(a_exc));
        }

        /// <summary>
        /// The server's number (negative) for a SQL error, else the message number.
        /// </summary>
        private static int? ErrorNumber(Exception a_exc)
        {
            // Types are tested in this order and the first match decides the number; other
            // exceptions give null.
            if (a_exc is GAdtSqlCommandException)
                return ((GAdtSqlCommandException)a_exc).SqlErrNumber;
            if (a_exc is GDBException)
                return ((GDBException)a_exc).SqlErrNumber;
            if (a_exc is Telvovio.General.GException)
                return ((Telvovio.General.GException)a_exc).Code;
            return null;
        }
        #endregion include, return, throw

        #region messages
        private GAdtDisplayResponse Display(GAdtDisplayRequest a_request)
        {
            // Without a host handler a GUI message fails with an internal error instead of being
            // dropped.
            if (OnDisplayRequred == null)
                throw new GAdtInternalException(21370018, 21300098, a_request.command);
            return OnDisplayRequred(a_request);
        }

        public bool Delej_Message(GAdtCommand a_command, string a_expr)
        {
            string text = Expression.To_string(Evaluate(a_expr));
            if (is_gui)
                Display(new GAdtDisplayRequest(GRequrementEnum.OK, "MESSAGEBOX", text, a_command));
            else
                Print_Ln(text);
            return true;
        }

        /// <summary>
        /// STOP: asks the host whether to go on; without a user interface the script ends.
        /// </summary>
        public bool Delej_Pause(GAdtCommand a_command)
        {
            if (!is_gui)
                return false;
            GAdtDisplayResponse response = Display(new GAdtDisplayRequest(GRequrementEnum.OK, "STOP", a_command.command_text_orig, a_command));
            // A null answer counts as going on; only Stop returns false, so Continue, MainLoop and
            // the rest all continue.
            return response == null || response.ErrorUserResponse != GErrorUserResponseEnum.Stop;
        }

        public void Delej_OnError(GAdtCommand a_command, string a_mode, string a_script)
        {
            // The mode is trimmed and upper-cased, so " in " works; the script name is stored as
            // given, not evaluated, and OUT clears it.
            switch (a_mode.Trim().ToUpperInvariant())
            {
                case "IN":
                    error_script_name = a_script;
                    break;
                case "OUT":
                    error_script_name = "";
                    break;
                default:
                    throw new GAdtInvalidSyntaxException(21370112, 21300128, a_command, a_mode);
            }
        }
        #endregion messages

        #region script functions
        public bool LoadScript(string a_script_name, string a_file_name, string a_script_text = "")
        {
            // Each script function forwards to its host delegate, which must be set, and returns
            // one field of the answer.
            return OnLoadScriptRequred(new GAdtLoadScriptRequest(a_script_name, a_file_name, a_script_text)).result;
        }

        public bool UnLoadScript(string a_script_name)
        {
            return OnUnLoadScriptRequred(new GAdtUnLoadScriptRequest(a_script_name)).result;
        }

        public string VarReadFromSql(string a_file_name, string a_var_name)
        {
            return OnVarReadFromSqlRequred(new GAdtVarReadFromSqlRequest(a_file_name, a_var_name)).value;
        }

        public string GetFile(string a_file_name)
        {
            return OnGetFileRequred(new GAdtGetFileRequredRequest(a_file_name)).file_name;
        }
        #endregion script functions

        #region database
        /// <summary>
        /// Never null: with nothing connected it is a GDatabase with no Setup.
        /// </summary>
        public GDatabase Database
        {
            get
            {
                // First access creates an unconnected GDatabase and takes ownership, so
                // CloneEvaluationEngine and the child constructor can create one here.
                if (_database == null)
                {
                    _database = new GDatabase();
                    _owns_database = true;
                }
                return _database;
            }
        }

        /// <summary>
        /// A caller's database: used as this engine's, but not disposed with it.
        /// </summary>
        public GDatabase ExternalDatabase
        {
            set
            {
                // Ownership false, so this engine never disposes a caller's database.
                UseDatabase(value, false);
            }
        }

        private void UseDatabase(GDatabase a_database, bool a_owns)
        {
            // An owned previous database is disposed unless it is the one being set again, which
            // would leave _database disposed.
            if (_owns_database && _database != null && _database != a_database)
                _database.Dispose();
            _database = a_database;
            _owns_database = a_owns;
            // Var.profile and Var.login globals follow the new database; a null database or Setup
            // gives empty strings.
            SetGVarByDatabase(a_database);
        }

        /// <summary>
        /// Connects a new database and makes it this engine's; false (the reason logged) when it
        /// cannot connect, or the error itself when a_throw_error.
        /// </summary>
        public bool DbConnect(string a_profile, string a_login, IPasswordSecret a_password, bool a_throw_error, string a_faze, int a_task_id)
        {
            // The new database replaces the current one only after Connect succeeds, so a failed
            // attempt leaves the old one in use.
            GDatabase db = new GDatabase();
            try
            {
                db.Connect(new GDatabaseSetup(a_profile, a_login, a_password, a_faze));
            }
            catch (Exception ex)
            {
                // The failed instance is disposed and the reason logged before rethrowing with the
                // original stack or returning false.
                db.Dispose();
                LogError(ex.Message);
                if (a_throw_error)
                    throw;
                return false;
            }
            UseDatabase(db, true);
            // Optional; told the profile, login and task id only after the switch.
            OnDatabaseChanged?.Invoke(a_profile, a_login, a_task_id);
            return true;
        }
        #endregion database

        /// <summary>
        /// An engine for one MULTITASK worker: the same handlers and settings, its own copies of
        /// the variables and its own connection.
        /// </summary>
        public GEvaluationEngine CloneEvaluationEngine()
        {
            GEvaluationEngine clone = new GEvaluationEngine(Cancelation_token, script_name, is_gui);
            // Globals is copied here, not shared as in the child constructor, so a worker's global
            // writes stay in its own engine; stored values are shared references.
            clone.Globals = new Dictionary<string, object>(Globals, StringComparer.OrdinalIgnoreCase);
            clone.Variables = new Dictionary<string, object>(Variables, StringComparer.OrdinalIgnoreCase);
            clone.Constants = new Dictionary<string, object>(Constants, StringComparer.OrdinalIgnoreCase);
            clone._types = new Dictionary<string, VTYPE>(_types, StringComparer.OrdinalIgnoreCase);
            // Handlers are shared, so host callbacks receive calls from all workers, possibly at
            // once.
            clone.OnVarValueChanged = OnVarValueChanged;
            clone.OnDatabaseChanged = OnDatabaseChanged;
            clone.OnDisplayRequred = OnDisplayRequred;
            clone.OnIncludeRequred = OnIncludeRequred;
            clone.OnLoadScriptRequred = OnLoadScriptRequred;
            clone.OnUnLoadScriptRequred = OnUnLoadScriptRequred;
            clone.OnVarReadFromSqlRequred = OnVarReadFromSqlRequred;
            clone.OnGetFileRequred = OnGetFileRequred;
            clone.script_stack = script_stack;
            // task_id, IsHalt, CacheExpressions, akt_command and last_command are not copied and
            // keep their defaults.
            clone.Script_engine_version = Script_engine_version;
            clone.DataContext = DataContext;
            clone.RunContext = RunContext;
            clone.Synchronization_context = Synchronization_context;
            clone.error_script_name = error_script_name;
            // Calls Clone on this engine's database, creating one first if none exists; the clone
            // owns and disposes the result.
            clone._database = Database.Clone();
            clone._owns_database = true;
            return clone;
        }

        public void Dispose()
        {
            // Only an owned database is disposed; _database is nulled either way, so a second
            // Dispose does nothing and a later Database read makes a fresh one.
            if (_owns_database && _database != null)
                _database.Dispose();
            _database = null;
        }
    }
}
