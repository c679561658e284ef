using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Static helper class for action on any kind of file path.
    /// </summary>
    public static class FileUtilities
    {
        /// <summary>
        /// Create a temporary file in the %TEMP% folder with a custom extension
        /// </summary>
        /// <param name="extension">Extension to assign to the file</param>
        /// <returns>Absolute path of newly created temporary file</returns>
        public static string CreateTemporaryFile(string extension)
        {
            // GetTempFileName creates an empty .tmp file, so the name is reserved before it is
            // renamed.
            string engineReport = Path.GetTempFileName();
            // The extension must include its own dot. For example, "tmpA1B2.tmp" with ".html"
            // gives "tmpA1B2.html"; without the dot the result is "tmpA1B2html".
            string htmlReport = Regex.Replace(engineReport, @"\.tmp$", extension, RegexOptions.IgnoreCase);

            // if there is already a file with the destination name, delete it before the move operation
            if (File.Exists(htmlReport))
            {
                File.Delete(htmlReport);
            }

            File.Move(engineReport, htmlReport);

            return htmlReport;
        }

        /// <summary>
        /// Creates directory if is not already exist.
        /// </summary>
        /// <param name="path">Absolute path of the directory</param>
        /// <returns>True if succeed, false otherwise.</returns>
        /// <exception cref="UnauthorizedAccessException">Thrown when the caller does not have the required permission. </exception>
        public static bool CreateDirectory(string path)
        {
            try 
            {
                // Directory.CreateDirectory also creates missing parent folders and does nothing
                // if the folder exists; the check only skips that call.
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Log it and rethrow.
                Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, "The caller does not have the required permission");
                // A permission failure is passed to the caller. A path that is too long returns
                // false, and every other IO error propagates unchanged.
                throw;
            }
            catch (PathTooLongException)
            {
                // Log this error
                Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, "File path is too long. Path: {0}", path);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the file designated by the given path, catching IOException, NotSupportedException, and UnauthorizedAccessException
        /// </summary>
        /// <param name="path">Path to a file to be deleted</param>
        public static void SafeDelete(string path)
        {
            // File.Delete does not throw when the file is missing. Only the three caught exception
            // types are swallowed; argument errors still propagate.
            try
            {
                File.Delete(path);
            }
            catch (IOException ex)
            {
                Logger.TraceException(MethodInfo.GetCurrentMethod().Name, ex, true);
            }
            catch (NotSupportedException ex)
            {
                Logger.TraceException(MethodInfo.GetCurrentMethod().Name, ex, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.TraceException(MethodInfo.GetCurrentMethod().Name, ex, true);
            }
        }

        /// <summary>
        /// Get absolute filename.
        /// </summary>
        /// <param name="filename">File name with relative path.</param>
        /// <returns>Absolute file name with directory path.</returns>
        public static string GetAbsoluteFilename(string filename)
        {
            // A relative name is resolved against the current working directory of the process,
            // not the executable's folder.
            return new FileInfo(filename).FullName;
        }
    }
}
