namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// These are the predefined Win32 root keys, passed as the hKey argument to RegOpenKeyEx after
    /// conversion to IntPtr.
    /// </summary>
    public enum ReservedRegistryHandles : uint
    {
        /// <summary>
        /// Classes root handle.
        /// </summary>
        HKEY_CLASSES_ROOT = 0x80000000,

        /// <summary>
        /// Current user handle.
        /// </summary>
        HKEY_CURRENT_USER = 0x80000001,

        /// <summary>
        /// HKEY_LOCAL_MACHINE handle.
        /// </summary>
        HKEY_LOCAL_MACHINE = 0x80000002,

        /// <summary>
        /// HKEY_USERS handle.
        /// </summary>
        HKEY_USERS = 0x80000003
    }
}
