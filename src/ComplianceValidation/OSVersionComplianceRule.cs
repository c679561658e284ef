/*
 * Decides whether an instance's operating system meets a rule that ComplianceRulesConfiguration
 * builds from exclude names, include names and an optional version range. Apply checks in a fixed
 * order and returns at the first decision. No OS name gives Unknown, an exclude match gives
 * NonCompliant, no include list and no range gives Compliant, and an include match gives
 * Compliant; then the range is tried, and anything left is NonCompliant. Name matching is a
 * substring test: the lowercased instance name must occur inside a list entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.ComplianceValidation
{
    /// <summary>
    /// Rule class for checking the OS compliance.
    /// </summary>
    public class OSVersionComplianceRule : ComplianceRule
    {
        // Field
        public VersionRange OSVersionRange;

        /// <summary>
        /// Null when the constructor receives null, otherwise a copy; Apply checks for null before
        /// using them.
        /// </summary>
        private List<string> mOSVersionIncludeList;
        private List<string> mOSVersionExcludeList;

        public OSVersionComplianceRule(IEnumerable<string> osVersionIncludeList, IEnumerable<string> osVersionExcludeList)
        {
            if (osVersionIncludeList != null)
            {
                mOSVersionIncludeList = new List<string>(osVersionIncludeList);
            }

            if (osVersionExcludeList != null)
            {
                mOSVersionExcludeList = new List<string>(osVersionExcludeList);
            }
        }

        /// <summary>
        /// Validates whether the OSVersion provided is compliant according to the rules defined in the <see cref="OSVersionComplianceRule"/>.
        /// </summary>
        /// <param name="instance"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <returns>The compliance result for the OS of the instance.</returns>
        public override ComplianceResult Apply(EnvironmentScanning.Instance instance)
        {
            ComplianceResult complianceResult = new ComplianceResult();
            string instanceOSName = instance.HostMachine.OSName;

            if (String.IsNullOrEmpty(instanceOSName))
            {
                // needs to be treated as error
                Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "OS Version is either null or empty. Ignoring Rule {1}", instance.HostMachine.OSVersion, ID);
                complianceResult.Status = ComplianceStatus.Unknown;
                complianceResult.ErrorMessage = Message.Error_OSVerionNotFound;
                return complianceResult;
            }

            // Exclusion is checked first, so an OS that is both excluded and included is
            // NonCompliant. For example, the entry "windows server 2012 r2" contains "windows
            // server 2012", so an instance named Windows Server 2012 is excluded too.
            if (mOSVersionExcludeList != null && mOSVersionExcludeList.Count > 0 && mOSVersionExcludeList.Exists(x => x.Contains(instanceOSName.ToLower())))
            {
                complianceResult.Status = ComplianceStatus.NonCompliant;
                complianceResult.ErrorMessage = String.Format("{0}: {1}", ID, Message.Error_OSVersionLTSRExcluded);
                return complianceResult;
            }

            // if include list is not specified and range is not specified then consider OSVersion is compliant
            if ((mOSVersionIncludeList == null || mOSVersionIncludeList.Count == 0) && OSVersionRange == null)
            {
                complianceResult.Status = ComplianceStatus.Compliant;
                return complianceResult;
            }

            // Reached only when an include list or a range exists. A name matching no include
            // entry still gets the range check when a range is set.
            if (mOSVersionIncludeList != null && mOSVersionIncludeList.Exists(x => x.Contains(instanceOSName.ToLower())))
            {
                complianceResult.Status = ComplianceStatus.Compliant;
                return complianceResult;
            }

            // check whether the OS version is in the specified version range
            if (OSVersionRange != null)
            {
                // The range compares the converted OSVersion string, not the OS name. A null
                // conversion result is reported as Unknown rather than NonCompliant.
                Version tempOSVersion = CtxVersion.ConvertOSVersionString(instance.HostMachine.OSVersion);
                if (tempOSVersion == null)
                {
                    Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "OS Version \"{0}\" is not in correct format. Ignoring Rule {1}", instance.HostMachine.OSVersion, ID);
                    complianceResult.Status = ComplianceStatus.Unknown;
                    complianceResult.ErrorMessage = Message.Error_OSVerionNotFound;
                    return complianceResult;
                }

                bool rangeContainsOSVersion = OSVersionRange.Contains(tempOSVersion);
                if (rangeContainsOSVersion)
                {
                    complianceResult.Status = ComplianceStatus.Compliant;
                    return complianceResult;
                }
            }

            // Reached when an include list exists without a match and either no range is set or
            // the version lies outside it.
            complianceResult.Status = ComplianceStatus.NonCompliant;
            complianceResult.ErrorMessage = String.Format("{0}: {1}", ID, Message.Error_OSVersionNotCompliant);
            return complianceResult;
        }
    }
}
