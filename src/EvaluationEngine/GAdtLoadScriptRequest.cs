/*
 * Carries a script to load: its name, the file it comes from and its text, all fixed at
 * construction.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtLoadScriptRequest
    {
        public string script_name { get; }
        public string file_name { get; }
        public string script_text { get; }

        public GAdtLoadScriptRequest(string a_script_name, string a_file_name, string a_script_text)
        {
            script_name = a_script_name;
            file_name = a_file_name;
            script_text = a_script_text;
        }
    }
}
