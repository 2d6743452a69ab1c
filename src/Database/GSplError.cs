namespace Telvovio.Support.Database
{
    /// <summary>
    /// A stored routine's own error (SIGNAL).
    /// </summary>
    public class GSplError
    {
        public int ErrCode { get; set; }
        public string TxtErr { get; set; }
        public string LokErr { get; set; }
        public int SqlErr { get; set; }
    }
}
