/*
 * Carries one request for the host to show something: its GRequrementEnum kind, a title, a text
 * and the command it concerns, all fixed at construction.
 */
namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// What the script asks the host to show.
    /// </summary>
    public class GAdtDisplayRequest
    {
        public GRequrementEnum type { get; }
        public string title { get; }
        public string text { get; }
        public GAdtCommand command { get; }

        public GAdtDisplayRequest(GRequrementEnum a_type, string a_title, string a_text, GAdtCommand a_command)
        {
            type = a_type;
            title = a_title;
            text = a_text;
            command = a_command;
        }
    }
}
