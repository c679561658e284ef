/*
 * Loads a native exception-handler library from a folder registered in the local machine registry
 * and exposes three of its exports as managed calls. The constructor picks the 64-bit or 32-bit
 * library name by operating system, loads it by full path, resolves EnableExceptionHandler,
 * CreateDump and DisableExceptionHandler, and wraps each in a delegate. Any failure throws, so a
 * constructed instance holds all three delegates. The module handle is the shared state that
 * Dispose or the finalizer frees once.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Obrotro.LTSRAssistant.Utilities.CtxEH
{
    internal class CCtxExceptionHandlerLibrary : CCtxExceptionHandlerInterface
    {
        private EnableExceptionHandlerDelegate fnEnableExceptionHandlerDelegate;
        private CreateDumpDelegate fnCreateDumpDelegate;
        private DisableExceptionHandlerDelegate fnDisableExceptionHandlerDelegate;
        /// <summary>
        /// Nonzero from a successful load until Dispose(bool) frees it; resetting it to zero there
        /// keeps FreeLibrary from being called twice.
        /// </summary>
        IntPtr mModuleHandle = IntPtr.Zero;

        public CCtxExceptionHandlerLibrary()
        {
            string dllName;
            // Same bitness choice that GetLibraryDirectory makes when it checks that the library
            // file exists.
            if (CommonUtils.Is64BitOperatingSystem())
            {
                dllName = "CCtxExceptionHandler64.dll";
            }
            else
            {
                dllName = "CCtxExceptionHandler.dll";
            }

            // The module is loaded by full path from the registered folder only, never through
            // the DLL search order; without a registered folder nothing is loaded.
            DirectoryInfo libDir = GetLibraryDirectory();
            mModuleHandle = libDir == null ? IntPtr.Zero : NativeMethods.LoadLibrary(Path.Combine(libDir.FullName, dllName));

            // A missing folder and a failed load both end here, so the constructor never returns
            // without a loaded module.
            if (mModuleHandle == IntPtr.Zero)
            {
                int lastErr = Marshal.GetLastWin32Error();
                throw new DllFailedToLoadException(dllName, lastErr);
            }

            string procName = "EnableExceptionHandler";

            IntPtr procAddrEnableExceptionHandler;

            /*
            * EnableExceptionHandler
            */
            procAddrEnableExceptionHandler = NativeMethods.GetProcAddress(mModuleHandle, procName);

            if (procAddrEnableExceptionHandler == IntPtr.Zero)
            {
                int lastErr = Marshal.GetLastWin32Error();
                throw new FailedToGetProcAddressException(procName, lastErr);
            }

            /*
             * CreateDump
             */
            procName = "CreateDump";
            IntPtr procAddrCreateDump;
            procAddrCreateDump = NativeMethods.GetProcAddress(mModuleHandle, procName);

            if (procAddrCreateDump == IntPtr.Zero)
            {
                int lastErr = Marshal.GetLastWin32Error();
                throw new FailedToGetProcAddressException(procName, lastErr);
            }

            /*
            * DisableExceptionHandler
            */
            procName = "DisableExceptionHandler";
            IntPtr procAddrDisableExceptionHandler;
            procAddrDisableExceptionHandler = NativeMethods.GetProcAddress(mModuleHandle, procName);

            if (procAddrDisableExceptionHandler == IntPtr.Zero)
            {
                int lastErr = Marshal.GetLastWin32Error();
                throw new FailedToGetProcAddressException(procName, lastErr);
            }

            /*
             * Populate the member delegates
             */
            fnEnableExceptionHandlerDelegate =
                (EnableExceptionHandlerDelegate)
                Marshal.GetDelegateForFunctionPointer(procAddrEnableExceptionHandler, typeof(EnableExceptionHandlerDelegate));

            fnCreateDumpDelegate =
                (CreateDumpDelegate)
                Marshal.GetDelegateForFunctionPointer(procAddrCreateDump, typeof(CreateDumpDelegate));

            fnDisableExceptionHandlerDelegate =
                (DisableExceptionHandlerDelegate)
                Marshal.GetDelegateForFunctionPointer(procAddrDisableExceptionHandler, typeof(DisableExceptionHandlerDelegate));

        }

        ~CCtxExceptionHandlerLibrary()
        {
            Dispose(false);
        }

        public bool EnableExceptionHandler(bool enableFirstChanceException)
        {
            // The flag goes to the native function unchanged, and its effect is decided there.
            return fnEnableExceptionHandlerDelegate(enableFirstChanceException);
        }

        public bool CreateDump(bool createInProcess)
        {
            return fnCreateDumpDelegate(createInProcess);
        }

        public void DisableExceptionHandler()
        {
            fnDisableExceptionHandlerDelegate();
        }

        public static DirectoryInfo GetLibraryDirectory()
        {
            // Registry.GetValue returns null when the key or value is missing; only a string value
            // is used further.
            var filePath = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\CtxExceptionHandler", "FilePath", null);

            if (filePath != null)
            {
                string filePathStr = filePath as string;
                if (filePathStr != null)
                {
                    // Errors from an invalid path or file access are swallowed, and the method
                    // then returns null as if nothing were registered.
                    try
                    {
                        FileInfo fileInfo = new FileInfo(filePathStr);

                        if (fileInfo.Exists)
                        {
                            // The registered value names a file; only its folder is used, and only
                            // if that folder also holds the library name for this OS bitness.
                            fileInfo = new FileInfo(Path.Combine(fileInfo.Directory.FullName,
                                (CommonUtils.Is64BitOperatingSystem()) ? "CCtxExceptionHandler64.dll" : "CCtxExceptionHandler.dll"));

                            if (fileInfo.Exists)
                            {
                                return fileInfo.Directory;
                            }

                        }
                    }
                    catch
                    { 
                        
                    }
                }
            }

            // Null makes the constructor skip LoadLibrary and throw DllFailedToLoadException.
            return null;
        }

        #region Dispose

        public void Dispose()
        {
            Dispose(true);

            /* We have manually cleaned the resources
             * Tell GC not to call the finalizer
             */
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs from both Dispose and the finalizer; the disposing flag is not needed because
            // the only resource is the native handle.
            if (mModuleHandle != IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(mModuleHandle);
                mModuleHandle = IntPtr.Zero;
            }
        }
        #endregion Dispose
    }
}
