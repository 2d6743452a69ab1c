namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// The host's answer to a display request.
    /// </summary>
    public class GAdtDisplayResponse
    {
        public GErrorUserResponseEnum ErrorUserResponse { get; set; }
    }
}
