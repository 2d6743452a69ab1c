/*
 * Variable scope; the callback test reports a LET variable as LOCAL.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public enum VSCOPE
    {
        LOCAL,
        GLOBAL
    }
}
