/*
 * Kinds of display request; the tests see OK and Display_Error.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public enum GRequrementEnum
    {
        ERROR,
        OK,
        Display_ErrorStop,
        Display_Error
    }
}
