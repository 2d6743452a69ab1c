/*
 * Carries the result of loading a script: whether it succeeded and an error text.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtLoadScriptResponse
    {
        public bool result { get; }
        public string error_text { get; }

        public GAdtLoadScriptResponse(bool a_result, string a_error_text)
        {
            result = a_result;
            error_text = a_error_text;
        }
    }
}
