#region Imports
using System;
using System.IO;
#endregion 

namespace Obrotro.LTSRAssistant.Utilities.CtxEH
{
    public class DllFailedToLoadException : Exception
    {
        public string FileName { get; private set; }
        public int Error { get; private set; }

        public DllFailedToLoadException(string filename, int errcode)
            : base(string.Format(Messages.Message.Exception_LoadLibraryFailed, filename, errcode))
        {
            FileName = filename;
            Error = errcode;
        }
    }

    public class FailedToGetProcAddressException : Exception
    {
        public string ProcName { get; private set; }
        public int Error { get; private set; }

        public FailedToGetProcAddressException(string procname, int errcode)
            : base(string.Format(Messages.Message.Exception_GetProcAddressFailed, procname, errcode))
        {
            ProcName = procname;
            Error = errcode;
        }
    }

    public static class CtxEH
    {
        private static CCtxExceptionHandlerLibrary ctxEHLib = null;

        // Sets the Dll Directory for the process to look at when finding C libraries
        private static bool SetCtxEHDllDirectory()
        {
            DirectoryInfo libDir = CCtxExceptionHandlerLibrary.GetLibraryDirectory();
            if (libDir == null)
            {
                return false;
            }
            return NativeMethods.SetDllDirectory(libDir.FullName);         
        }

        /// <summary>
        /// Initializes the Dll for exception handling, and then enables the exception handler for unhandled exceptions
        /// </summary>
        /// <param name="enableFirstChanceException">Boolean flag to set whether or not to capture and handle First Chance Exceptions. 
        /// Set to false for LTSRAssistant </param>
        public static void InitializeAndEnableExceptionHandler(bool enableFirstChanceException)
        {
            // The search path must be set before the library object is created so its native DLL
            // can be found.
            SetCtxEHDllDirectory();
            try
            {
                ctxEHLib = new CCtxExceptionHandlerLibrary();
                ctxEHLib.EnableExceptionHandler(enableFirstChanceException);
            }
            catch
            {
                ctxEHLib = null;
            }
        }

        public static void DisableExceptionHandler()
        {
            if (ctxEHLib != null)
            {
                // Set again in case the search path changed since initialization.
                SetCtxEHDllDirectory();
                // Disable the exception handler
                ctxEHLib.DisableExceptionHandler();
                // Free up the library
                ctxEHLib.Dispose();
                ctxEHLib = null;
            }
        }
    }
}
