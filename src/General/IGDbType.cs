namespace Telvovio.General
{
    /// <summary>
    /// A typed database value.
    /// </summary>
    public interface IGDbType
    {
        object DbValue { get; }
    }
}
