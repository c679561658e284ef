using System.Linq;

namespace Obrotro.LTSRAssistant.Utilities
{
    public static class PathUtilities
    {
        /// <summary>
        /// Contains a list of characters illegal in a file name.
        /// </summary>
        private static readonly char[] IllegalFileNameCharacters =
            "\"<>|*?/\0\x0001\x0002\x0003\x0004\x0005\x0006\a\b\t\n\v\f\r\x000E\x000F\x0010\x0011\x0012\x0013\x0014\x0015\x0016\x0017\x0018\x0019\x001A\x001B\x001C\x001D\x001E\x001F"
                .ToCharArray();

        /// <summary>
        /// Contains a list of characters illegal at the beginning of a file name.
        /// </summary>
        private const string IllegalFileNameStartCharacters = " ";

        /// <summary>
        /// Contains a list of characters illegal at the end of a file name.
        /// </summary>
        private const string IllegalFileNameEndCharacters = ". ";

        /// <summary>
        /// Checks if a path name is valid for file creation
        /// </summary>
        /// <param name="pathName">eg C:\test.txt</param>
        /// <returns>true if no illegal characters exists</returns>
        public static bool IsPathNameValid(string pathName)
        {
            // Check if the string is empty
            if (string.IsNullOrEmpty(pathName)) return false;

            // Check if string contains an illegal character. The platform's own directory
            // separator is not one: on Windows it is '\' already, elsewhere it is '/'.
            if (pathName.Replace(System.IO.Path.DirectorySeparatorChar, '\\').IndexOfAny(IllegalFileNameCharacters) != -1) return false;

            // Check if string starts with an illegal character
            if (IllegalFileNameStartCharacters.Contains(pathName[0])) return false;

            // Check if string ends with an illegal character
            if (IllegalFileNameEndCharacters.Contains(pathName.Last())) return false;

            return true;
        }
    }
}
