/*
 * Answers a user can give; Delej_Pause treats only Stop as ending the script.
 */
namespace Telvovio.Support.EvaluationEngine
{
    public enum GErrorUserResponseEnum
    {
        Continue,
        Stop,
        ContinueAndIgnore,
        ContinueAndIgnoreAll,
        MainLoop,
        ErrorStop
    }
}
