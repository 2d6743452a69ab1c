namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// Named by a using static directive only.
    /// </summary>
    public static class GExceptionEvaluationEngine
    {
    }
}
