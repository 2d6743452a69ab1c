/*
 * Delegate signatures for hooks around command execution, database changes and variable value
 * changes; each handler receives the affected command, variable, or profile and login.
 */
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.ScriptEngine
{
	public delegate void AfterCommandExecutedDelegate(GAdtCommand a_command);

	public delegate void AfterCommandExecutedWithErrorDelegate(GAdtCommand a_command);

	public delegate void AfterDatabaseChangedDelegate(string a_profile, string a_login);

	public delegate void AfterVarValueChangedDelegate(GAdtVariable a_variable);

	public delegate void BeforCommandExecuteDelegate(GAdtCommand a_command);
}
