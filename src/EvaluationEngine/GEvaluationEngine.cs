/*
 * Stores a script's locals, globals and constants in case-insensitive dictionaries and resolves
 * names for Expression. Variable names are normalized to a Var. prefix; reads look in locals, then
 * globals, then treat Var.row.col as a column of a GAdtDataRow variable, and the setter methods
 * all go through Set, which fires OnVarValueChanged. Declared types live in _types, where VTYPE
 * members starting with vO mark output variables. Settings such as the separator, run type and
 * error handling are read from variables on every access, with fixed defaults when unset. Child
 * engines share the parent's Globals dictionary, while a macro starts from a copy of the parent's
 * locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Telvovio.Support.Database;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// Holds a script's variables and constants and evaluates its expressions. Settings are read
    /// from variables, so each has one home.
    /// </summary>
    public partial class GEvaluationEngine : IDisposable
    {
        /// <summary>
        /// Names without the Var. prefix; IsSystemVar and IsSqlSystemVar compare ignoring case.
        /// </summary>
        private static readonly string[] _system_vars = new string[]
        {
            "script_source", "is_adz", "adz_file_name", "temporary_dir", "computer_name", "logon_name", "app_verze", "app_faze", "app_revize",
            "profile", "login", "file_path", "full_file_path", "file_name", "file_is_unicode", "file_encoding", "task_id", "today", "now",
            "last_cmd_duration", "last_sql_cmd_duration", "total_cmd_duration", "total_sql_cmd_duration",
            "akt_adt_cmd", "akt_sql_cmd", "last_adt_cmd", "last_sql_cmd"
        };

        private static readonly string[] _sql_system_vars = new string[] { "sqlcode", "sqldbcode", "sqlerrtext", "sqlnrows" };

        /// <summary>
        /// Keyed by normalized name; a name missing here reads as VARIANT.
        /// </summary>
        private Dictionary<string, VTYPE> _types = new Dictionary<string, VTYPE>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// OnVarValueChanged and OnDatabaseChanged are called only when set; the request delegates
        /// are called directly, and only Display checks for null.
        /// </summary>
        public OnVarValueChangedDelegate OnVarValueChanged;
        public OnDatabaseChangedDelegate OnDatabaseChanged;
        public OnDisplayRequredDelegate OnDisplayRequred;
        public OnIncludeRequredDelegate OnIncludeRequred;
        public OnLoadScriptRequredDelegate OnLoadScriptRequred;
        public OnUnLoadScriptRequredDelegate OnUnLoadScriptRequred;
        public OnVarReadFromSqlRequredDelegate OnVarReadFromSqlRequred;
        public OnGetFileRequredDelegate OnGetFileRequred;

        public GEvaluationEngine(CancellationToken a_cancelation_token, string a_script_name, bool a_is_gui)
        {
            Cancelation_token = a_cancelation_token;
            script_name = a_script_name;
            is_gui = a_is_gui;
            // All three ignore case, so Var.X and Var.x are one variable.
            Globals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Constants = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A child engine: it shares the parent's globals and database; a macro starts with a copy
        /// of the parent's locals, an include with none.
        /// </summary>
        public GEvaluationEngine(CancellationToken a_cancelation_token, string a_script_name, GEvaluationEngine a_parent, bool a_is_macro)
            : this(a_cancelation_token, a_script_name, a_parent.is_gui)
        {
            // The same Globals instance, so a global set in the child is visible to the parent at
            // once.
            Globals = a_parent.Globals;
            // An include keeps the empty locals and types from the other constructor; Constants
            // are not inherited either way.
            if (a_is_macro)
            {
                // Copies, so a macro's changes reach the parent only through ReturnFromMacro.
                Variables = new Dictionary<string, object>(a_parent.Variables, StringComparer.OrdinalIgnoreCase);
                _types = new Dictionary<string, VTYPE>(a_parent._types, StringComparer.OrdinalIgnoreCase);
            }
            // Reading Database creates the parent's if needed; _owns_database stays false, so
            // disposing the child leaves it open.
            _database = a_parent.Database;
            DataContext = a_parent.DataContext;
            RunContext = a_parent.RunContext;
        }

        public Dictionary<string, object> Globals { get; private set; }
        public Dictionary<string, object> Variables { get; private set; }
        public Dictionary<string, object> Constants { get; private set; }

        public string script_name { get; set; }
        public string script_stack { get; set; }
        public int task_id { get; set; }
        public bool is_gui { get; set; }
        public int Script_engine_version { get; set; }
        public bool CacheExpressions { get; set; }
        public object DataContext { get; set; }
        public GAdtRunContext RunContext { get; set; }
        public SynchronizationContext Synchronization_context { get; set; }
        public CancellationToken Cancelation_token { get; set; }
        public GAdtCommand akt_command { get; set; }
        public GAdtCommand last_command { get; set; }
        public string error_script_name { get; set; }
        public bool IsHalt { get; set; }

        #region variables
        /// <summary>
        /// Writes Var. in front of a name without it; any case of var. becomes Var.
        /// </summary>
        public string NormalizeVarName(string a_name)
        {
            // E.g. " var.x " and "x" both become "Var.x"; "Var.x" is unchanged.
            string name = a_name.Trim();
            if (name.StartsWith("Var.", StringComparison.OrdinalIgnoreCase))
                return "Var." + name.Substring(4);
            return "Var." + name;
        }

        public void Set_Constants_From_Symbols(Dictionary<string, object> a_symbols)
        {
            // Cleared first, so each call replaces the whole set; symbols not starting with Con.
            // are dropped.
            Constants.Clear();
            foreach (KeyValuePair<string, object> s in a_symbols)
            {
                // For Con._csa and Con._csn names a string has doubled single quotes collapsed,
                // e.g. it''s becomes it's; other values pass through.
                if (s.Key.StartsWith("Con._csa", StringComparison.OrdinalIgnoreCase) || s.Key.StartsWith("Con._csn", StringComparison.OrdinalIgnoreCase))
                    Constants[s.Key] = (s.Value as string)?.Replace("''", "'") ?? s.Value;
                else if (s.Key.StartsWith("Con.", StringComparison.OrdinalIgnoreCase))
                    Constants[s.Key] = s.Value;
            }
        }

        /// <summary>
        /// The row a name Var.row.col points into, and the column; null when there is none.
        /// </summary>
        private GAdtDataRow FindRow(string a_name, out string a_column)
        {
            a_column = null;
            // a_name must be normalized; e.g. Var.r.col gives row Var.r and column col, and
            // Var.a.b.c gives row Var.a and column b.c, as only the first dot splits.
            string rest = a_name.Substring(4);
            int dot = rest.IndexOf('.');
            if (dot < 0)
                return null;
            string row_name = "Var." + rest.Substring(0, dot);
            a_column = rest.Substring(dot + 1);
            object row;
            // Local before global; a value that is not a GAdtDataRow gives null.
            if (Variables.TryGetValue(row_name, out row) || Globals.TryGetValue(row_name, out row))
                return row as GAdtDataRow;
            return null;
        }

        private void Set(Dictionary<string, object> a_dict, VSCOPE a_scope, string a_name, object a_value)
        {
            string name = NormalizeVarName(a_name);
            string column = null;
            // The row path is used only for a name not itself stored, so an existing Var.r.col
            // variable is set directly even when Var.r is a row.
            GAdtDataRow row = Variables.ContainsKey(name) || Globals.ContainsKey(name) ? null : FindRow(name, out column);
            if (row != null)
            {
                // The row changes in place and a_dict is untouched, though the callback below
                // still reports a_scope.
                row[column] = a_value;
            }
            else
            {
                a_dict[name] = a_value;
            }
            // Fires for row writes too; precision is always null and the type comes from _types.
            OnVarValueChanged?.Invoke(name, a_value, GetVarType(name), null, a_scope, task_id);
        }

        /// <summary>
        /// Sets the local when it exists, else the global when that exists, else makes a local.
        /// </summary>
        public void SetVar(string a_name, object a_value)
        {
            string name = NormalizeVarName(a_name);
            // A local shadows a global of the same name; a new name always becomes a local.
            if (!Variables.ContainsKey(name) && Globals.ContainsKey(name))
                Set(Globals, VSCOPE.GLOBAL, name, a_value);
            else
                Set(Variables, VSCOPE.LOCAL, name, a_value);
        }

        public void SetLVar(string a_name, object a_value)
        {
            Set(Variables, VSCOPE.LOCAL, a_name, a_value);
        }

        public void SetGVar(string a_name, object a_value)
        {
            Set(Globals, VSCOPE.GLOBAL, a_name, a_value);
        }

        public void SetVarFromParent(string a_name, object a_value)
        {
            SetLVar(a_name, a_value);
        }

        /// <summary>
        /// The local, else the global, else a column of a row variable; null when missing.
        /// </summary>
        public object GetVar(string a_name)
        {
            object value;
            TryGetVar(a_name, out value);
            return value;
        }

        private bool TryGetVar(string a_name, out object a_value)
        {
            string name = NormalizeVarName(a_name);
            // TryGetValue succeeds for a stored null, so a declared but unset variable counts as
            // present and TestVar is true.
            if (Variables.TryGetValue(name, out a_value) || Globals.TryGetValue(name, out a_value))
                return true;
            string column;
            GAdtDataRow row = FindRow(name, out column);
            if (row != null && row.TryGetValue(column, out a_value))
                return true;
            a_value = null;
            return false;
        }

        /// <summary>
        /// a_default when the variable is missing, else its value converted to T.
        /// </summary>
        public T GetVar<T>(string a_name, T a_default)
        {
            object value;
            // Missing and null both give a_default, e.g. GetVar<bool>("Var.err_stop", true) with
            // no err_stop yields true.
            if (!TryGetVar(a_name, out value) || value == null)
                return a_default;
            if (value is T)
                return (T)value;
            // Strings go through Expression.To_string rather than Convert, so values are formatted
            // the engine's way.
            if (typeof(T) == typeof(string))
                return (T)(object)Expression.To_string(value);
            // E.g. the string "2" read as int gives 2; a value that cannot convert throws.
            return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        public bool TestVar(string a_name)
        {
            object value;
            return TryGetVar(a_name, out value);
        }

        public VTYPE GetVarType(string a_name)
        {
            VTYPE type;
            return _types.TryGetValue(NormalizeVarName(a_name), out type) ? type : VTYPE.VARIANT;
        }

        public bool IsConstant(string a_name)
        {
            string name = a_name.Trim();
            // Any name starting Con. counts, defined or not; other names are looked up trimmed but
            // not normalized.
            return name.StartsWith("Con.", StringComparison.OrdinalIgnoreCase) || Constants.ContainsKey(name);
        }

        /// <summary>
        /// The read-only variables that the engine itself keeps.
        /// </summary>
        public bool IsSystemVar(string a_name)
        {
            // Dropping the first four characters after normalizing strips the prefix, so now,
            // Var.now and VAR.NOW all match.
            return _system_vars.Contains(NormalizeVarName(a_name).Substring(4), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsSqlSystemVar(string a_name, bool a_with_error)
        {
            return _sql_system_vars.Contains(NormalizeVarName(a_name).Substring(4), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes a local of the given VTYPE (its member name, ignoring case); a vO... type makes
        /// an output variable.
        /// </summary>
        public void DefineVar(string a_name, string a_type, bool a_check = true)
        {
            string name = NormalizeVarName(a_name);
            VTYPE type = ParseType(a_type);
            // TestVar sees locals, globals and row columns, so naming an existing global throws
            // too; a_check false redefines and resets the value to null.
            if (a_check && TestVar(name))
                throw new GAdtInvalidArgumentException(21370107, 21300123, null, name);
            // The type is stored before SetLVar so the change callback reports it.
            _types[name] = type;
            SetLVar(name, null);
        }

        /// <summary>
        /// As DefineVar, but a variable the caller already set keeps its value.
        /// </summary>
        public void DefineZudParam(string a_name, string a_type)
        {
            string name = NormalizeVarName(a_name);
            VTYPE type = ParseType(a_type);
            _types[name] = type;
            // A value already present, even null or a global, is kept; only a missing name gets a
            // null local.
            if (!TestVar(name))
                SetLVar(name, null);
        }

        private static VTYPE ParseType(string a_type)
        {
            VTYPE type;
            string text = (a_type ?? "").Trim();
            // Enum.TryParse also takes numbers and comma lists; IsDefined rejects undefined
            // numbers and combinations, and the digit test rejects plain numbers, so member names
            // pass. Empty or null text fails and throws.
            if (!Enum.TryParse(text, true, out type) || !Enum.IsDefined(typeof(VTYPE), type) || text.All(char.IsDigit))
                throw new GAdtInvalidArgumentException(21370108, 21300124, null, text);
            return type;
        }

        private IEnumerable<string> OutputNames()
        {
            // Matched by member name, case-sensitively starting with vO.
            return _types.Where(t => t.Value.ToString().StartsWith("vO")).Select(t => t.Key);
        }

        /// <summary>
        /// Each output variable's value, keyed by its name without Var.
        /// </summary>
        public Dictionary<string, object> OutputVariables
        {
            // Keys drop the Var. prefix; a declared output never set reads as null.
            get { return OutputNames().ToDictionary(n => n.Substring(4), n => GetVar(n)); }
        }

        public Dictionary<string, VTYPE> OutputVariableTypes
        {
            get { return OutputNames().ToDictionary(n => n.Substring(4), n => _types[n]); }
        }

        public void SetGVarByDatabase(GDatabase a_database)
        {
            // Globals, so included scripts share them; a missing database or Setup gives empty
            // strings.
            SetGVar("Var.profile", a_database?.Setup?.Profile ?? "");
            SetGVar("Var.login", a_database?.Setup?.Login ?? "");
        }
        #endregion variables

        #region settings
        /// <summary>
        /// True when Var.separ_znak is ";;", which is also the value when it is missing.
        /// </summary>
        public bool double_separ_znak
        {
            // Any other value, such as ";", reads as false; the setter writes through SetVar.
            get { return GetVar<string>("Var.separ_znak", ";;") == ";;"; }
            set { SetVar("Var.separ_znak", value ? ";;" : ";"); }
        }

        public VRUNTYPE run_type
        {
            get
            {
                VRUNTYPE value;
                // Parsed ignoring case; unset or unknown gives INTERPRET. Enum.TryParse also
                // accepts a number.
                return Enum.TryParse(GetVar<string>("Var.run_type", ""), true, out value) ? value : VRUNTYPE.INTERPRET;
            }
        }

        public VRUNREZIM run_rezim
        {
            get
            {
                VRUNREZIM value;
                return Enum.TryParse(GetVar<string>("Var.run_rezim", ""), true, out value) ? value : VRUNREZIM.ON_LINE;
            }
        }

        private static bool InList(string a_list, int? a_code)
        {
            // A null code never matches; entries split on ; or , are trimmed and compared as text,
            // e.g. "100; -911" matches -911 but not 911.
            return a_code != null && (a_list ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Any(s => s.Trim() == a_code.ToString());
        }

        /// <summary>
        /// False when Var.err_stop is false or a_code is listed in Var.err_ignore.
        /// </summary>
        public bool TestErrStop(int? a_code)
        {
            // Var.err_stop counts as true while unset, so errors stop unless turned off or listed.
            if (!GetVar<bool>("Var.err_stop", true))
                return false;
            return !InList(GetVar<string>("Var.err_ignore", ""), a_code);
        }

        public void AddTo_err_ignore(int a_number)
        {
            string list = GetVar<string>("Var.err_ignore", "");
            // Appends with ; without checking duplicates, e.g. "5" plus 7 gives "5;7"; SetVar
            // updates an existing global list.
            SetVar("Var.err_ignore", list == "" ? a_number.ToString() : list + ";" + a_number);
        }
        #endregion settings

        #region expressions
        public Expression Parse(string a_text)
        {
            // A new Expression on every call, tied to this engine for name lookups.
            return new Expression(this, a_text);
        }

        public object Evaluate(string a_text)
        {
            return Parse(a_text).Evaluate();
        }

        /// <summary>
        /// The value of a name in an expression: a Con. constant, else a variable.
        /// </summary>
        public virtual object ResolveName(string a_name)
        {
            object value;
            // Con. names are looked up only in Constants, never as variables; a missing one
            // throws.
            if (a_name.StartsWith("Con.", StringComparison.OrdinalIgnoreCase))
            {
                if (Constants.TryGetValue(a_name, out value))
                    return value;
            }
            else if (TryGetVar(a_name, out value))
            {
                // A variable holding null returns null rather than throwing.
                return value;
            }
            throw new GAdtInvalidArgumentException(21370109, 21300125, null, a_name);
        }

        /// <summary>
        /// Replaces each @(name) by the variable's text; a missing variable stays as written, or
        /// is an error when a_error.
        /// </summary>
        public string Subst_Vars(string a_text, bool a_error)
        {
            // Matches @(name) with no parentheses inside the name, e.g. "n=@(n)" with Var.n 5
            // gives "n=5"; TryGetVar lets Var.n and row columns work too.
            return Regex.Replace(a_text, @"@\(([^()]+)\)", m =>
            {
                object value;
                if (TryGetVar(m.Groups[1].Value, out value))
                    return Expression.To_string(value) ?? "";
                if (a_error)
                    throw new GAdtInvalidArgumentException(21370110, 21300126, null, m.Groups[1].Value);
                // Leaves the original @(name) in place.
                return m.Value;
            });
        }
        #endregion expressions
    }
}
