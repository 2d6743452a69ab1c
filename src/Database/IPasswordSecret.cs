namespace Telvovio.Support.Database
{
    /// <summary>
    /// A password; gives its plain text to the connection string only.
    /// </summary>
    public interface IPasswordSecret
    {
        string GetPlainText();
    }
}
