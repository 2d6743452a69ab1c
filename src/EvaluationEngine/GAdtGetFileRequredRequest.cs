/*
 * Carries the name of a file that a script asks the host for.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtGetFileRequredRequest
    {
        public string file_name { get; }

        public GAdtGetFileRequredRequest(string a_file_name)
        {
            file_name = a_file_name;
        }
    }
}
