using System;
using System.Text.RegularExpressions;
using Obrotro.LTSRAssistant.Messages;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Parses the version strings found in scan results, rule files and the update matrix.
    /// </summary>
    public static class CtxVersion
    {
        /// <summary>
        /// One to four dot-separated numbers, with optional surrounding white space.
        /// </summary>
        private static readonly Regex mVersionPattern = new Regex(@"^\s*(\d+(\.\d+){0,3})\s*$");

        /// <summary>
        /// Normalises a version string so that <see cref="Version(string)"/> accepts it. A single
        /// number gets a minor part of 0 ("1912" gives "1912.0"); an empty string stays empty.
        /// </summary>
        /// <exception cref="FormatException">The string is not a version.</exception>
        public static string ParseVersionString(string versionString)
        {
            if (string.IsNullOrWhiteSpace(versionString))
            {
                return string.Empty;
            }
            Match match = mVersionPattern.Match(versionString);
            if (!match.Success)
            {
                throw new FormatException(string.Format(Message.Exception_InvalidVersionString, versionString));
            }
            string result = match.Groups[1].Value;
            return result.Contains(".") ? result : result + ".0";
        }

        /// <summary>
        /// Parses a version string. On failure the result is null and false is returned.
        /// </summary>
        public static bool TryParse(string versionString, out Version version)
        {
            version = null;
            try
            {
                string parsed = ParseVersionString(versionString);
                if (parsed.Length > 0)
                {
                    version = new Version(parsed);
                }
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
            return version != null;
        }

        /// <summary>
        /// Converts an operating system version such as "10.0.17763" into a version, or null when
        /// the string is not one.
        /// </summary>
        public static Version ConvertOSVersionString(string osVersionString)
        {
            Version version;
            return TryParse(osVersionString, out version) ? version : null;
        }

        /// <summary>
        /// Gives a version whose undefined build and revision parts are 0, so that "7.15" and
        /// "7.15.0.0" compare as equal.
        /// </summary>
        internal static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }
    }
}
