/*
 * Declares callback signatures that take a request object and return a response, for display,
 * include, script loading and unloading, reading variables from SQL, and files. It also declares
 * two void notifications: one carries a variable's new value with its VTYPE, precision and VSCOPE,
 * and the other a new profile and login, each with a task id.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public delegate GAdtDisplayResponse OnDisplayRequredDelegate(GAdtDisplayRequest a_request);

    public delegate void OnVarValueChangedDelegate(string a_var_name, object a_var_value, VTYPE a_var_type, int? a_var_prec, VSCOPE a_platnost, int a_task_id);

    public delegate void OnDatabaseChangedDelegate(string a_profile, string a_login, int a_task_id);

    public delegate GAdtIncludeResponse OnIncludeRequredDelegate(GAdtIncludeRequest a_request);

    public delegate GAdtLoadScriptResponse OnLoadScriptRequredDelegate(GAdtLoadScriptRequest a_request);

    public delegate GAdtUnLoadScriptResponse OnUnLoadScriptRequredDelegate(GAdtUnLoadScriptRequest a_request);

    public delegate GAdtVarReadFromSqlResponse OnVarReadFromSqlRequredDelegate(GAdtVarReadFromSqlRequest a_request);

    public delegate GAdtGetFileResponse OnGetFileRequredDelegate(GAdtGetFileRequredRequest a_request);
}
