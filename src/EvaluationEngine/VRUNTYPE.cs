/*
 * Three run-type values with implicit numbers 0, 1 and 2.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public enum VRUNTYPE
    {
        INTERPRET,
        VRT_GOPAL,
        VRT_SQL_SELECT
    }
}
