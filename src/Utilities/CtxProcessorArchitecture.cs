using System.Linq;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Represents module level processor architecture which may differ from the
    /// overall system processor architecture.
    /// </summary>
    public enum CtxProcessorArchitecture
    {
        /// <summary>
        /// 32 bit module.
        /// </summary>
        X86,

        /// <summary>
        /// 64 bit module.
        /// </summary>
        AMD64,

        /// <summary>
        /// Itanium 64 bit module.
        /// </summary>
        IA64,
    }
}
