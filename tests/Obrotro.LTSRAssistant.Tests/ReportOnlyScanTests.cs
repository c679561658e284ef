/*
 * Runs the report-only job over the prepared test folder and checks the machine lists, CSV files
 * and CIS package it leaves. A second test checks that a failed rules download makes Initialize
 * throw, and that a later Initialize loads the rules. Both tests use the singleton service, so the
 * second test shuts it down first. It also puts the moved rules file back in a finally block, so
 * the other tests still find it.
 */
using System.IO;
using System.Linq;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.Utilities;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    public class ReportOnlyScanTests
    {
        [Fact]
        public void ReportOnlyScanWritesTheReportsOfTheExample()
        {
            LTSRAssistantService service = TestService.Initialize();
            service.Scan(TestService.ReportOnly("report-only"));

            var report = TestService.Report(service);
            Assert.Contains(report.compliantMachines, m => m.hostName == "ddc01.example.local" && m.componentName == "brokerservice");
            Assert.Contains(report.nonCompliantMachines, m => m.hostName == "vda-w10-02.example.local");
            Assert.DoesNotContain(report.compliantMachines, m => m.hostName == "vda-w10-02.example.local");
            Assert.Contains(report.unvalidatedMachines, m => m.hostName == "sf02.example.local");

            string[] all = File.ReadAllLines(Path.Combine(TestService.Folder, "report-only", "ComplianceReport.csv"));
            // Every CSV line that starts with a quote is counted: one header plus one row per
            // machine in the three lists. A machine left out or written twice changes the count.
            Assert.Equal(1 + report.compliantMachines.Length + report.nonCompliantMachines.Length + report.unvalidatedMachines.Length, all.Count(l => l.StartsWith("\"")));
            string[] linux = File.ReadAllLines(Path.Combine(TestService.Folder, "report-only", "linuxvda.csv"));
            // The Linux VDA file holds a header line and exactly one machine.
            Assert.Equal(2, linux.Length);
            Assert.Contains("vda-lnx01.example.local", linux[1]);
            Assert.True(File.Exists(service.ReportCISPackage));
        }

        [Fact]
        public void InitializeWithAFailedDownloadThrowsAndALaterInitializeRetries()
        {
            LTSRAssistantService service = LTSRAssistantService.Instance;
            // Initialize then runs on a service that has been shut down.
            service.Shutdown();
            string rules = Path.Combine(TestService.Folder, "toolsconfig", "ltsrassistant", "1.8", "Rules", "en-US", "ComplianceRules.xml");
            // With the rules file moved aside, the rules download fails.
            File.Move(rules, rules + ".away");
            try
            {
                var error = Assert.Throws<GenericLTSRAssistantException>(() => TestService.Initialize());
                Assert.StartsWith(Messages.Message.Exception_ComplianceRulesDownloadFailure, error.Message);
            }
            finally
            {
                // The file goes back even if an assertion failed, because other tests load the
                // same rules.
                File.Move(rules + ".away", rules);
            }
            // The factory is cleared here, so the last assertion shows that this second Initialize
            // set it again.
            service.ComplianceRuleXmlReaderFactory = null;
            TestService.Initialize();
            Assert.NotNull(service.ComplianceRuleXmlReaderFactory);
        }
    }
}
