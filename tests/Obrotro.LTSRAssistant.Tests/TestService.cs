using System;
using System.IO;
using Obrotro.LTSRAssistant.BusinessLogic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// Initializes the service singleton as the start does, with the download stand-in serving
    /// the test output's toolsconfig folder.
    /// </summary>
    internal static class TestService
    {
        public static string Folder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static LTSRAssistantService Initialize()
        {
            Directory.SetCurrentDirectory(Folder);
            LTSRAssistantService service = LTSRAssistantService.Instance;
            LoggingConfiguration logging = new LoggingConfiguration { LogToFile = true, LogFile = Path.Combine(Folder, "tests.log") };
            service.Initialize(logging, "LTSRAssistant", "1.8", "1.8.0.0", "LTSR Assistant tests", "LTSR Assistant", DateTime.Now, Folder, Folder);
            return service;
        }

        /// <summary>
        /// Parameters of a report-only scan of the example scan file, with reports in a new
        /// folder below the current one (the paths use '\', as the start's files do).
        /// </summary>
        public static ComplianceScanParameters ReportOnly(string folder)
        {
            Directory.CreateDirectory(Path.Combine(Folder, folder));
            ComplianceScanParameters parameters = LTSRAssistantService.Instance.CreateComplianceScanParameters();
            parameters.ScanSite = false;
            parameters.ReportOnly = true;
            parameters.ScanXmlFile = "example\\scan-result.xml";
            parameters.ReportHtmlFile = folder + "\\ComplianceReport.html";
            parameters.ReportXmlFile = folder + "\\ComplianceReport.xml";
            return parameters;
        }
    }
}
