/*
 * Checks rules that need no scan resources: controller-address and machine-name parsing in
 * HostnameUtilities, the refusals ComplianceScanParameters.Validate makes before any remote call,
 * and VersionMatrix membership. Each Validate test takes its parameters from the Parameters
 * helper, then turns on only the modes and files its case needs. The assertions pin the exception
 * class for each refused set, and in one case the message text as well.
 */
using System;
using System.Collections.Generic;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.Reporting;
using Obrotro.LTSRAssistant.Utilities;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// Rules that need no resources: address and machine name validation, the parameter
    /// combinations Validate refuses before any remote call, and version ranges.
    /// </summary>
    public class ParameterRulesTests
    {
        /// <summary>
        /// Each row gives an address, whether parsing should succeed, and the error expected. A
        /// valid address must leave the error null. The port 99999 is above the largest TCP port,
        /// 65535, so it fails as an overflow.
        /// </summary>
        [Theory]
        [InlineData("ddc01.example.local", true, null)]
        [InlineData("localhost", false, HostnameValidationError.DnsNameLocalhostNotAllowed)]
        [InlineData("127.0.0.1", false, HostnameValidationError.IPv4UriHostNameTypeNotAllowed)]
        [InlineData("ddc01.example.local:99999", false, HostnameValidationError.PortNumberOverflowException)]
        public void ControllerAddressIsValidated(string address, bool valid, HostnameValidationError? expected)
        {
            string host, message;
            int? port;
            HostnameValidationError? error;
            // The result comes back as the return value and the cause through error; host, port
            // and message are not checked here.
            Assert.Equal(valid, HostnameUtilities.TryParseDeliveryControllerAdminAddress(address, out host, out port, out error, out message));
            Assert.Equal(expected, error);
        }

        [Fact]
        public void MachineNameWithIllegalCharactersIsRefused()
        {
            HostnameValidationError? error;
            string message;
            Assert.True(HostnameUtilities.TryParseLTSRComponentMachineName("vda01.example.local", out error, out message));
            // The space and the exclamation mark make this name invalid, and the refusal must come
            // with an error value.
            Assert.False(HostnameUtilities.TryParseLTSRComponentMachineName("vda 01!", out error, out message));
            Assert.NotNull(error);
        }

        private static ComplianceScanParameters Parameters()
        {
            ComplianceScanParameters parameters = LTSRAssistantService.Instance.CreateComplianceScanParameters();
            // ScanSite is cleared whatever its default, so a new set has no mode selected; the
            // first refusal in ValidateRefusesMissingAndConflictingModes depends on that.
            parameters.ScanSite = false;
            return parameters;
        }

        [Fact]
        public void ValidateRefusesMissingAndConflictingModes()
        {
            Assert.Throws<MissingTopLevelComplianceScanParameterException>(() => Parameters().Validate());

            ComplianceScanParameters both = Parameters();
            both.ScanMachine = true;
            both.ReportOnly = true;
            Assert.Throws<InvalidComplianceScanParameterCombinationException>(() => both.Validate());

            // With a site scan added there are three modes, and the set is still refused as a
            // conflicting combination.
            both.ScanSite = true;
            Assert.Throws<InvalidComplianceScanParameterCombinationException>(() => both.Validate());
        }

        [Fact]
        public void ValidateChecksTheLtsrVersionOfAMachineScan()
        {
            ComplianceScanParameters parameters = Parameters();
            parameters.ScanMachine = true;
            parameters.ReportXmlFile = "report.xml";
            parameters.ReportHtmlFile = "report.html";
            // Only LTSRVersion is missing here, and the exception's message must name it.
            MissingComplianceScanParameterException missing = Assert.Throws<MissingComplianceScanParameterException>(() => parameters.Validate());
            Assert.Contains("LTSRVersion", missing.Message);

            parameters.LTSRVersion = "1912";
            // The one-part "1912" is refused as invalid, while the two-part "1912.0" below passes.
            Assert.Throws<InvalidComplianceScanParametersException>(() => parameters.Validate());

            parameters.LTSRVersion = "1912.0";
            parameters.Validate();
        }

        [Fact]
        public void ValidateRefusesAControllerAddressWithAPort()
        {
            ComplianceScanParameters parameters = Parameters();
            parameters.ScanSite = true;
            parameters.DeliveryController = "ddc01.example.local:80";
            // Validate refuses a controller address that carries a port, even the in-range port
            // 80.
            Assert.Throws<InvalidDeliveryControllerAddressException>(() => parameters.Validate());
        }

        [Fact]
        public void ValidateChecksReportAndScanFiles()
        {
            ComplianceScanParameters reportOnly = Parameters();
            reportOnly.ReportOnly = true;
            Assert.Throws<MissingComplianceScanParameterException>(() => reportOnly.Validate());
            // A pipe character can't appear in a Windows file name, so this name is refused as
            // invalid rather than missing.
            reportOnly.ScanXmlFile = "scan|result.xml";
            Assert.Throws<InvalidFilenameException>(() => reportOnly.Validate());

            ComplianceScanParameters scanOnly = Parameters();
            scanOnly.ScanMachine = true;
            scanOnly.LTSRVersion = "7.15";
            scanOnly.ScanOnly = true;
            scanOnly.ScanXmlFile = "scan.xml";
            scanOnly.ReportHtmlFile = "report.html";
            // ScanOnly combined with an HTML report file is refused as a combination.
            Assert.Throws<InvalidComplianceScanParameterCombinationException>(() => scanOnly.Validate());
        }

        [Fact]
        public void VersionMatrixMatchesRangeAndIncludesUnlessExcluded()
        {
            // The bounds and list entries mix three-part and four-part versions. The assertions
            // expect an entry to match a version that differs from it only by a zero fourth part.
            VersionMatrix matrix = new VersionMatrix
            {
                VersionRange = new VersionRange("7.15", "7.15.4000"),
                IncludeList = new List<Version> { new Version("7.15.5000") },
                ExcludeList = new List<Version> { new Version("7.15.1000.0") }
            };
            // 7.15.4000.0 equals the upper bound, so the bound counts as inclusive.
            Assert.True(matrix.Contains(new Version("7.15.4000.0")));
            // 7.15.5000.0 is above the range but is admitted through the include list.
            Assert.True(matrix.Contains(new Version("7.15.5000.0")));
            // 7.15.1000 lies inside the range, but the exclude entry 7.15.1000.0 removes it.
            Assert.False(matrix.Contains(new Version("7.15.1000")));
            // A revision of 1 puts this version just past the bound 7.15.4000.
            Assert.False(matrix.Contains(new Version("7.15.4000.1")));
            // A null version gives false rather than an exception.
            Assert.False(matrix.Contains(null));
        }
    }
}
