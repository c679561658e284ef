/*
 * Reports whether the Visual C++ 2013 runtime is registered for a given bitness by reading the
 * Installed value under the VC Runtimes registry key. On X86 machines it uses the managed Registry
 * API, and on AMD64 it uses native registry calls on the Wow6432Node path. Any unsupported
 * argument or registry access failure results in false rather than an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace Obrotro.LTSRAssistant.Utilities
{
    public static class DependencyUtilities
    {
        /// <summary>
        /// Full path including the root hive, as Registry.GetValue requires; the bitness subkey
        /// "x86\\" or "x64\\" is appended.
        /// </summary>
        private const string REGISTRY_KEY_FOR_VC_REDIST = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\VisualStudio\\12.0\\VC\\Runtimes\\";
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE, because RegOpenKeyEx receives the hive handle
        /// separately.
        /// </summary>
        private const string REGISTRY_KEY_FOR_VC_REDIST_X64 = "SOFTWARE\\Wow6432Node\\Microsoft\\VisualStudio\\12.0\\VC\\Runtimes\\";
        /// <summary>
        /// Win32 KEY_READ access mask; REG_DWORD below is the registry type code for a 32-bit
        /// value.
        /// </summary>
        private const uint KEY_READ = 0x20019;
        private const int REG_DWORD = 4;

        /// <summary>
        /// Checks if VS2013 redist is installed based on the machine architecture.
        /// </summary>
        /// <param name="bitness">
        /// Enter the bitness of vc_red dist tool{32,64}.
        /// </param>
        /// <param name="processorArchitecture">The current processor architecture</param>
        /// <returns>
        /// False if vs2013 redist is not installed.
        /// </returns>
        public static bool IsVS2013RedistInstalled(int bitness, CtxProcessorArchitecture processorArchitecture)
        {
            // Stays null unless a value is actually read; only the value 1 counts as installed.
            int? installed = null;

            try
            {
                switch (bitness)
                {
                    case 32:
                    case 64:
                    {
                        var architecture = bitness == 32 ? "x86\\" : "x64\\";
                        switch (processorArchitecture)
                        {
                            case CtxProcessorArchitecture.X86:
                                // Registry.GetValue returns null when the key is missing and the
                                // default 0 when only the value is missing; "as int?" also yields
                                // null for a value of another type, so each case ends as false.
                                installed = Registry.GetValue(REGISTRY_KEY_FOR_VC_REDIST + architecture, "Installed", 0) as int?;
                                break;

                            case CtxProcessorArchitecture.AMD64:
                            {

                                // The predefined HKEY_LOCAL_MACHINE handle is the root. On AMD64
                                // the 32-bit registry view under Wow6432Node is opened through the
                                // native API.
                                var hiveMachine = new IntPtr((long)ReservedRegistryHandles.HKEY_LOCAL_MACHINE);

                                IntPtr key;
                                if (NativeMethods.RegOpenKeyEx(hiveMachine, REGISTRY_KEY_FOR_VC_REDIST_X64 + architecture, 0, KEY_READ, out key) == 0)
                                {
                                    try
                                    {
                                        // Four bytes, the size of a DWORD; if the stored value is
                                        // larger, RegQueryValueEx fails and installed stays null.
                                        var bufferSize = Marshal.SizeOf(typeof(int));

                                        int registryValueType = REG_DWORD;

                                        var registryValue = Marshal.AllocCoTaskMem(bufferSize);
                                        if (registryValue != IntPtr.Zero)
                                        {
                                            try
                                            {
                                                // Both a success code of 0 and a DWORD type are
                                                // required before the buffer is read.
                                                if (NativeMethods.RegQueryValueEx(key, "Installed", IntPtr.Zero, out registryValueType, registryValue, ref bufferSize) == 0 && registryValueType == REG_DWORD)
                                                {
                                                    installed = Marshal.ReadInt32(registryValue);
                                                }
                                            }
                                            finally
                                            {
                                                // The buffer and the key are released in finally
                                                // blocks so a failed query does not leak them.
                                                Marshal.FreeCoTaskMem(registryValue);
                                            }
                                        }

                                    }
                                    finally
                                    {
                                        NativeMethods.RegCloseKey(key);
                                    }
                                }

                                break;
                            }

                            default:
                                // This ArgumentException, like the one for bitness, is caught
                                // below, so bad arguments make the method return false instead of
                                // throwing.
                                throw new ArgumentException(
                                    String.Format(Messages.Message.Exception_BadArgument,
                                                  "CtxProcessorArchitecture", processorArchitecture),
                                    "processorArchitecture");
                        }

                        break;
                    }

                    default:
                        throw new ArgumentException(
                            String.Format(Messages.Message.Exception_BadArgument,
                                          "int", bitness),
                            "bitness");
                }
            }
            catch (SecurityException)
            {
                // Take no action
                installed = null;
            }
            catch (IOException)
            {
                // Take no action
                installed = null;
            }
            catch (ArgumentException)
            {
                // Take no action
                installed = null;
            }

            // E.g. installed = 1 gives true; null, 0 or any other number gives false.
            return (installed.HasValue) && (installed == 1);
        }
    }
}
