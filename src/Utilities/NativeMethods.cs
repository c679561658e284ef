/*
 * Declares Win32 entry points in kernel32, userenv and advapi32 for setting the DLL search
 * directory, reading the user's profile type, reading raw registry values and loading native
 * libraries by hand. Only the kernel32 and userenv imports set SetLastError, so
 * Marshal.GetLastWin32Error is meaningful only after those calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.LTSRAssistant.Utilities
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetDllDirectory(string lpPathName);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool GetProfileType(out uint flags);

        /// <summary>
        /// Returns a Win32 error code directly, zero meaning success; the handle in hkResult must
        /// later be released with RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll")]
        internal static extern int RegOpenKeyEx(IntPtr hKey, string subKey, uint options, uint samDesired, out IntPtr hkResult);

        [DllImport("advapi32.dll")]
        internal static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Passing IntPtr.Zero as lpData makes the call report the needed byte count in cbData, so
        /// a second call can fill an allocated buffer.
        /// </summary>
        [DllImport("advapi32.dll")]
        internal static extern int RegQueryValueEx(
           IntPtr hKey,
           string valueName,
           IntPtr reserved,
           out int type,
           IntPtr lpData,
           ref int cbData);

        // LoadLibrary and GetProcAddress are used as workaround for the lack of DLL support. Prefer not to use
        // these methods unless absolutely required or when there are dependency issues.
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GetProcAddress(
            IntPtr hModule,
            string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LoadLibraryEx(
            string fileName,
            IntPtr reserved,
            uint flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr hModule);
    }
}
