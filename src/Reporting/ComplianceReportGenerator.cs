/*
 * Turns a validation result into an EnvironmentComplianceReport using one rule set from a
 * cumulative update matrix XML. Load picks the single matrixSet whose version matches, hands that
 * subtree to CumulativeUpdateMatrixConfiguration.Load, and keeps the parsed configuration and the
 * version. GenerateComplianceReport copies environment and LTSR details and builds one
 * InstanceComplianceReport per validated instance, taking packages from the first matching update
 * matrix. It then applies the rule-set 1.2 adjustments for PVS and BrokerAgentTS, gathers package
 * details and rolls instance statuses up into one environment status.
 */
using Obrotro.LTSRAssistant.ComplianceValidation;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Obrotro.LTSRAssistant.Reporting
{
    public class ComplianceReportGenerator
    {
        /// <summary>
        /// Parsed matrix set for the chosen rule set; assigned once by the private constructor and
        /// only read afterwards.
        /// </summary>
        private CumulativeUpdateMatrixConfiguration mUpdateConfiguration;
        /// <summary>
        /// The rule-set version this generator was loaded for; the rule-set checks in
        /// GenerateComplianceReport follow it.
        /// </summary>
        private string mRuleSetVersion;

        /// <summary>
        /// Private, so instances come only from Load, which also sets mRuleSetVersion right after
        /// construction.
        /// </summary>
        private ComplianceReportGenerator(CumulativeUpdateMatrixConfiguration configuration)
        {
            mUpdateConfiguration = configuration;
        }

        /// <summary>
        /// To load and initialize compliance report generator with update matrix configuration
        /// </summary>
        /// <param name="xmlReader">Provides reader to cumulative update matrix xml</param>
        /// <param name="ruleSetVersion">Version of the update matrix rule set to load</param>
        public static ComplianceReportGenerator Load(XmlReader xmlReader, string ruleSetVersion = "1.2")
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            ComplianceReportGenerator generator = null;
            // A null reader is rejected with ArgumentException outside the try, so it bypasses
            // TraceException logging.
            if (xmlReader != null)
            {
                try
                {
                    // Every matrixSet element anywhere in the document is tested. One without a
                    // version attribute makes reading Value throw, and the catch logs and rethrows
                    // that. The == comparison is exact and ordinal, so "1.2" does not match
                    // "1.20".
                    IEnumerable<XElement> matrixSetElements = XDocument.Load(xmlReader).Descendants("matrixSet").Where(c => c.Attribute("version").Value == ruleSetVersion);
                    // Zero matches and duplicates are both rejected, so the version must name
                    // exactly one matrixSet.
                    if (matrixSetElements.Count() != 1)
                    {
                        Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Update Matrix rule set with version {0} not found", ruleSetVersion);
                        throw new ArgumentException(Message.Exception_CUMatrixXmlReaderNull, "xmlReaderCUMatrix");
                    }
                    
                    // CreateReader passes only the chosen matrixSet subtree, so the configuration
                    // loader finds matrixSet as its first node, which its root check requires.
                    generator = new ComplianceReportGenerator(CumulativeUpdateMatrixConfiguration.Load(matrixSetElements.ElementAt(0).CreateReader()));
                    generator.mRuleSetVersion = ruleSetVersion;
                }
                catch (Exception ex)
                {
                    // Any failure, including those from the configuration parse, is traced and
                    // then rethrown with its original stack.
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex);
                    throw;
                }
            }
            else
            {
                throw new ArgumentException(Message.Exception_CUMatrixXmlReaderNull, "xmlReaderCUMatrix");
            }

            return generator;
        }

        /// <summary>
        /// Use the <see cref="EnvironmentValidationResult"/> object to generate the compliance report for the environment
        /// </summary>
        /// <returns><see cref="EnvironmentComplianceReport"/></returns>
        public EnvironmentComplianceReport GenerateComplianceReport(EnvironmentValidationResult environmentValidationResult)
        {
            EnvironmentComplianceReport environmentCompliance = new EnvironmentComplianceReport();
            var environment = environmentValidationResult.Environment;
            // Environment types other than these two leave SiteName and HostNameOrIpv4Address
            // unset.
            if (environment is SiteEnvironment)
            {
                environmentCompliance.SiteName = ((SiteEnvironment)environment).SiteName;
                environmentCompliance.HostNameOrIpv4Address = ((SiteEnvironment)environment).ControllerAddress;
            }
            else if (environment is SingleMachineEnvironment)
            {
                environmentCompliance.HostNameOrIpv4Address = ((SingleMachineEnvironment)environment).HostNameOrIpv4Address;
            }

            // Without a rules configuration, LTSRVersion and the required-version dictionary stay
            // null in the report.
            if (environmentValidationResult.ComplianceRulesConfiguration != null)
            {
                environmentCompliance.LTSRVersion = environmentValidationResult.ComplianceRulesConfiguration.LTSRVersion;
                environmentCompliance.ComponentsRequiredLtsrVersionDictionary =
                    environmentValidationResult.ComplianceRulesConfiguration.ComponentsRequiredLtsrVersionDictionary;
            }

            environmentCompliance.FeedbackUrl = mUpdateConfiguration.FeedbackUrl;

            var instanceValidationResults = environmentValidationResult.GetInstanceValidationResults();

            foreach (var instanceResult in instanceValidationResults)
            {
                var instance = instanceResult.Instance;
                InstanceComplianceReport instanceComplianceReport = new InstanceComplianceReport();
                instanceComplianceReport.Instance = instance;
                instanceComplianceReport.Status = instanceResult.Status;
                instanceComplianceReport.ErrorMessage = instanceResult.ErrorMessage;

                // The report gets its own list, separate from the collection the validation result
                // hands out.
                instanceComplianceReport.NonComplianceRules =
                    new List<string>(instanceResult.GetNonComplianceRules());

                // Takes the first matrix in configuration order whose Component matches the host
                // component by == and whose VersionMatrix contains the instance version (in range
                // or include list, not in exclude list). When none fits, the result is null and
                // the instance gets no packages.
                var updateMatrix = mUpdateConfiguration.UpdateMatrixList.Find(x => 
                {
                    if (x.Component == instance.HostComponent && x.VersionMatrix.Contains(instance.ComponentVersion) )
                    {
                        return true;
                    }
                    return false;
                });
                if (updateMatrix != null)
                {
                    instanceComplianceReport.RequiredPackages = updateMatrix.RequiredUpdates;
                    instanceComplianceReport.RecommendedPackages = updateMatrix.RecommendedUpdates;

                    // The PVS and BrokerAgentTS adjustments below run only when the generator was
                    // loaded with rule set 1.2.
                    if (instance.HostComponent.ProductID == ProductType.PVS && string.Compare(mRuleSetVersion, "1.2") == 0)
                    {
                        // If any Windows 10 VDA is present, the matched PVS matrix is swapped by
                        // ID: UM009 to UM047, UM010 to UM048 and UM011 to UM049. For example, a
                        // PVS instance matching UM010 with Win10VDACount 3 takes its package lists
                        // from UM048.
                        if (environment.Win10VDACount > 0)
                        {
                            string updatePVSMatrixID = string.Empty;
                            if (updateMatrix.UpdateMatrixID == "UM009")
                            {
                                updatePVSMatrixID = "UM047";
                            }
                            else if (updateMatrix.UpdateMatrixID == "UM010")
                            {
                                updatePVSMatrixID = "UM048";
                            }
                            else if (updateMatrix.UpdateMatrixID == "UM011")
                            {
                                updatePVSMatrixID = "UM049";
                            }
                            
                            // Any other matrix ID leaves this empty and keeps the original match.
                            // If the companion ID is not in the list, the original packages also
                            // stay.
                            if (!string.IsNullOrEmpty(updatePVSMatrixID))
                            {
                                updateMatrix = mUpdateConfiguration.UpdateMatrixList.Find(x => {
                                                                                               return x.UpdateMatrixID == updatePVSMatrixID;
                                                                                              });
                                if(updateMatrix != null)
                                {
                                    instanceComplianceReport.RequiredPackages = updateMatrix.RequiredUpdates;
                                    instanceComplianceReport.RecommendedPackages = updateMatrix.RecommendedUpdates;
                                }
                            }
                        }
                        else
                        {
                            // Without Windows 10 VDAs, a direct match on one of the companion
                            // matrices yields null package lists.
                            if (updateMatrix.UpdateMatrixID == "UM047" || updateMatrix.UpdateMatrixID == "UM048" || updateMatrix.UpdateMatrixID == "UM049")
                            {
                                instanceComplianceReport.RequiredPackages = null;
                                instanceComplianceReport.RecommendedPackages = null;
                            }
                        }
                    }

                    // A BrokerAgentTS instance whose OS name contains "Windows Server 2016"
                    // (case-sensitive substring) loses its packages and is forced to NonCompliant,
                    // whatever validation said. This applies only when some update matrix matched.
                    if(instance.HostComponent.ComponentID == ComponentType.BrokerAgentTS && string.Compare(mRuleSetVersion, "1.2") == 0
                       && instance.HostMachine.OSName.Contains("Windows Server 2016"))
                    {
                        instanceComplianceReport.RequiredPackages = null;
                        instanceComplianceReport.RecommendedPackages = null;
                        instanceComplianceReport.Status = ComplianceStatus.NonCompliant;
                    }
                }

                environmentCompliance.AddInstanceComplianceReport(instanceComplianceReport);
            }

            // This must follow all AddInstanceComplianceReport calls, since it collects package
            // IDs from those reports, skipping null lists. It throws when an ID is missing from
            // the configuration's package list.
            environmentCompliance.AddPackageListFromCUMatrixConfiguration(mUpdateConfiguration.PackageList);

            var instanceComplianceReports = environmentCompliance.GetInstanceComplianceReports();
            // Any NonCompliant instance makes the environment NonCompliant, otherwise any
            // Compliant one makes it Compliant, and Unknown results only when all are Unknown. For
            // example, 2 Compliant plus 1 Unknown gives Compliant, 3 Unknown gives Unknown, and no
            // instances gives Compliant.
            var compliantComponentsCount = instanceComplianceReports.Count(x => x.Status == ComplianceStatus.Compliant);
            var nonCompliantComponentsCount = instanceComplianceReports.Count(x => x.Status == ComplianceStatus.NonCompliant);
            var unknownCount = instanceComplianceReports.Count(x => x.Status == ComplianceStatus.Unknown);
            if (unknownCount > 0)
            {
                if (compliantComponentsCount == 0 && nonCompliantComponentsCount == 0)
                {
                    environmentCompliance.ComplianceStatus = ComplianceStatus.Unknown;
                }
                else if (nonCompliantComponentsCount > 0)
                {
                    environmentCompliance.ComplianceStatus = ComplianceStatus.NonCompliant;
                }
                else if (compliantComponentsCount > 0)
                {
                    environmentCompliance.ComplianceStatus = ComplianceStatus.Compliant;
                }
            }
            else if (nonCompliantComponentsCount > 0)
            {
                environmentCompliance.ComplianceStatus = ComplianceStatus.NonCompliant;
            }
            else
            {
                environmentCompliance.ComplianceStatus = ComplianceStatus.Compliant;
            }

            return environmentCompliance;
        }
    }
}
