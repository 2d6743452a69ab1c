using System.IO;

namespace Telvovio.General
{
    public static class GFileUtils
    {
        /// <summary>
        /// True for a non-empty path with no character of Path.GetInvalidPathChars().
        /// </summary>
        public static bool IsValidPathCharacters(string a_path)
        {
            return !string.IsNullOrEmpty(a_path) && a_path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
        }
    }
}
