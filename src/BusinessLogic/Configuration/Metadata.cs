/*
 * Plain settable classes nest as Metadata, then Creator, then Assembly, holding a version string
 * plus the creating assembly's name and file version.
 */
using System;

namespace Obrotro.LTSRAssistant.BusinessLogic.Configuration
{
    public class Metadata
    {
        public string Version { get; set; }
        public Creator Creator { get; set; }
    }

    public class Creator
    {
        public Assembly Assembly { get; set; }
    }

    public class Assembly
    {
        public string Name { get; set; }
        public string FileVersion { get; set; }
    }
}
