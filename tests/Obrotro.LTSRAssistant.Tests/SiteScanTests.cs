/*
 * Drives the one shared service instance through site, scan-only, report-only, local-machine and
 * XenServer scans, and checks the reports by reading the report XML back through
 * TestService.Report. Each test calls TestService.Initialize first, which resets the current
 * directory and logging on that single instance, so the tests depend on running one after another.
 * Scans read site.xml in the test output folder. ReplaceSite edits that file and restores the old
 * text on dispose, which is why the tests that change it wrap the scan in a using block. Other
 * tests round-trip scan results through the XML writer and reader, start the Registrar process to
 * test the controller connection, and check duplicate removal on an in-memory site environment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// Site, scan-only, local-machine and XenServer scans through the stand-in site, the controller
    /// connection test and ping, and the paths the scans rest on.
    /// </summary>
    public class SiteScanTests
    {
        /// <summary>
        /// Host name of the controller's own row: the machine name plus the test domain suffix.
        /// Assertions compare it ignoring case because the casing of Environment.MachineName need
        /// not match the listed name.
        /// </summary>
        private static readonly string ThisMachine = Environment.MachineName + ".obrotro.test";

        /// <summary>
        /// Runs a site scan with ScanOnly set and reads the written scan file back into its
        /// instance list, so tests can inspect raw instances rather than report rows.
        /// </summary>
        private static List<Instance> ScanOnly(string folder)
        {
            LTSRAssistantService service = TestService.Initialize();
            ComplianceScanParameters parameters = TestService.SiteScan(folder);
            // The report paths are blanked because only the scan file is read back below.
            parameters.ReportHtmlFile = string.Empty;
            parameters.ReportXmlFile = string.Empty;
            parameters.ScanOnly = true;
            // The scan file goes into the caller's own folder, so two scans never share one
            // scan.xml.
            parameters.ScanXmlFile = Path.Combine(TestService.Folder, folder, "scan.xml");
            service.Scan(parameters);
            // The reader is disposed by the using block, so the scan file is closed before a later
            // report-only scan opens it.
            using (XmlReader reader = XmlReader.Create(parameters.ScanXmlFile))
            {
                return new CtxEnvironmentScanResultReader(reader).Read().InstanceList;
            }
        }

        [Fact]
        public void SiteScanReportsControllersVdasOtherMachinesAndTheMissingHost()
        {
            LTSRAssistantService service = TestService.Initialize();
            service.Scan(TestService.SiteScan("site-scan"));
            var report = TestService.Report(service);
            // Both report lists are flattened to host/component keys such as
            // ddc02.obrotro.test/brokerservice, so one Contains checks presence whether or not the
            // machine is compliant.
            var machines = report.compliantMachines.Select(m => m.hostName + "/" + m.componentName)
                .Concat(report.nonCompliantMachines.Select(m => m.hostName + "/" + m.componentName)).ToList();

            Assert.Equal("Obrotro LTSR Lab", report.summary.siteName);
            Assert.Contains("ddc02.obrotro.test/brokerservice", machines);
            Assert.Contains(ThisMachine + "/brokerservice", machines, StringComparer.OrdinalIgnoreCase);
            Assert.Contains("vda-srv01.obrotro.test/brokeragentts", machines);
            Assert.Contains("vda-w10-01.obrotro.test/brokeragentws", machines);
            Assert.Contains("vda-lnx01.obrotro.test/linuxvda", machines);
            Assert.Contains("sf01.obrotro.test/storefront", machines);
            Assert.Contains("pvs01.obrotro.test/pvs_server", machines);
            Assert.Contains("scom01.obrotro.test/scommpxaxd", machines);
            // Beyond presence, one VDA must be compliant and the second controller non-compliant.
            Assert.Contains(report.compliantMachines, m => m.hostName == "vda-srv01.obrotro.test");
            Assert.Contains(report.nonCompliantMachines, m => m.hostName == "ddc02.obrotro.test");
            // gone01 is passed as a license server in SiteScan but cannot be reached, so it must
            // appear exactly once among the unvalidated machines with the connection failure text.
            var missing = Assert.Single(report.unvalidatedMachines, m => m.hostName == "gone01.obrotro.test");
            Assert.Contains("Connecting to remote server gone01.obrotro.test failed", missing.error);
        }

        [Fact]
        public void ScanOnlyWritesAScanFileThatAReportOnlyScanReadsBack()
        {
            List<Instance> instances = ScanOnly("scan-only");
            // Single fails when a host has no row or several rows, so each type check also proves
            // the host appears exactly once.
            Func<string, ComponentType> typeOf = host => instances.Single(i => i.HostMachine.HostName == host).HostComponent.ComponentID;
            Assert.Equal(ComponentType.BrokerAgentTS, typeOf("vda-srv01.obrotro.test"));
            Assert.Equal(ComponentType.BrokerAgentWS10, typeOf("vda-w10-01.obrotro.test"));
            Assert.Equal(ComponentType.BrokerAgentWS, typeOf("vda-w7-01.obrotro.test"));
            Assert.Equal(ComponentType.LinuxVDA, typeOf("vda-lnx01.obrotro.test"));
            // The controller's own scan is merged into the row the broker listed.
            Instance controller = Assert.Single(instances, i => i.HostComponent.ComponentID == ComponentType.BrokerService
                && string.Equals(i.HostMachine.HostName, ThisMachine, StringComparison.OrdinalIgnoreCase));
            // The merged controller row must carry the loopback address.
            Assert.Equal("127.0.0.1", controller.HostMachine.Ipv4Address);

            // Instance was already initialized by ScanOnly, so the report-only scan reuses it with
            // the scan file just written.
            LTSRAssistantService service = LTSRAssistantService.Instance;
            service.Scan(TestService.ReportOnly("scan-only-report", Path.Combine(TestService.Folder, "scan-only", "scan.xml")));
            var report = TestService.Report(service);
            // Each scanned instance must yield one report row, so the lengths of the three lists
            // together equal the instance count.
            Assert.Equal(instances.Count, report.compliantMachines.Length + report.nonCompliantMachines.Length + report.unvalidatedMachines.Length);
        }

        [Fact]
        public void VdaListIsReadPastOnePage()
        {
            StringBuilder many = new StringBuilder();
            // 1005 extra machines are appended so the VDA list spans more than one page. The last
            // octet i % 250 stays in the valid range; for example, i = 1004 gives 127.0.1.4.
            for (int i = 0; i < 1005; i++)
            {
                many.AppendFormat("<machine DNSName=\"pool{0}.obrotro.test\" AgentVersion=\"7.15.4000.653\" OSType=\"Windows 2016\" OSVersion=\"10.0.14393\" IPAddress=\"127.0.1.{1}\" RegistrationState=\"Registered\" SessionSupport=\"MultiSession\" InMaintenanceMode=\"false\" />", i, i % 250);
            }
            // The extra rows go just before the closing site tag, and disposing the result
            // restores site.xml even when an assertion fails.
            using (TestService.ReplaceSite(site => site.Replace("</site>", many + "</site>")))
            {
                List<Instance> instances = ScanOnly("paging");
                // Counting by the pool prefix skips the site's own machines, so all 1005 added
                // rows must come back.
                Assert.Equal(1005, instances.Count(i => i.HostMachine.HostName.StartsWith("pool")));
            }
        }

        [Fact]
        public void LocalMachineScanReportsThisMachinesComponents()
        {
            LTSRAssistantService service = TestService.Initialize();
            ComplianceScanParameters parameters = TestService.Reports("local-machine");
            // Reports only sets the report paths. Turning ScanSite off and ScanMachine on scans
            // this machine against LTSR version 7.15 instead of a site.
            parameters.ScanSite = false;
            parameters.ScanMachine = true;
            parameters.LTSRVersion = "7.15";
            service.Scan(parameters);
            var report = TestService.Report(service);
            Assert.Contains(report.compliantMachines, m => m.componentName == "brokerservice" && string.Equals(m.hostName, ThisMachine, StringComparison.OrdinalIgnoreCase));
            Assert.Contains(report.nonCompliantMachines, m => m.componentName == "licenseserver");
            // No site is scanned, so the summary has no site name.
            Assert.Null(report.summary.siteName);
        }

        [Fact]
        public void MachineEnvironmentIsReadBackAsAMachine()
        {
            StringBuilder xml = new StringBuilder();
            // The writer is disposed before reading, so its output is flushed into the
            // StringBuilder.
            using (XmlWriter writer = XmlWriter.Create(xml))
            {
                new CtxEnvironmentScanResultWriter(writer).Write(new SingleMachineEnvironment { HostNameOrIpv4Address = "sf01.obrotro.test" });
            }
            using (XmlReader reader = XmlReader.Create(new StringReader(xml.ToString())))
            {
                // IsType fails if the reader returns any other environment type, so the round trip
                // must keep the single-machine kind.
                var machine = Assert.IsType<SingleMachineEnvironment>(new CtxEnvironmentScanResultReader(reader).Read());
                Assert.Equal("sf01.obrotro.test", machine.HostNameOrIpv4Address);
            }
        }

        /// <summary>
        /// Builds the SecureString one character at a time because PSCredential takes the password
        /// only in that form.
        /// </summary>
        private static PSCredential Credential(string user, string password)
        {
            SecureString secure = new SecureString();
            foreach (char c in password)
            {
                secure.AppendChar(c);
            }
            return new PSCredential(user, secure);
        }

        [Fact]
        public void XenServerHostsAreScannedWithTheirCredentials()
        {
            LTSRAssistantService service = TestService.Initialize();
            // xs01 gets its password and xs02 a wrong one, so one host should be scanned and the
            // other refused.
            var xenServers = new List<KeyValuePair<string, PSCredential>>
            {
                new KeyValuePair<string, PSCredential>("xs01.obrotro.test", Credential("root", "Lab-xs01-pw")),
                new KeyValuePair<string, PSCredential>("xs02.obrotro.test", Credential("root", "wrong"))
            };
            // UIBeginScan starts the scan with no other machines. The loop polls IsCompleted every
            // 100 ms before UIEndScan collects the result.
            service.UIBeginScan("ddc02.obrotro.test", new Dictionary<MachineType, List<string>>(), xenServers);
            try
            {
                while (!service.IsCompleted)
                {
                    Thread.Sleep(100);
                }
                service.UIEndScan();
                var report = TestService.Report(service);
                // The scanned host is reported under its short name xs01, while the refused host
                // keeps the full name it was given.
                Assert.Contains(report.compliantMachines, m => m.hostName == "xs01" && m.componentName == "xenserver");
                var refused = Assert.Single(report.unvalidatedMachines, m => m.hostName == "xs02.obrotro.test");
                Assert.Contains("SESSION_AUTHENTICATION_FAILED", refused.error);
            }
            finally
            {
                // ClearState runs even when an assertion fails, so the shared service keeps no UI
                // scan state into later tests.
                service.ClearState();
            }
        }

        [Fact]
        public void ControllerConnectionNeedsTheRegistrarAndPingNeedsAResolvableName()
        {
            LTSRAssistantService service = TestService.Initialize();
            string message;
            // Runs Registrar.exe under mono in the output folder against site.xml. Standard output
            // is redirected so the readiness line can be read.
            ProcessStartInfo start = new ProcessStartInfo("mono", "Registrar.exe site.xml --ignore-stdin")
            {
                WorkingDirectory = TestService.Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process registrar = Process.Start(start))
            {
                try
                {
                    // Waiting for the Listening on line keeps the connection test from running
                    // before the registrar accepts connections.
                    Assert.StartsWith("Listening on", registrar.StandardOutput.ReadLine());
                    Assert.True(service.TestDeliveryControllerConnection(Environment.MachineName, out message), message);
                }
                finally
                {
                    // Kill followed by WaitForExit makes sure the process is gone before the next
                    // check, which expects the connection to fail.
                    registrar.Kill();
                    registrar.WaitForExit();
                }
            }
            Assert.False(service.TestDeliveryControllerConnection(Environment.MachineName, out message));
            // The failure message is the resource text formatted with the machine name.
            Assert.Equal(string.Format(Messages.Message.TestAddressErrorUnableToOpenConnection, Environment.MachineName), message);

            Assert.True(service.PingMachine(Environment.MachineName, out message), message);
            // The .invalid top-level domain is reserved and never resolves, so the ping must fail
            // and return a non-empty message.
            Assert.False(service.PingMachine("no-such-host.invalid", out message));
            Assert.NotEmpty(message);
        }

        [Fact]
        public void SiteWithoutTheBrokerModuleEndsTheScanAbnormallyWithAnErrorPage()
        {
            LTSRAssistantService service = TestService.Initialize();
            // Removing the module element from site.xml leaves the controller without the broker
            // module.
            using (TestService.ReplaceSite(site => site.Replace("<module name=\"Obrotro.Broker.Admin.V2\" />", string.Empty)))
            {
                ComplianceScanParameters parameters = TestService.SiteScan("no-module");
                // BeginScan takes no callback or state, and EndScan waits for the scan to end. The
                // cast exposes AbnormalTermination.
                var scan = (AsyncComplianceScanResult)service.BeginScan(parameters, null, null);
                service.EndScan(scan);
                Assert.True(scan.AbnormalTermination);
                // The error page written to the HTML report path must name the missing module.
                Assert.Contains("Obrotro.Broker.Admin.V2", File.ReadAllText(parameters.ReportHtmlFile));

                // The second run points the HTML report into a folder nobody creates. The scan
                // must still end abnormally, and EndScan must return rather than throw.
                parameters.ReportHtmlFile = Path.Combine(TestService.Folder, "no-such-folder", "ComplianceReport.html");
                scan = (AsyncComplianceScanResult)service.BeginScan(parameters, null, null);
                service.EndScan(scan);
                Assert.True(scan.AbnormalTermination);
            }
        }

        [Fact]
        public void DuplicateScanResultsAreRemoved()
        {
            // Builds StoreFront rows that differ only in host, address and version. A null version
            // stays null because new Version(null) would throw.
            Func<string, string, string, Instance> instance = (host, ip, version) => new Instance
            {
                HostMachine = new Machine { HostName = host, Ipv4Address = ip },
                HostComponent = new Component(ComponentType.StoreFront, ProductType.Storefront),
                ComponentVersion = version == null ? null : new Version(version)
            };
            SiteEnvironment environment = new SiteEnvironment();
            environment.InstanceList.AddRange(new[]
            {
                instance("sf01.obrotro.test", "127.0.0.11", "3.12.2000.9"),
                instance("SF01.obrotro.test", "127.0.0.11", "3.12.2000.1"),   // same up to the build
                instance("sf01.obrotro.test", "127.0.0.12", "3.12.2000.9"),   // another address
                instance("sf01.obrotro.test", "127.0.0.11", "3.12.3000.9"),   // another build
                instance("sf01.obrotro.test", "127.0.0.11", null),            // no version
                instance("sf01.obrotro.test", "127.0.0.11", null)
            });
            // Six rows go in and the assertion expects four to remain, so exactly two count as
            // duplicates.
            environment.RemoveDuplicateScanResults();
            Assert.Equal(4, environment.InstanceList.Count);
        }
    }
}
