using System;

namespace Obrotro.LTSRAssistant.Reporting
{
    /// <summary>
    /// One package from the packages element of the update matrix XML; PackageID is the key that
    /// update matrices refer to.
    /// </summary>
    public class PackageInfo
    {
        /// <summary>
        /// Package ID
        /// </summary>
        public string PackageID { get; set; }

        /// <summary>
        /// Package name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Package version
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Package download URL
        /// </summary>
        public string DownloadUrl { get; set; }

        /// <summary>
        /// Package Article ID
        /// </summary>
        public string ArticleID { get; set; }

        /// <summary>
        /// Package Article URL
        /// </summary>
        public string ArticleUrl { get; set; }

        /// <summary>
        /// Package description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Package type
        /// </summary>
        public string PackageType { get; set; }
    }
}
