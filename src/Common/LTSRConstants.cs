using System;
using System.Collections.Generic;

namespace Obrotro.LTSRAssistant.Common
{
    /// <summary>
    /// Shared constants for paths, service files, URLs and OS name keywords used in matching.
    /// </summary>
    public static class LTSRConstants
    {
        // Miscellaneous
        public const long MaxLogFileSize = 5 * 1024 * 1024; // 5 MB.
        /// <summary>
        /// Both relative paths name the same folder; one is combined with the temp path and the
        /// other with the user profile folder.
        /// </summary>
        public const string AppTempDataDirectoryRelativePath = "Obrotro\\LTSRAssistant";
        public const string AppDataDirectoryRelativePath = @"Obrotro\LTSRAssistant";

        // Supported locale
        public static readonly List<string> SupportedLocaleList = new List<string> { "en-US"};

        // LTSR KB article ID on Obrotro support site
        public const string LTSRAssistantGalretiaKBArticleID = "GALRETIA209577";

        // Tools configuration service.
        public const string ToolsConfigService_ToolName = "ltsrassistant";
        /// <summary>
        /// The rule and matrix paths embed the rule set version, so they must change together with
        /// RuleSetVersion.
        /// </summary>
        public const string ToolsConfigService_VersionFilePath = @"LTSRAssistantVersionV2.xml";
        public const string ToolsConfigService_ComplianceRulesFilePath = @"1.8/Rules/en-US/ComplianceRules.xml";
        public const string ToolsConfigService_CumulativeUpdateMatrixFilePath = @"1.8/UpdateMatrix/en-US/CumulativeUpdateMatrix.xml";
        public const string RuleSetVersion = @"1.8";

        // Help URLs.
        public const string ObrotroLTSR1912Url = "https://docs.vendor.example/en-us/virtual-apps-desktops/1912-ltsr.html";
        public const string ObrotroCVADUrl = "https://docs.vendor.example/en-us/virtual-apps-desktops";
        public const string LTSRAssistantGalretiaKBArticleUrl = "https://support.vendor.example/article/GALRETIA209577";
        public const string ObrotroCopyrightUrl = "https://www.vendor.example/buy/licensing/open-source.html";
        public const string LTSRAssistantBaselineComponentsHelpUrl = "https://docs.vendor.example/en-us/apps-and-desktops/7-6/whats-new/long-term-service-release.html";
        public const string LTSRAssistantCompatibleComponentsHelpUrl = "https://docs.vendor.example/en-us/apps-and-desktops/7-6/whats-new/long-term-service-release.html";

        // Service address for uploading data to CIS
        public const string UploadServiceAddress = "https://cis.vendor.example/";
        public static Uri UploadServiceBTSUrl = new Uri("https://cis.vendor.example");
        public static Uri UploadServiceRttfUrl = new Uri("https://rttf.vendor.example");

        // Filename of the Certificate Pin set
        public const string CertificatePinSetXmlFilename = @"LTSRAssistantCertificatePinSet.xml";

        // File names of the Compliance report
        public const string ComplianceReportXmlFileName = @"ComplianceReport.xml";
        public const string ComplianceReportHtmlFileName = @"ComplianceReport.html";

        // Name of the XML File to be zipped for CIS upload.
        public const string ManifestXmlFile = @"Manifest.xml";

        // WIN10 OS Name
        public const string Win10OSName = "Windows 10";

        // Linux OS Name
        public const string LinuxOSNameKeyword = "Linux";

        // Windows Server 2016 OS Name
        public const string Win2016OSName = "Windows Server 2016";

        // Ubuntu OS Name
        public const string UbuntuOSNameKeywordDebian = "Debian";
        public const string UbuntuOSNameKeywordUbuntu = "Ubuntu";

    }
}
