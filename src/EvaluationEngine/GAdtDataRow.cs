using System;
using System.Collections.Generic;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// One row: column name to value, ignoring case.
    /// </summary>
    public class GAdtDataRow : Dictionary<string, object>
    {
        public GAdtDataRow()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
