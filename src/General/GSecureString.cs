using Telvovio.Support.Database;

namespace Telvovio.General
{
    /// <summary>
    /// A password handed to the connection string.
    /// </summary>
    public class GSecureString : IPasswordSecret
    {
        private readonly string _value;

        public GSecureString(string a_value)
        {
            _value = a_value;
        }

        public string GetPlainText()
        {
            return _value;
        }
    }
}
