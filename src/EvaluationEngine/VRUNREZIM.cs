/*
 * Three run-mode values with implicit numbers 0, 1 and 2.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public enum VRUNREZIM
    {
        ON_LINE,
        run,
        VRNR_GOPAL
    }
}
