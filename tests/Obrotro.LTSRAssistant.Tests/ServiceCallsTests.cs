/*
 * Exercises the service's asynchronous scans, its file cleanup, the self-update check and the
 * exception handler over the prepared test folder. A scan starts with UIBeginScan or BeginScan.
 * The test then waits through WaitUntilCompleted or JoinWorkerThread before UIEndScan or EndScan
 * collects the result. The service is a shared singleton, so a scan or state left behind would
 * affect the next test; ClearState in a finally block guards against that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.Common;
using Obrotro.LTSRAssistant.Utilities;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// The service's remaining public calls, the update check and the exception handler.
    /// </summary>
    public class ServiceCallsTests
    {
        /// <summary>
        /// Polls IsCompleted every 100 ms for at most 600 rounds, about a minute, then fails if the
        /// scan still isn't done.
        /// </summary>
        private static void WaitUntilCompleted(LTSRAssistantService service)
        {
            for (int i = 0; i < 600 && !service.IsCompleted; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(service.IsCompleted);
        }

        [Fact]
        public void UIScanReportsProgressAndRefusesASecondScan()
        {
            LTSRAssistantService service = TestService.Initialize();
            var machines = new Dictionary<MachineType, List<string>> { { MachineType.Storefront, new List<string> { "sf01.obrotro.test" } } };
            // The scan covers one StoreFront machine and passes no credentials.
            service.UIBeginScan("ddc02.obrotro.test", machines, new List<KeyValuePair<string, PSCredential>>());
            try
            {
                Assert.Equal(0, service.ProgressMinimum);
                Assert.True(service.ProgressMaximum > 0);
                Assert.InRange(service.ProgressValue, 0, service.ProgressMaximum);
                // A second UIBeginScan while the first scan runs is refused with the
                // too-many-operations message.
                var refused = Assert.Throws<InvalidOperationException>(() => service.UIBeginScan("ddc02.obrotro.test", machines, new List<KeyValuePair<string, PSCredential>>()));
                Assert.Equal(Messages.Message.Exception_TooManyComplianceScanOperations, refused.Message);
                WaitUntilCompleted(service);
                service.UIEndScan();

                Assert.True(service.IsCompleted);
                // Once the scan is complete, progress stands at its maximum.
                Assert.Equal(service.ProgressMaximum, service.ProgressValue);
                Assert.True(File.Exists(service.ReportHtmlFile));
                Assert.Contains(TestService.Report(service).compliantMachines, m => m.hostName == "sf01.obrotro.test");
                Assert.True(File.Exists(service.ReportCISPackage));
            }
            finally
            {
                // ClearState runs even when an assertion fails, so later tests can start a scan.
                service.ClearState();
            }
        }

        [Fact]
        public void CancelledSiteScanEndsWithoutReports()
        {
            LTSRAssistantService service = TestService.Initialize();
            ComplianceScanParameters parameters = TestService.SiteScan("cancelled");
            // The report is deleted first, so its absence at the end shows the cancelled scan
            // wrote none.
            File.Delete(parameters.ReportXmlFile);
            IAsyncResult scan = service.BeginScan(parameters, null, null);
            // The cancel comes right after BeginScan returns.
            service.CancelScan();
            WaitUntilCompleted(service);
            Assert.Equal(Messages.Message.ComplianceScanCancelledByUser, service.ProgressMessage);
            service.EndScan(scan);
            // A cancelled scan ends normally, not as an abnormal termination.
            Assert.False(((AsyncComplianceScanResult)scan).AbnormalTermination);
            Assert.False(File.Exists(parameters.ReportXmlFile));
        }

        [Fact]
        public void JoiningTheWorkerWhileItScansEnds()
        {
            LTSRAssistantService service = TestService.Initialize();
            var scan = (AsyncComplianceScanResult)service.BeginScan(TestService.SiteScan("joined"), null, null);
            // Here the test joins the worker with a timeout instead of polling, and the join must
            // succeed.
            Assert.True(scan.JoinWorkerThread(60000));
            service.EndScan(scan);
            Assert.False(scan.AbnormalTermination);
        }

        [Fact]
        public void ClearStateAndShutdownRemoveTheScansFiles()
        {
            LTSRAssistantService service = TestService.Initialize();
            ComplianceScanParameters parameters = TestService.ReportOnly("clear-state");
            service.Scan(parameters);
            string csv = Path.Combine(Path.GetDirectoryName(parameters.ReportHtmlFile), "ComplianceReport.csv");
            // The package path is saved before ClearState, so the same path can be checked
            // afterwards.
            string package = service.ReportCISPackage;
            Assert.True(File.Exists(csv));

            // Deleting the CSV reports leaves the XML report readable.
            service.DeleteCsvReports();
            Assert.False(File.Exists(csv));
            Assert.NotNull(service.DeserializeComplianceReportXmlFile(parameters.ReportXmlFile));
            // Renaming the summary element breaks the report's schema. Deserializing then throws
            // InvalidOperationException with the schema error as its inner exception.
            File.WriteAllText(parameters.ReportXmlFile, File.ReadAllText(parameters.ReportXmlFile).Replace("<summary ", "<summery "));
            var broken = Assert.Throws<InvalidOperationException>(() => service.DeserializeComplianceReportXmlFile(parameters.ReportXmlFile));
            Assert.IsType<System.Xml.Schema.XmlSchemaValidationException>(broken.InnerException);

            service.ClearState();
            Assert.False(File.Exists(package));
            service.Shutdown();
            // After ClearState and Shutdown the upload has no package file and throws
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => service.UploadCISPackage(null, null));
        }

        [Fact]
        public void UpdateCheckOffersOnlyANewerVersion()
        {
            TestService.Initialize();
            // A start named Registrar.exe is found although the code looks for Registrar.EXE.
            Assert.Equal("1.8.0.0", StaticMethods.GetAssemblyFileVersion(System.Reflection.Assembly.LoadFrom(Path.Combine(TestService.Folder, "Registrar.exe"))));
            Version running = new Version(StaticMethods.AssemblyFileVersion);
            string served = Path.Combine(TestService.Folder, "toolsconfig", "ltsrassistant", "LTSRAssistantVersionV2.xml");
            string original = File.ReadAllText(served);
            try
            {
                // When the served version equals the running one, no update is offered. The
                // Replace relies on the served file holding version 1.8.0.0.
                File.WriteAllText(served, original.Replace("<version>1.8.0.0</version>", "<version>" + running + "</version>"));
                Assert.False(new SelfUpdateChecker().CheckForUpdate());

                // Raising the minor part by one makes the served version newer, for example 1.9
                // against 1.8.0.0. System.Version compares major before minor, so the shorter form
                // still ranks higher.
                File.WriteAllText(served, original.Replace("<version>1.8.0.0</version>", "<version>" + new Version(running.Major, running.Minor + 1) + "</version>"));
                SelfUpdateChecker checker = new SelfUpdateChecker();
                Assert.True(checker.CheckForUpdate());
                Assert.Equal("http://localhost/ltsrassistant/", checker.UpdateUrl);
                Assert.Equal("LTSR Assistant update", checker.DialogTitle);
                Assert.StartsWith("A newer version", checker.DialogMessage);
            }
            finally
            {
                // The served file is restored, so other tests read the original version.
                File.WriteAllText(served, original);
            }
        }

        [Fact]
        public void ExceptionHandlerWithoutItsNativeLibraryDoesNothing()
        {
            // The test passes as long as enabling and then disabling the handler don't throw.
            Utilities.CtxEH.CtxEH.InitializeAndEnableExceptionHandler(false);
            Utilities.CtxEH.CtxEH.DisableExceptionHandler();
        }
    }
}
