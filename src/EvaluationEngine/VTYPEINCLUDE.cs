/*
 * Two include kinds: INCLUDE is 0 and MACRO is 1.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public enum VTYPEINCLUDE
    {
        INCLUDE,
        MACRO
    }
}
