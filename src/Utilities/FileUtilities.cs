using System;
using System.IO;
using System.Reflection;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Static helper class for action on any kind of file path.
    /// </summary>
    public static partial class FileUtilities
    {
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
