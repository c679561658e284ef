using System;
using System.Collections.Generic;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Utilities;
using System.Reflection;

namespace Obrotro.LTSRAssistant.ComplianceValidation
{
    public struct SprepInfo
    {
        public bool PolicyCheck;
        public bool ReinstallRequired;
        public bool ShowUninstallGuildines;
    }

    /// <summary>
    /// Class that validates a <see cref="Instance"/> with the <see cref="ComplianceRule"/> ids.
    /// </summary>
    public class Validator
    {
        /// <summary>
        /// This is set by ValidationEngine for each environment before validating instances.
        /// </summary>
        public int Win10VDACount { get; set; }

        // Field
        private List<ComplianceRule> mComplianceRulesList;

        public Validator(IEnumerable<ComplianceRule> rulesList)
        {
            mComplianceRulesList = new List<ComplianceRule>(rulesList);
        }

        /// <summary>
        /// validates a given <see cref="Instance"/> with given <see cref="ComplianceRule"/>'s.
        /// </summary>
        /// <param name="instance">The instance to be validated</param>
        /// <param name="rulesArray">An array of rule id to validated with</param>
        /// <returns>An instance validation result. check for <see cref="InstanceValidationResult.IsCompliant"/></returns>
        /// <exception cref="ArgumentException"></exception>
        public InstanceValidationResult Validate(Instance instance, string[] rulesArray)
        {
            InstanceValidationResult retStatus = InstanceValidationResult.Create(instance);

            // An instance of ComponentType.Any always gets an Unknown reason, even when its scan
            // error message is empty.
            if (instance.HostComponent.ComponentID == ComponentType.Any || string.IsNullOrEmpty(instance.ScanErrorMessage) == false)
            {
                retStatus.AddReason(ComplianceStatus.Unknown, instance.ScanErrorMessage);
            }

            // No rules are mandated for this component. No need to do any other validations
            if (rulesArray == null)
            {
                return retStatus;
            }

            foreach (string ruleID in rulesArray)
            {
                // hunt for the compliance rule in our rules list
                ComplianceRule complianceRule = mComplianceRulesList.Find(x => x.ID == ruleID);

                // this should only happen if there is a bug
                if (complianceRule == null)
                {
                    throw new ArgumentException(String.Format(Message.Exception_CannotFindComplianceRuleWithID, ruleID));
                }

                // validate instance against the rule
                ComplianceResult complianceResult = complianceRule.Apply(instance);

                if (complianceResult.Status != ComplianceStatus.Compliant)
                {
                    // if its non-complaint, add it to the list of reasons. Iterate through the list of rules to generate complete error report though.
                    Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "HostName: {0}, Rule ID {1}, Compliance status: {2}, Error Message: {3}",
                                        instance.HostMachine.HostName, ruleID, complianceResult.Status, complianceResult.ErrorMessage);

                    // Failing rules are all collected and the loop continues, so the report lists
                    // every failure.
                    retStatus.AddReason(ruleID, complianceResult.Status, complianceResult.ErrorMessage);
                    continue;
                }
                // If compliance status outcome is 0 (Rule is compliant to the given instance):
                else
                {
                    // When the environment has no Windows 10 VDA, rules R047, R048 and R049 on the
                    // matching PVS components are reported as failures even though they passed.
                    if (instance.HostComponent.ProductID == ProductType.PVS && Win10VDACount <= 0)
                    {
                        if (((instance.HostComponent.ComponentID == ComponentType.PVS_Console) && (ruleID == "R047")) ||
                            ((instance.HostComponent.ComponentID == ComponentType.PVS_TargetDevice) && (ruleID == "R048")) ||
                            ((instance.HostComponent.ComponentID == ComponentType.PVS_Server) && (ruleID == "R049")))
                        {
                            complianceResult.Status = ComplianceStatus.NonCompliant;
                            complianceResult.ErrorMessage = Message.Error_RequireWin10VDA;

                            Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "HostName: {0}, Rule ID {1}, Compliance status: {2}, Error Message: {3}",
                                                instance.HostMachine.HostName, ruleID, complianceResult.Status, complianceResult.ErrorMessage);

                            retStatus.AddReason(ruleID, complianceResult.Status, complianceResult.ErrorMessage);

                            continue;
                        }
                    }

                    // The first passing rule returns a fresh result, which discards any earlier
                    // reasons and skips the remaining rules.
                    return InstanceValidationResult.Create(instance);
                }
            }
            return retStatus;
        }
    }
}
