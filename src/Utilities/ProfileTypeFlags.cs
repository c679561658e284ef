/*
 * Bit flags for the value GetProfileType reports; several may be set together.
 */
using System;

namespace Obrotro.LTSRAssistant.Utilities
{
    [Flags]
    public enum ProfileTypeFlags : uint
    {
        PT_TEMPORARY = 0x00000001,
        PT_ROAMING   = 0x00000002,
        PT_MANDATORY = 0x00000004
    }
}
