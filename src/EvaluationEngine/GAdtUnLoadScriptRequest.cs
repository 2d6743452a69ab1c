/*
 * Names the script that UnLoadScript asks the host, through OnUnLoadScriptRequred, to unload.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtUnLoadScriptRequest
    {
        public string script_name { get; }

        public GAdtUnLoadScriptRequest(string a_script_name)
        {
            script_name = a_script_name;
        }
    }
}
