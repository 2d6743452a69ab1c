using System.Collections.Generic;
using System.Threading;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// An engine whose names resolve in row_data first (one row: column name to value), then in
    /// the variables set with SetVar.
    /// </summary>
    public class GEvaluationEngineOnDictionary : GEvaluationEngine
    {
        public GEvaluationEngineOnDictionary()
            : base(CancellationToken.None, "", false)
        {
        }

        public Dictionary<string, object> row_data { get; set; }

        public override object ResolveName(string a_name)
        {
            object value;
            if (row_data != null && (row_data.TryGetValue(a_name, out value) || row_data.TryGetValue(NormalizeVarName(a_name).Substring(4), out value)))
                return value;
            return base.ResolveName(a_name);
        }
    }
}
