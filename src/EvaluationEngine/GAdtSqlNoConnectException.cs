namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// A SQL command with no database connected.
    /// </summary>
    public class GAdtSqlNoConnectException : GAdtException
    {
        public GAdtSqlNoConnectException(int a_code, GAdtCommand a_command)
            : base(21370083, a_code, a_command)
        {
        }
    }
}
