/*
 * Runs scripts through a GScriptEngine and returns the script's output variables to the caller as
 * dictionaries, and separately fills a computed field on each row of a list of dictionaries. Each
 * static Run overload follows the same path: it picks a source manager (embedded resource, disk
 * file or in-memory text), makes a reader for its main file, builds an engine with a fresh
 * cancellation token, turns GUI mode off, attaches an optional database, loads caller parameters
 * as "Var." variables and the data context, executes, and then copies OutputVariables out. Two
 * overloads also convert each output to an IGDbType according to its declared VTYPE. The instance
 * members pass most state (database, GUI flag, cancellation token, synchronization context)
 * through to the wrapped GEvaluationEngine and route engine callbacks to public delegate fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Telvovio.General;
using System.Linq.Expressions;

namespace Telvovio.Support.ScriptEngine
{
    public partial class GScriptEngine : IDisposable
    {
        private bool _string_constant_with_escape = false;
        /// <summary>
        /// The getter reads true whenever _is_find_end_block is set, whatever the evaluation engine
        /// holds, and otherwise mirrors the engine. The setter always writes through to the engine,
        /// so a value set while _is_find_end_block is true becomes visible only after that flag
        /// clears.
        /// </summary>
        protected bool double_separ_znak
        {
            get
            {
                if (_is_find_end_block)
                    return true;
                else
                    return _AdtEvalEng.double_separ_znak;
            }
            set
            {
                _AdtEvalEng.double_separ_znak = value;
            }
        }
        /// <summary>
        /// While this is true, double_separ_znak reports true and ignores the evaluation engine's
        /// own setting.
        /// </summary>
        private bool _is_find_end_block = false;
        /// <summary>
        /// Exposed read-only through IsHalt.
        /// </summary>
        private bool _is_halt = false;
        /// <summary>
        /// Exposed through AdtScriptSourceManager.
        /// </summary>
        private IGAdtScriptSourceManager _AdtScriptSourceManager;
        /// <summary>
        /// Almost every property below dereferences this field directly, so it must be assigned
        /// before any of them is read or set.
        /// </summary>
        private GEvaluationEngine _AdtEvalEng;
        /// <summary>
        /// Exposed read-only through ParentAdtScrEng.
        /// </summary>
        private GScriptEngine _ParentAdtScrEng;
        /// <summary>
        /// stream_end_position, percent_position and script_stack all read from this reader.
        /// </summary>
        private IGAdtScriptReader _AdtScriptReader;
        private int m_argument_count = 0;
        /// <summary>
        /// Local copies returned by the Cancelation_token and Synchronization_context getters.
        /// Their setters keep these copies and the evaluation engine in step.
        /// </summary>
        private CancellationToken _cancelation_token;
        private SynchronizationContext _synchronization_context;

        private bool _skip_command = false;
        private TimeSpan total_command_time = new TimeSpan(0);
        private TimeSpan total_sql_command_time = new TimeSpan(0);

        /// <summary>
        /// These are public delegate fields rather than events, so any holder can replace or invoke
        /// them. A null field means nobody is listening: VarChanged and DatabaseChanged skip the
        /// call in that case, while DisplayRequred throws.
        /// </summary>
        public BeforCommandExecuteDelegate BeforCommandExecute;
        public AfterCommandExecutedDelegate AfterCommandExecuted;
        public AfterCommandExecutedWithErrorDelegate AfterCommandExecutedWithError;
        public AfterVarValueChangedDelegate AfterVarValueChanged;
        public AfterDatabaseChangedDelegate AfterDatabaseChanged;
        public OnDisplayRequredDelegate OnDisplayRequred;


        /// <summary>
        /// Runs a script from an embedded resource in a_knihovna and returns its outputs converted
        /// to IGDbType values. Unlike the disk overload with the same result type, it also
        /// publishes revision variables when the data context carries a valid revision.
        /// </summary>
        public static Dictionary<string, IGDbType> Run(Assembly a_knihovna, string a_namespace, string a_folder, string a_script, GDatabase a_database, Dictionary<string, IGDbType> a_params,
            object a_dataContext = null)
        {
            Dictionary<string, IGDbType> lResult = new Dictionary<string, IGDbType>();

            // The nested using blocks dispose the engine first, then the reader, then the source
            // manager, after the outputs have been collected.
            using (GAdtScriptSourceManagerResource lAdtScriptSourceManager = new GAdtScriptSourceManagerResource(a_knihovna, a_namespace, a_folder, a_script))
            {
                using (IGAdtScriptReader lAdtScriptReader = lAdtScriptSourceManager.MakeAdtScriptReader(lAdtScriptSourceManager.MainFileScriptName))
                {
                    // The token source exists only in this method and is never cancelled here, so
                    // a caller of this overload has no way to signal cancellation to the run.
                    CancellationTokenSource lCancelTokenSource = new CancellationTokenSource();
                    CancellationToken      lCancelToken        = lCancelTokenSource.Token;

                    using (GScriptEngine lAdtScrEngUnit = new GScriptEngine(lAdtScriptSourceManager, lAdtScriptReader, lCancelToken))
                    {
                        // GUI mode is turned off before the run; the setter passes the value to
                        // the evaluation engine.
                        lAdtScrEngUnit.is_gui = false;
                        // The engine's database is replaced only by a non-null argument. Otherwise
                        // the engine keeps whatever Database it already had.
                        if (a_database != null)
                            lAdtScrEngUnit.ExternalDatabase = a_database;

                        if (a_params != null)
                        {
                            // Each parameter is stored under a "Var." prefix. For example, key
                            // "count" with DbValue 5 becomes variable "Var.count" = 5. Only
                            // DbValue is passed, so a null entry value throws
                            // NullReferenceException here.
                            foreach (KeyValuePair<string, IGDbType> kvp in a_params)
                                lAdtScrEngUnit.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value.DbValue);
                        }

                        // The data context is assigned even when it is null, and always before
                        // Run.
                        lAdtScrEngUnit.AdtEvalEng.DataContext = a_dataContext;

                        if (a_dataContext != null)
                        {
                            // The as-cast means any other context type silently skips the revision
                            // variables.
                            GGdtContextData lContext = a_dataContext as GGdtContextData;

                            if (lContext != null)
                                if (!string.IsNullOrWhiteSpace(lContext.revize))
                                {
                                    string ltxt;
                                    // When IsValidRevize rejects the text, no revision variables
                                    // are set and the message returned in ltxt is discarded.
                                    if (GRevize.IsValidRevize(lContext.revize, out ltxt))
                                    {
                                        GRevize lRevize = new GRevize(lContext.revize);

                                        // These three variables are set after the caller's
                                        // parameters. A caller parameter named app_revize,
                                        // app_verze or app_faze is therefore overwritten.
                                        lAdtScrEngUnit.AdtEvalEng.SetVar("Var.app_revize", lRevize);
                                        lAdtScrEngUnit.AdtEvalEng.SetVar("Var.app_verze", lRevize.VerzeTxt);
                                        lAdtScrEngUnit.AdtEvalEng.SetVar("Var.app_faze", lRevize.Faze);
                                    }
                                }
                        }

                        // Each catch rethrows with a bare throw, which keeps the original stack
                        // trace. If Run fails, no outputs are collected and the usings still
                        // dispose everything.
                        try
                        {
                            lAdtScrEngUnit.Run();
                        }
                        catch (GAdtSqlCommandException)
                        {
                            throw;
                        }
                        catch (GAdtException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        // Every output must convert, or the whole call throws. Outputs already
                        // added to lResult are lost because lResult is never returned on that
                        // path.
                        foreach (KeyValuePair<string, object> kvp in lAdtScrEngUnit.AdtEvalEng.OutputVariables)
                        {
                            IGDbType lGdbType;

                            if (GDbTypeConverter.TryGetIGDbType(kvp.Value, out lGdbType, false))
                            {
                                // The declared type is looked up in OutputVariableTypes under the
                                // same key as the value.
                                VTYPE lSourceTypeVariableEngine = lAdtScrEngUnit.AdtEvalEng.OutputVariableTypes[kvp.Key];

                                switch (lSourceTypeVariableEngine)
                                {
                                    // A null DbValue yields new GString(null) through the
                                    // null-conditional call, not an empty string.
                                    case VTYPE.vOTXT:
                                        lResult.Add(kvp.Key, new GString(lGdbType.DbValue?.ToString()));
                                        break;
                                    case VTYPE.vOINT2:
                                        lResult.Add(kvp.Key, GInt16.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOINT4:
                                    // vOINT2_4 shares the 32-bit conversion with vOINT4.
                                    case VTYPE.vOINT2_4:
                                        lResult.Add(kvp.Key, GInt32.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOINT8:
                                        lResult.Add(kvp.Key, GInt64.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vODATE:
                                        // The direct cast requires DbValue to be a boxed DateTime or
                                        // null; any other type throws InvalidCastException here.
                                        lResult.Add(kvp.Key, new GDate((DateTime?) lGdbType.DbValue));
                                        break;
                                    case VTYPE.vODATETIME:
                                        // Uses the same direct DateTime? cast as the date case,
                                        // with the same requirement on DbValue.
                                        lResult.Add(kvp.Key, new GDateTime((DateTime?) lGdbType.DbValue));
                                        break;
                                    case VTYPE.vONUMERIC:
                                        lResult.Add(kvp.Key, GDecimal.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOBOOL:
                                        lResult.Add(kvp.Key, GBoolean.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOPICTURE:
                                        // The byte[] cast lets null through, but any other boxed
                                        // type throws InvalidCastException.
                                        lResult.Add(kvp.Key, new GBlob((byte[]) lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOTABLE:
                                        // The DataTable cast behaves the same way: null passes and
                                        // any other type throws InvalidCastException.
                                        lResult.Add(kvp.Key, new GTable((DataTable) lGdbType.DbValue));
                                        break;
                                    default:
                                        // Any VTYPE not handled above aborts the conversion with
                                        // the type name in the exception.
                                        throw new GInvalidCastException(21370071, 21300093, lSourceTypeVariableEngine.ToString());
                                }
                            }
                            else
                                throw new GInvalidCastException(21370070, 21300092, kvp.Value, a_script);
                        }
                    }
                }
            }

            // When the script defines no outputs, the result is an empty dictionary, not null.
            return lResult;
        }

        /// <summary>
        /// Works like the typed resource overload but reads a_script_file_name from disk and never
        /// sets the revision variables. Its error codes differ, so the entry point that failed can
        /// be identified.
        /// </summary>
        public static Dictionary<string, IGDbType> Run(string a_script_file_name, GDatabase a_database, Dictionary<string, IGDbType> a_params, object a_dataContext = null)
        {
            Dictionary<string, IGDbType> lResult = new Dictionary<string, IGDbType>();

            using (GAdtScriptSourceManagerDisk lAdtScriptSourceManager = new GAdtScriptSourceManagerDisk(a_script_file_name))
            {
                using (IGAdtScriptReader lAdtScriptReader = lAdtScriptSourceManager.MakeAdtScriptReader(lAdtScriptSourceManager.MainFileScriptName))
                {
                    CancellationTokenSource lCancelTokenSource = new CancellationTokenSource();
                    CancellationToken lCancelToken = lCancelTokenSource.Token;

                    using (GScriptEngine lAdtScrEngUnit = new GScriptEngine(lAdtScriptSourceManager, lAdtScriptReader, lCancelToken))
                    {
                        // The same setup order as the resource overload: GUI off, then database,
                        // then parameters, then data context, then Run.
                        lAdtScrEngUnit.is_gui = false;
                        if (a_database != null)
                            lAdtScrEngUnit.ExternalDatabase = a_database;

                        if (a_params != null)
                        {
                            foreach (KeyValuePair<string, IGDbType> kvp in a_params)
                                lAdtScrEngUnit.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value.DbValue);
                        }

                        lAdtScrEngUnit.AdtEvalEng.DataContext = a_dataContext;

                        try
                        {
                            lAdtScrEngUnit.Run();
                        }
                        catch (GAdtSqlCommandException)
                        {
                            throw;
                        }
                        catch (GAdtException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        // Each output goes through the same VTYPE switch as the resource overload;
                        // an unconvertible value throws with the file name.
                        foreach (KeyValuePair<string, object> kvp in lAdtScrEngUnit.AdtEvalEng.OutputVariables)
                        {
                            IGDbType lGdbType;

                            if (GDbTypeConverter.TryGetIGDbType(kvp.Value, out lGdbType, false))
                            {
                                VTYPE lSourceTypeVariableEngine = lAdtScrEngUnit.AdtEvalEng.OutputVariableTypes[kvp.Key];

                                switch (lSourceTypeVariableEngine)
                                {
                                    case VTYPE.vOTXT:
                                        lResult.Add(kvp.Key, new GString(lGdbType.DbValue?.ToString()));
                                        break;
                                    case VTYPE.vOINT2:
                                        lResult.Add(kvp.Key, GInt16.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOINT4:
                                    case VTYPE.vOINT2_4:
                                        lResult.Add(kvp.Key, GInt32.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOINT8:
                                        lResult.Add(kvp.Key, GInt64.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vODATE:
                                        lResult.Add(kvp.Key, new GDate((DateTime?) lGdbType.DbValue));
                                        break;
                                    case VTYPE.vODATETIME:
                                        lResult.Add(kvp.Key, new GDateTime((DateTime?) lGdbType.DbValue));
                                        break;
                                    case VTYPE.vONUMERIC:
                                        lResult.Add(kvp.Key, GDecimal.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOBOOL:
                                        lResult.Add(kvp.Key, GBoolean.Parse(lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOPICTURE:
                                        lResult.Add(kvp.Key, new GBlob((byte[]) lGdbType.DbValue));
                                        break;
                                    case VTYPE.vOTABLE:
                                        lResult.Add(kvp.Key, new GTable((DataTable) lGdbType.DbValue));
                                        break;
                                    default:
                                        throw new GInvalidCastException(21370059, 21300091, lSourceTypeVariableEngine.ToString());
                                }
                            }
                            else
                                throw new GInvalidCastException(21370057, 21300090, kvp.Value, a_script_file_name);
                        }
                    }
                }
            }

            return lResult;

        }

        /// <summary>
        /// This untyped disk overload never assigns DataContext, unlike the other Run overloads,
        /// and copies outputs without conversion.
        /// </summary>
        public static Dictionary<string, object> Run(string a_script_file_name, GDatabase a_database, Dictionary<string, object> a_params)
        {
            Dictionary<string, object> lResult = new Dictionary<string, object>();

            using (GAdtScriptSourceManagerDisk lAdtScriptSourceManager = new GAdtScriptSourceManagerDisk(a_script_file_name))
            {
                using (IGAdtScriptReader lAdtScriptReader = lAdtScriptSourceManager.MakeAdtScriptReader(lAdtScriptSourceManager.MainFileScriptName))
                {
                    CancellationTokenSource lCancelTokenSource = new CancellationTokenSource();
                    CancellationToken       lCancelToken       = lCancelTokenSource.Token;

                    using (GScriptEngine lAdtScrEngUnit = new GScriptEngine(lAdtScriptSourceManager, lAdtScriptReader, lCancelToken))
                    {
                        lAdtScrEngUnit.is_gui = false;
                        if (a_database != null)
                            lAdtScrEngUnit.ExternalDatabase = a_database;

                        if (a_params != null)
                        {
                            foreach (KeyValuePair<string, object> kvp in a_params)
                                lAdtScrEngUnit.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value);
                        }

                        try
                        {
                            lAdtScrEngUnit.Run();
                        }
                        catch (GAdtSqlCommandException)
                        {
                            throw;
                        }
                        catch (GAdtException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        foreach (KeyValuePair<string, object> kvp in lAdtScrEngUnit.AdtEvalEng.OutputVariables)
                        {
                            // The result holds the same object references the engine produced; no
                            // conversion or copy takes place.
                            lResult.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }
            return lResult;
        }

        /// <summary>
        /// The same as the untyped disk overload, but it also assigns DataContext before the run.
        /// </summary>
        public static Dictionary<string, object> RunScriptFile(string a_script_file_name, GDatabase a_database, Dictionary<string, object> a_params, object a_dataContext = null)
        {
            Dictionary<string, object> lResult = new Dictionary<string, object>();

            using (GAdtScriptSourceManagerDisk lAdtScriptSourceManager = new GAdtScriptSourceManagerDisk(a_script_file_name))
            {
                using (IGAdtScriptReader lAdtScriptReader = lAdtScriptSourceManager.MakeAdtScriptReader(lAdtScriptSourceManager.MainFileScriptName))
                {
                    CancellationTokenSource lCancelTokenSource = new CancellationTokenSource();
                    CancellationToken       lCancelToken       = lCancelTokenSource.Token;

                    using (GScriptEngine lAdtScrEngUnit = new GScriptEngine(lAdtScriptSourceManager, lAdtScriptReader, lCancelToken))
                    {
                        lAdtScrEngUnit.is_gui = false;
                        if (a_database != null)
                            lAdtScrEngUnit.ExternalDatabase = a_database;

                        if (a_params != null)
                        {
                            foreach (KeyValuePair<string, object> kvp in a_params)
                                lAdtScrEngUnit.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value);
                        }

                        lAdtScrEngUnit.AdtEvalEng.DataContext = a_dataContext;

                        try
                        {
                            lAdtScrEngUnit.Run();
                        }
                        catch (GAdtSqlCommandException)
                        {
                            throw;
                        }
                        catch (GAdtException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        foreach (KeyValuePair<string, object> kvp in lAdtScrEngUnit.AdtEvalEng.OutputVariables)
                        {
                            lResult.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }
            return lResult;
        }
        /// <summary>
        /// Evaluates a_vyraz once per row and stores the result under a_target_field in that row.
        /// It returns the longest ToString length of any non-null result and reports the user
        /// variables the expression references through a_var_list.
        /// </summary>
        public static int AddComputeField(List<Dictionary<string, object>> a_list, string a_target_field, string a_vyraz, out List<string> a_var_list, Dictionary<string, object> parameters = null)
        {
            // Stays null when a_list is empty, because the expression is parsed only on the first
            // row.
            a_var_list = null;
            GEvaluationEngineOnDictionary es = new GEvaluationEngineOnDictionary();
            EvaluationEngine.Expression e = null;
            int max_field_length = 0;

            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    // Parameters are set without any "Var." prefix, unlike the Run overloads.
                    es.SetVar(parameter.Key, parameter.Value);
                }
            }
            foreach (Dictionary<string, object> d in a_list)
            {
                // row_data must point at the current row before Parse and Evaluate, so that field
                // references resolve against this row.
                es.row_data = d;
                // The expression is parsed only once, on the first row, and then reused. Because
                // it was built by the shared es, each later Evaluate sees the row_data assigned
                // just before it.
                if (e == null)
                {
                    e = es.Parse(a_vyraz);
                    a_var_list = e.GetUserVariableList();
                }
                object value = e.Evaluate();
                if (value != null)
                {
                    // Only non-null values count toward the width. For example, results 7, "abc12"
                    // and null give 1, 5 and nothing, so the method returns 5. The null value is
                    // still written to the row.
                    string value_text = value.ToString();
                    if (value_text.Length > max_field_length)
                    {
                        max_field_length = value_text.Length;
                    }
                }
                // An existing target field is overwritten and a missing one is added, so running
                // twice on the same list replaces the earlier results.
                if (d.ContainsKey(a_target_field))
                {
                    d[a_target_field] = value;
                }
                else
                {
                    d.Add(a_target_field, value);
                }
            }
            // An empty list returns 0 without parsing the expression at all, so syntax errors only
            // surface once there is at least one row.
            return max_field_length;
        }

        /// <summary>
        /// Identical to the overload above except that it does not collect the expression's
        /// variable list.
        /// </summary>
        public static int AddComputeField(List<Dictionary<string, object>> a_list, string a_target_field, string a_vyraz, Dictionary<string, object> parameters = null)
        {
            GEvaluationEngineOnDictionary es = new GEvaluationEngineOnDictionary();
            EvaluationEngine.Expression e = null;
            int max_field_length = 0;

            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    es.SetVar(parameter.Key, parameter.Value);
                }
            }
            foreach (Dictionary<string, object> d in a_list)
            {
                // As above, the row must be set before the first Parse and before each Evaluate.
                es.row_data = d;
                if (e == null)
                {
                    e = es.Parse(a_vyraz);
                }
                object value = e.Evaluate();
                if (value != null)
                {
                    string value_text = value.ToString();
                    if (value_text.Length > max_field_length)
                    {
                        max_field_length = value_text.Length;
                    }
                }
                if (d.ContainsKey(a_target_field))
                {
                    d[a_target_field] = value;
                }
                else
                {
                    d.Add(a_target_field, value);
                }
            }
            return max_field_length;
        }

        /// <summary>
        /// Runs script text held in memory, not on disk or in a resource, and returns raw outputs.
        /// The database and data context are optional here.
        /// </summary>
        public static Dictionary<string, object> Run(string a_script_text, Dictionary<string, object> a_params, GDatabase a_database = null, object a_dataContext = null)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            // The text is registered as the only file, under the key "main.adt".
            files.Add("main.adt", a_script_text);

            Dictionary<string, object> lResult = new Dictionary<string, object>();

            using (GAdtScriptSourceManagerMemory memoryAdtScriptSourceManager = new GAdtScriptSourceManagerMemory(files))
            {
                using (IGAdtScriptReader memoryAdtScriptReader = memoryAdtScriptSourceManager.MakeAdtScriptReader(memoryAdtScriptSourceManager.MainFileScriptName))
                {
                    CancellationTokenSource lCancelTokenSource = new CancellationTokenSource();
                    CancellationToken lCancelToken = lCancelTokenSource.Token;

                    using (GScriptEngine lAdtScrEngUnit = new GScriptEngine(memoryAdtScriptSourceManager, memoryAdtScriptReader, lCancelToken))
                    {
                        lAdtScrEngUnit.is_gui = false;
                        if (a_database != null)
                            lAdtScrEngUnit.ExternalDatabase = a_database;

                        if (a_params != null)
                        {
                            // Parameters receive the same "Var." prefix as in the other overloads.
                            foreach (KeyValuePair<string, object> kvp in a_params)
                                lAdtScrEngUnit.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value);
                        }

                        lAdtScrEngUnit.AdtEvalEng.DataContext = a_dataContext;

                        try
                        {
                            lAdtScrEngUnit.Run();
                        }
                        catch (GAdtSqlCommandException)
                        {
                            throw;
                        }
                        catch (GAdtException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        // Outputs are copied unconverted, keeping the engine's object references.
                        foreach (KeyValuePair<string, object> kvp in lAdtScrEngUnit.AdtEvalEng.OutputVariables)
                        {
                            lResult.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }

            return lResult;

        }

        /// <summary>
        /// The untyped counterpart of the first resource overload. It assigns DataContext but does
        /// not set the app_revize, app_verze or app_faze variables.
        /// </summary>
        public static Dictionary<string, object> Run(Assembly a_knihovna, string a_namespace, string a_folder, string a_script, Dictionary<string, object> a_params, GDatabase a_database = null, object a_dataContext = null)
        {
            Dictionary<string, object> lResult = new Dictionary<string, object>();

            using (GAdtScriptSourceManagerResource lAdtScriptSourceManager = new GAdtScriptSourceManagerResource(a_knihovna, a_namespace, a_folder, a_script))
            {
                using (IGAdtScriptReader lAdtScriptReader = lAdtScriptSourceManager.MakeAdtScriptReader(lAdtScriptSourceManager.MainFileScriptName))
                {
                    CancellationTokenSource lCancelTokenSource = new CancellationTokenSource();
                    CancellationToken lCancelToken = lCancelTokenSource.Token;

                    using (GScriptEngine lAdtScrEngUnit = new GScriptEngine(lAdtScriptSourceManager, lAdtScriptReader, lCancelToken))
                    {
                        lAdtScrEngUnit.is_gui = false;
                        if (a_database != null)
                            lAdtScrEngUnit.ExternalDatabase = a_database;

                        if (a_params != null)
                        {
                            foreach (KeyValuePair<string, object> kvp in a_params)
                                lAdtScrEngUnit.AdtEvalEng.SetVar("Var." + kvp.Key, kvp.Value);
                        }

                        lAdtScrEngUnit.AdtEvalEng.DataContext = a_dataContext;

                        try
                        {
                            lAdtScrEngUnit.Run();
                        }
                        catch (GAdtSqlCommandException)
                        {
                            throw;
                        }
                        catch (GAdtException)
                        {
                            throw;
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        // Raw output values are copied straight into the result.
                        foreach (KeyValuePair<string, object> kvp in lAdtScrEngUnit.AdtEvalEng.OutputVariables)
                        {
                            lResult.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            }

            return lResult;
        }

        /// <summary>
        /// Returns at most the first a_delka characters of a_text. For example, ("abcdef", 3) gives
        /// "abc", while ("ab", 5) returns "ab" whole. A negative length makes Substring throw
        /// ArgumentOutOfRangeException, and a null text throws on the Length check.
        /// </summary>
        private static string Left(string a_text, int a_delka)
        {
            string lResult;

            if (a_delka > a_text.Length)
                lResult = a_text;
            else
                lResult = a_text.Substring(0, a_delka);

            return lResult;
        }


        #region ScriptEngEventHandlers
        /// <summary>
        /// Wraps the engine's change report into a GAdtVariable only when AfterVarValueChanged has
        /// a subscriber, so no object is built when nobody listens.
        /// </summary>
        private void VarChanged(string a_var_name, object a_var_value, VTYPE a_var_type, int? a_var_prec, VSCOPE a_platnost, int a_task_id)
        {
            if (AfterVarValueChanged != null)
            {
                GAdtVariable v = new GAdtVariable(a_var_name, a_var_value, a_var_type, a_var_prec, a_platnost, a_task_id);
                AfterVarValueChanged(v);
            }
        }

        /// <summary>
        /// The task id is accepted but not passed on; subscribers receive only the profile and
        /// login.
        /// </summary>
        private void DatabaseChanged(string a_profile, string a_login, int a_task_id)
        {
            if (AfterDatabaseChanged != null)
                AfterDatabaseChanged(a_profile, a_login);
        }

        /// <summary>
        /// Passes a display request to OnDisplayRequred and returns that handler's response.
        /// </summary>
        private GAdtDisplayResponse DisplayRequred(GAdtDisplayRequest a_request)
        {

            GAdtDisplayResponse lResponse = null;
            // The handler runs while the lock is held, so concurrent display requests through this
            // engine are served one at a time, and a slow handler blocks the others.
            lock (thisDisplayRequredLock)
            {
                if (OnDisplayRequred != null)
                {
                    lResponse = OnDisplayRequred(a_request);
                }
                else
                {
                    // A display request without a handler is an error, not a no-op; the exception
                    // propagates to the caller.
                    throw new GAdtInternalException(21370018, 21300098, null);
                }
            }

            return lResponse;
        }

        /// <summary>
        /// This handler and the three after it pass the request unchanged to the matching Run or Do
        /// method and return its response as is.
        /// </summary>
        private GAdtIncludeResponse IncludeRequred(GAdtIncludeRequest a_request)
        {
            return RunInclude(a_request);
        }

        private GAdtLoadScriptResponse LoadRequred(GAdtLoadScriptRequest a_request)
        {
            return DoLoad(a_request);
        }

        private GAdtUnLoadScriptResponse UnLoadRequred(GAdtUnLoadScriptRequest a_request)
        {
            return DoUnLoad(a_request);
        }

        private GAdtVarReadFromSqlResponse VarReadFromSqlRequred(GAdtVarReadFromSqlRequest a_request)
        {
            return RunReadFromSql(a_request);
        }

        private GAdtGetFileResponse GetFileRequred(GAdtGetFileRequredRequest a_request)
        {
            return RunGetFile(a_request);
        }

        #endregion ScriptEngEventHandlers

        #region Public properties
        public int Script_engine_version
        {
            get
            {
                return _script_engine_version;
            }
        }

        public bool IsHalt
        {
            get
            {
                return _is_halt;
            }
        }

        public IGAdtScriptSourceManager AdtScriptSourceManager
        {
            get
            {
                return _AdtScriptSourceManager;
            }
        }

        public IGAdtScriptReader AdtScriptReader
        {
            get
            {
                return _AdtScriptReader;
            }
        }

        public long stream_end_position
        {
            get
            {
                return _AdtScriptReader.stream_end_position;
            }
        }

        public GEvaluationEngine AdtEvalEng
        {
            get
            {
                return _AdtEvalEng;
            }
        }

        public Dictionary<string, object> OutputVariables
        {
            get
            {
                return _AdtEvalEng.OutputVariables;
            }
        }

        public GScriptEngine ParentAdtScrEng
        {
            get
            {
                return _ParentAdtScrEng;
            }
        }
        public string script_name { get => _script_name; set => _script_name = value; }

        /// <summary>
        /// Builds the evaluation engine's stack text plus the reader's current line, converted to
        /// one-based numbering. For example, akt_line_num 4 with position 37 gives "...[5] (37%)".
        /// </summary>
        public string script_stack
        {
            get
            {
                // The percent suffix is appended only when the reader reports a position.
                if (AdtScriptReader.percent_position == "")
                    return AdtEvalEng.script_stack + "[" + (AdtScriptReader.akt_line_num + 1).ToString() + "]";
                else
                    return AdtEvalEng.script_stack + "[" + (AdtScriptReader.akt_line_num + 1).ToString() + "] (" + AdtScriptReader.percent_position + "%)";
            }
        }

        public string percent_position
        {
            get
            {
                return _AdtScriptReader.percent_position;
            }
        }

        public bool is_gui
        {
            get
            {
                return _AdtEvalEng.is_gui;
            }
            set
            {
                _AdtEvalEng.is_gui = value;
            }
        }

        /// <summary>
        /// Write-only: the value goes straight to the evaluation engine, and reading back is done
        /// through Database.
        /// </summary>
        public GDatabase ExternalDatabase
        {
            set
            {
                _AdtEvalEng.ExternalDatabase = value;
            }
        }

        /// <summary>
        /// Returns the evaluation engine's current database, which may be the external one or one
        /// opened through DbConnect.
        /// </summary>
        public GDatabase Database
        {
            get
            {
                return _AdtEvalEng.Database;
            }
        }

        /// <summary>
        /// Wraps the plain password in a GSecureString and defers to the overload that takes an
        /// IPasswordSecret.
        /// </summary>
        public bool DbConnect(string a_profil, string a_login, string a_passwd, string a_faze = "")
        {
            return DbConnect(a_profil, a_login, new GSecureString(a_passwd), a_faze);
        }

        public bool DbConnect(string a_profil, string a_login, IPasswordSecret a_passwd, string a_faze = "")
        {
            // The connection is opened by the evaluation engine, so afterwards Database returns
            // the engine's new connection.
            return _AdtEvalEng.DbConnect(a_profil, a_login, a_passwd, false, a_faze, -1);
        }
        #endregion Public properties        

        #region IDisposable Support
        private bool disposedValue = false;

        #endregion
        /// <summary>
        /// Setting the token through this property updates both the local copy and the evaluation
        /// engine. Assigning the engine's token directly would leave this getter returning the old
        /// one.
        /// </summary>
        public CancellationToken Cancelation_token
        {
            get => _cancelation_token;
            set
            {
                _cancelation_token = value;
                _AdtEvalEng.Cancelation_token = _cancelation_token;
            }
        }

        /// <summary>
        /// Follows the same rule as Cancelation_token: the setter keeps the local copy and the
        /// evaluation engine's context identical.
        /// </summary>
        public SynchronizationContext Synchronization_context
        {
            get => _synchronization_context;

            set
            {
                _synchronization_context = value;
                _AdtEvalEng.Synchronization_context = _synchronization_context;
            }
        }
    }
}
