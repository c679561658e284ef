using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.LTSRAssistant.BusinessLogic;
using Xunit;
using SerializedObjects = Obrotro.LTSRAssistant.Reporting.SerializedObjects;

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
        /// folder of the test output.
        /// </summary>
        public static ComplianceScanParameters ReportOnly(string folder, string scanXmlFile = null)
        {
            ComplianceScanParameters parameters = Reports(folder);
            parameters.ScanSite = false;
            parameters.ReportOnly = true;
            parameters.ScanXmlFile = scanXmlFile ?? Path.Combine(Folder, "example", "scan-result.xml");
            return parameters;
        }

        /// <summary>
        /// Parameters of a scan of the stand-in site through its controller ddc02, as
        /// example/scan-site.xml has them: other machines of several kinds, a SCOM management-pack
        /// server and a host the site lacks.
        /// </summary>
        public static ComplianceScanParameters SiteScan(string folder)
        {
            ComplianceScanParameters parameters = Reports(folder);
            parameters.DeliveryController = "ddc02.obrotro.test";
            parameters.AddMachines(MachineType.Storefront, new List<string> { "sf01.obrotro.test" });
            parameters.AddMachines(MachineType.LicenseServer, new List<string> { "lic01.obrotro.test", "gone01.obrotro.test" });
            parameters.AddMachines(MachineType.PVS, new List<string> { "pvs01.obrotro.test" });
            parameters.AddMachines(MachineType.SCOMMPServer, new List<string> { "scom01.obrotro.test" });
            return parameters;
        }

        /// <summary>
        /// New parameters whose reports go to a new folder of the test output.
        /// </summary>
        public static ComplianceScanParameters Reports(string folder)
        {
            string path = Path.Combine(Folder, folder);
            Directory.CreateDirectory(path);
            ComplianceScanParameters parameters = LTSRAssistantService.Instance.CreateComplianceScanParameters();
            parameters.ReportHtmlFile = Path.Combine(path, "ComplianceReport.html");
            parameters.ReportXmlFile = Path.Combine(path, "ComplianceReport.xml");
            return parameters;
        }

        public static SerializedObjects.ComplianceReport Report(LTSRAssistantService service)
        {
            return (SerializedObjects.ComplianceReport)service.DeserializeComplianceReportXmlFile(service.ReportXmlFile);
        }

        /// <summary>
        /// Replaces the stand-in site file until the result is disposed.
        /// </summary>
        public static IDisposable ReplaceSite(Func<string, string> change)
        {
            string site = Path.Combine(Folder, "site.xml");
            string original = File.ReadAllText(site);
            File.WriteAllText(site, change(original));
            return new Restore(() => File.WriteAllText(site, original));
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action mRestore;

            public Restore(Action restore)
            {
                mRestore = restore;
            }

            public void Dispose()
            {
                mRestore();
            }
        }
    }
}
