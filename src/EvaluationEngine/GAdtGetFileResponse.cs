/*
 * Carries a file name that the host gives back in answer.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public class GAdtGetFileResponse
    {
        public string file_name { get; }

        public GAdtGetFileResponse(string a_file_name)
        {
            file_name = a_file_name;
        }
    }
}
