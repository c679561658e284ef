/*
 * Loads small inline rule and update-matrix documents into ValidationEngineFactory and
 * ComplianceReportGenerator. It then checks the status, failing rule ids and packages each
 * instance gets. The Validate helper puts the given VDA instances into a SiteEnvironment, sets the
 * service's static rule-set version to match the inline rules, and runs a new engine. Results come
 * back in the order the instances were added, and the assertions index into that order. The
 * rule-set tests call GetRuleSetVersion on the singleton and read the same static field, so each
 * test sets that shared field before using it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.ComplianceValidation;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Reporting;
using Obrotro.LTSRAssistant.Utilities;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// The rules the report-only job rests on: rule-set selection, version and OS rules with
    /// their exclusions, composite rules and alternatives, update-matrix matching, the
    /// parameters file and the schema check of the rules.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// R001 admits VDA versions from 7.15 to 7.15.9999 except 7.15.3000.305. R002 admits OS
        /// versions from 6.2 to 10.0.17763, plus one named OS and minus another. R003 combines R001
        /// and R002. R004 admits 1912.0 to 1912.0.9999. BrokerAgentTS lists R003 and R004 as its
        /// rules.
        /// </summary>
        private const string Rules = @"<complianceRules>
  <ruleSet version='1.4' ltsrVersion='7.15' description='test rules'>
    <rules>
      <componentVersionRule id='R001' description='VDA 7.15' componentName='BrokerAgentTS' productName='Vda'>
        <componentVersion><include><min>7.15</min><max>7.15.9999</max></include><exclude>7.15.3000.305</exclude></componentVersion>
      </componentVersionRule>
      <osVersionRule id='R002' description='server OS'>
        <osVersion><range><min>6.2</min><max>10.0.17763</max></range><include>windows server 2022 standard</include><exclude>windows server 2008 r2 standard</exclude></osVersion>
      </osVersionRule>
      <compositeRule id='R003' description='VDA 7.15 on a server OS'><rule>R001</rule><rule>R002</rule></compositeRule>
      <componentVersionRule id='R004' description='VDA 1912' componentName='BrokerAgentTS' productName='Vda'>
        <componentVersion><include><min>1912.0</min><max>1912.0.9999</max></include></componentVersion>
      </componentVersionRule>
    </rules>
    <components>
      <component name='BrokerAgentTS' description='Server OS VDA'><rules><rule>R003</rule><rule>R004</rule></rules></component>
    </components>
  </ruleSet>
</complianceRules>";

        /// <summary>
        /// UM001 covers 7.15 to 7.15.8999, plus 7.6.1000 and minus 7.15.3000.305, and requires CU.
        /// UM002 covers 7.15.9000 to 7.15.9999 and recommends HF.
        /// </summary>
        private const string Matrix = @"<cumulativeUpdateMatrices>
  <matrixSet version='1.4' ltsrVersion='7.15' description='test matrix' createdOn='2024-01-01T00:00:00'>
    <links><feedback>https://support.example.com/feedback</feedback></links>
    <packages>
      <package id='CU' name='CU' version='7.15.9000' description='d' type='CumulativeUpdate' downloadUrl='https://dl.example.com/cu' articleId='A1' articleUrl='https://support.example.com/a1'/>
      <package id='HF' name='HF' version='7.15.9000.7' description='d' type='Hotfix' downloadUrl='https://dl.example.com/hf' articleId='A2' articleUrl='https://support.example.com/a2'/>
    </packages>
    <components>
      <component componentName='BrokerAgentTS' productName='Vda' description='Server OS VDA'>
        <updateMatrix id='UM001'><productVersion><range><min>7.15</min><max>7.15.8999</max></range><include>7.6.1000</include><exclude>7.15.3000.305</exclude></productVersion><requiredUpdates><update>CU</update></requiredUpdates></updateMatrix>
        <updateMatrix id='UM002'><productVersion><range><min>7.15.9000</min><max>7.15.9999</max></range></productVersion><recommendedUpdates><update>HF</update></recommendedUpdates></updateMatrix>
      </component>
    </components>
  </matrixSet>
</cumulativeUpdateMatrices>";

        /// <summary>
        /// Every instance is a BrokerAgentTS VDA on the same host, so cases differ only in
        /// component version, OS name and OS version.
        /// </summary>
        private static Instance Vda(string version, string osName, string osVersion)
        {
            return new Instance
            {
                HostMachine = new Machine { HostName = "vda.example.local", Ipv4Address = "127.0.0.2", OSName = osName, OSVersion = osVersion },
                HostComponent = new Component(ComponentType.BrokerAgentTS, ProductType.Vda),
                ComponentVersion = new Version(version)
            };
        }

        private static EnvironmentValidationResult Validate(params Instance[] instances)
        {
            // The shared static version is set to the 1.4 of the inline rules, because other tests
            // in this class change it.
            LTSRAssistantService.mRuleSetVersion = "1.4";
            SiteEnvironment environment = new SiteEnvironment();
            environment.InstanceList.AddRange(instances);
            ValidationEngine engine = ValidationEngineFactory.Load(XmlReader.Create(new StringReader(Rules)), "1.4").CreateValidationEngine();
            return engine.Validate(environment);
        }

        /// <summary>
        /// Two broker services are added, one at 7.6.0 and one at the row's version, and the higher
        /// one decides. For example, 7.15.2000 gives rule set 1.4 even though LTSR version 7.7 is
        /// passed. With no broker service the LTSR version decides, so 2203.0 gives 1.8.
        /// </summary>
        [Theory]
        [InlineData("7.15.2000", "7.7", "1.4")]
        [InlineData("7.6.1000", null, "1.2")]
        [InlineData("7.24.8000", null, "1.6")]
        [InlineData("7.30.0", null, "1.8")]
        [InlineData("7.41.100", null, "2.0")]
        [InlineData(null, "2203.0", "1.8")]
        [InlineData(null, "7.15", "1.4")]
        public void RuleSetFollowsTheHighestBrokerServiceElseTheLtsrVersion(string brokerVersion, string ltsrVersion, string expected)
        {
            SiteEnvironment environment = new SiteEnvironment();
            // A VDA is present in every row, and in the rows without a broker service it must not
            // decide the rule set.
            environment.InstanceList.Add(Vda("7.6.1000", "Windows Server 2016", "10.0.14393"));
            if (brokerVersion != null)
            {
                environment.InstanceList.Add(new Instance { HostMachine = new Machine(), HostComponent = new Component(ComponentType.BrokerService, ProductType.DeliveryController), ComponentVersion = new Version("7.6.0") });
                environment.InstanceList.Add(new Instance { HostMachine = new Machine(), HostComponent = new Component(ComponentType.BrokerService, ProductType.DeliveryController), ComponentVersion = new Version(brokerVersion) });
            }
            // The field is cleared first, so the value read afterwards can only come from this
            // call.
            LTSRAssistantService.mRuleSetVersion = null;
            LTSRAssistantService.Instance.GetRuleSetVersion(environment, ltsrVersion);
            Assert.Equal(expected, LTSRAssistantService.mRuleSetVersion);
        }

        [Fact]
        public void RuleSetWithoutBrokerServiceOrLtsrVersionIsRefused()
        {
            // With neither a broker service nor an LTSR version there is nothing to choose from,
            // and the call throws.
            Assert.Throws<AggregateException>(() => LTSRAssistantService.Instance.GetRuleSetVersion(new SiteEnvironment(), null));
        }

        [Fact]
        public void VersionAndOsRulesApplyRangesIncludesAndExclusions()
        {
            EnvironmentValidationResult result = Validate(
                Vda("7.15.4000.653", "Windows Server 2019 Standard", "10.0.17763"),  // in range on a server OS in range
                Vda("7.15.3000.305", "Windows Server 2019 Standard", "10.0.17763"),  // excluded version
                Vda("7.15.4000.653", "Windows Server 2008 R2", "6.1.7601"),          // excluded OS
                Vda("7.15.4000.653", "Windows Server 2022", "10.0.20348"),           // OS above the range but included
                Vda("7.15.4000.653", "Windows Server 2025", "10.0.26100"),           // OS above the range
                Vda("7.15.4000.653", "Contoso OS", "unknown"));                      // OS version that can't be read
            ComplianceStatus[] statuses = result.InstanceValidationResults.Select(r => r.Status).ToArray();
            // Only the unreadable OS version gives Unknown; each rule failure gives NonCompliant.
            Assert.Equal(new[] { ComplianceStatus.Compliant, ComplianceStatus.NonCompliant, ComplianceStatus.NonCompliant,
                ComplianceStatus.Compliant, ComplianceStatus.NonCompliant, ComplianceStatus.Unknown }, statuses);
            // A message starts with the failing rule's id and a colon, which tells R001's
            // exclusion apart from R002's range failure.
            Assert.Contains("R001: " + Messages.Message.Error_ComponentVersionLTSRExcluded, result.InstanceValidationResults[1].ErrorMessage);
            Assert.Contains("R002: " + Messages.Message.Error_OSVersionNotCompliant, result.InstanceValidationResults[4].ErrorMessage);
            Assert.Contains(Messages.Message.Error_OSVerionNotFound, result.InstanceValidationResults[5].ErrorMessage);
        }

        [Fact]
        public void ComponentRulesAreAlternativesAndACompositeNeedsAllItsRules()
        {
            EnvironmentValidationResult result = Validate(
                Vda("1912.0.5000", "Windows Server 2008 R2", "6.1.7601"),   // R003 fails on the OS, R004 passes
                Vda("7.6.1000", "Windows Server 2019 Standard", "10.0.17763")); // fails both
            Assert.Equal(ComplianceStatus.Compliant, result.InstanceValidationResults[0].Status);
            Assert.Equal(ComplianceStatus.NonCompliant, result.InstanceValidationResults[1].Status);
            // Both alternatives are reported as failed, R003 before R004.
            Assert.Equal(new[] { "R003", "R004" }, result.InstanceValidationResults[1].GetNonComplianceRules().ToArray());
        }

        [Fact]
        public void UpdateMatrixGivesThePackagesOfTheFirstMatchingEntry()
        {
            EnvironmentValidationResult validation = Validate(
                Vda("7.15.4000.653", "Windows Server 2019 Standard", "10.0.17763"),
                Vda("7.6.1000.0", "Windows Server 2019 Standard", "10.0.17763"),
                Vda("7.15.3000.305", "Windows Server 2019 Standard", "10.0.17763"),
                Vda("7.15.9000.5", "Windows Server 2019 Standard", "10.0.17763"));
            ComplianceReportGenerator generator = ComplianceReportGenerator.Load(XmlReader.Create(new StringReader(Matrix)), "1.4");
            InstanceComplianceReport[] reports = generator.GenerateComplianceReport(validation).GetInstanceComplianceReports().ToArray();
            // 7.15.4000.653 falls inside UM001's range, so CU is required.
            Assert.Equal(new[] { "CU" }, reports[0].RequiredPackages);
            // 7.6.1000.0 is outside both ranges, but it matches UM001's include entry 7.6.1000, so
            // it also gets CU even though R001 doesn't admit it.
            Assert.Equal(new[] { "CU" }, reports[1].RequiredPackages);
            // 7.15.3000.305 is excluded from UM001 and lies outside UM002, so RequiredPackages
            // stays null, not empty.
            Assert.Null(reports[2].RequiredPackages);
            // 7.15.9000.5 falls inside UM002, which only recommends packages, so HF appears as
            // recommended.
            Assert.Equal(new[] { "HF" }, reports[3].RecommendedPackages);
        }

        [Fact]
        public void ParametersFileRoundTrips()
        {
            LTSRAssistantService service = TestService.Initialize();
            ComplianceScanParameters parameters = TestService.ReportOnly("round-trip");
            parameters.SupportCase = "12345678";
            parameters.UploadReportToCIS = true;
            MemoryStream stream = new MemoryStream();
            service.SaveConfiguration(parameters, stream);
            // Writing moved the stream's position to the end, so it is reset before the parameters
            // are read back.
            stream.Position = 0;
            ComplianceScanParameters read = service.LoadConfiguration(stream);
            Assert.True(read.ReportOnly);
            Assert.False(read.ScanSite);
            Assert.True(read.UploadReportToCIS);
            Assert.Equal("12345678", read.SupportCase);
            Assert.Equal(parameters.ScanXmlFile, read.ScanXmlFile);
            Assert.Equal(parameters.ReportHtmlFile, read.ReportHtmlFile);

            // The replacement relies on an empty controller being saved as a self-closing element.
            // The padded value must come back trimmed.
            string padded = Encoding.UTF8.GetString(stream.ToArray())
                .Replace("<deliveryController />", "<deliveryController> ddc02.obrotro.test </deliveryController>");
            read = service.LoadConfiguration(new MemoryStream(Encoding.UTF8.GetBytes(padded)));
            Assert.Equal("ddc02.obrotro.test", read.DeliveryController);
        }

        [Fact]
        public void AGeneratorKeepsTheRuleSetVersionItWasLoadedFor()
        {
            EnvironmentValidationResult validation = Validate(Vda("7.15.4000.653", "Windows Server 2016 Standard", "10.0.14393"));
            // This generator is loaded for rule set 1.2 from the matrix relabelled to 1.2. The
            // Load for 1.4 that follows must not change what this generator gives.
            ComplianceReportGenerator generator = ComplianceReportGenerator.Load(XmlReader.Create(new StringReader(Matrix.Replace("matrixSet version='1.4'", "matrixSet version='1.2'"))), "1.2");
            ComplianceReportGenerator.Load(XmlReader.Create(new StringReader(Matrix)), "1.4");
            InstanceComplianceReport report = generator.GenerateComplianceReport(validation).GetInstanceComplianceReports().Single();
            Assert.Equal(ComplianceStatus.NonCompliant, report.Status);
            // Under the 1.4 matrix this version would fall in UM001 and require CU, so a null here
            // shows the 1.2 load still decides.
            Assert.Null(report.RequiredPackages);
        }

        [Fact]
        public void SchemaRefusesABrokenRulesFile()
        {
            LTSRAssistantService service = LTSRAssistantService.Instance;
            // Renaming the exclude element gives a document the schema must refuse.
            string broken = Rules.Replace("<exclude>7.15.3000.305</exclude>", "<excluded>7.15.3000.305</excluded>");
            // Each validation gets its own schema reader, because an XmlReader reads forward only
            // once.
            using (XmlReader schema = service.ComplianceRuleXmlSchemaReaderFactory.Create())
            {
                Assert.ThrowsAny<Exception>(() => XmlUtils.ValidateXml(XmlReader.Create(new StringReader(broken)), schema));
            }
            using (XmlReader schema = service.ComplianceRuleXmlSchemaReaderFactory.Create())
            {
                // The unchanged rules pass, which shows the failure above came from the renamed
                // element alone.
                XmlUtils.ValidateXml(XmlReader.Create(new StringReader(Rules)), schema);
            }
        }
    }
}
