namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// A data context that carries the revision of the application.
    /// </summary>
    public class GGdtContextData
    {
        public string revize { get; set; }
    }
}
