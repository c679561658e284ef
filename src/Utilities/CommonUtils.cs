using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Small helpers about the current user, the operating system, streams and strings.
    /// </summary>
    public static class CommonUtils
    {
        /// <summary>
        /// True when the current user is in the administrators role.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException("IsAdministrator", ex, true, false);
                return false;
            }
        }

        /// <summary>
        /// The current user as DOMAIN\user.
        /// </summary>
        public static string GetCurrentUser()
        {
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }

        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// The operating system's version, e.g. "10.0.17763.0".
        /// </summary>
        public static string GetOSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Copies the rest of the input to the output through a buffer of the given size.
        /// </summary>
        public static void CopyStream(Stream input, Stream output, long bufferSize)
        {
            byte[] buffer = new byte[bufferSize];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Gives the absolute http or https URL the string holds, or null when it holds none.
        /// </summary>
        public static string ParseUrlString(string url)
        {
            Uri uri;
            if (url != null && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return uri.AbsoluteUri;
            }
            return null;
        }

        /// <summary>
        /// Gives the GUID the string holds in upper case, or an empty string when it holds none.
        /// </summary>
        public static string ParseGuidString(string guidString)
        {
            Guid guid;
            return Guid.TryParse(guidString, out guid) ? guid.ToString().ToUpper() : string.Empty;
        }

        /// <summary>
        /// Writes the bytes as lower-case hexadecimal, two digits a byte.
        /// </summary>
        public static string ConvertBytesToHex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// Adds every item of the sequence to the set.
        /// </summary>
        public static void AddRangeToHashSet<T>(this HashSet<T> set, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                set.Add(item);
            }
        }
    }
}
