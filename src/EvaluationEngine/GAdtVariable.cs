/*
 * Records one variable's name, value, type, precision, scope and task id, all set once by the
 * constructor and read-only afterwards.
 */
namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// A variable as it was set.
    /// </summary>
    public class GAdtVariable
    {
        public string name { get; }
        public object value { get; }
        public VTYPE type { get; }
        /// <summary>
        /// Nullable, so a variable may carry no precision at all.
        /// </summary>
        public int? prec { get; }
        public VSCOPE scope { get; }
        public int task_id { get; }

        public GAdtVariable(string a_name, object a_value, VTYPE a_type, int? a_prec, VSCOPE a_scope, int a_task_id)
        {
            name = a_name;
            value = a_value;
            type = a_type;
            prec = a_prec;
            scope = a_scope;
            task_id = a_task_id;
        }
    }
}
