using System.Collections.Generic;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// The values an included script returned.
    /// </summary>
    public class GAdtIncludeResponse
    {
        public List<object> returnValues { get; }
        public bool IsHalt { get; set; }

        public GAdtIncludeResponse()
        {
            returnValues = new List<object>();
        }
    }
}
