/*
 * Parses and holds a revision text of four dot-separated digit runs. The constructor runs
 * IsValidRevize before splitting, so _parts always has four entries that the accessors index
 * directly. ToString returns the trimmed text as given.
 */
using System;

namespace Telvovio.General
{
    /// <summary>
    /// A revision text major.minor.faze.revize of four non-negative integers, e.g. 5.2.3.1234.
    /// </summary>
    public class GRevize
    {
        private readonly string _text;
        private readonly int[] _parts;

        public GRevize(string a_revize)
        {
            string error_text;
            if (!IsValidRevize(a_revize, out error_text))
                throw new GException(0, 0, error_text);
            _text = a_revize.Trim();
            // For " 05.2.3.1234 " this stores "05.2.3.1234" and parts {5,2,3,1234}. ToString keeps
            // the leading zero, but VerzeTxt gives "5.2.3". A part too long for int passes
            // validation but makes int.Parse throw OverflowException here.
            _parts = Array.ConvertAll(_text.Split('.'), int.Parse);
        }

        public static bool IsValidRevize(string a_revize, out string a_error_text)
        {
            a_error_text = "";
            string[] parts = (a_revize ?? "").Trim().Split('.');
            if (parts.Length != 4 || !Array.TrueForAll(parts, p => p.Length > 0 && GStrFce.IsNumber(p) && p[0] != '-' && p[0] != '+'))
            {
                // The rejected text itself becomes the error text, which the constructor passes to
                // GException.
                a_error_text = a_revize;
                return false;
            }
            return true;
        }

        public int Revize
        {
            get { return _parts[3]; }
        }

        public int Faze
        {
            get { return _parts[2]; }
        }

        public string VerzeTxt
        {
            get { return _parts[0] + "." + _parts[1] + "." + _parts[2]; }
        }

        public string VerzeTxtShort
        {
            get { return _parts[0] + "." + _parts[1]; }
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
