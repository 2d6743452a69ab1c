namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// What the host tells a run: the revision of the application.
    /// </summary>
    public class GAdtRunContext
    {
        public string revize { get; set; }
    }
}
