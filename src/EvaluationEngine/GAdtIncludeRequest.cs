/*
 * Carries a request to run another script: the engine that asks, the VTYPEINCLUDE kind, the file
 * name and a parameter dictionary. The dictionary is held by reference. All four values are fixed
 * at construction.
 */
using System.Collections.Generic;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// A request to run another script.
    /// </summary>
    public class GAdtIncludeRequest
    {
        public GEvaluationEngine AdtEvaluationEngine_parent { get; }
        public VTYPEINCLUDE include_type { get; }
        public string file_name { get; }
        public Dictionary<string, object> parametry { get; }

        public GAdtIncludeRequest(GEvaluationEngine a_AdtEvaluationEngine_parent, VTYPEINCLUDE a_include_type, string a_file_name, Dictionary<string, object> a_parametry)
        {
            AdtEvaluationEngine_parent = a_AdtEvaluationEngine_parent;
            include_type = a_include_type;
            file_name = a_file_name;
            parametry = a_parametry;
        }
    }
}
