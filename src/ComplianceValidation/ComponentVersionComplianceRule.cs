using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.ComplianceValidation
{
    /// <summary>
    /// Rule class for checking the component compliance for a specific component.
    /// </summary>
    public class ComponentVersionComplianceRule : ComplianceRule
    {
        // Property
        public EnvironmentScanning.Component HostComponent { get; set; }
        // Property
        public VersionRange ComponentVersionRange { get; set; }

        // Field
        private List<Version> mComponentVersionExclusionList;

        /// <summary>
        /// The exclusion versions are copied into a new list, so later changes to the caller's
        /// sequence do not affect the rule.
        /// </summary>
        public ComponentVersionComplianceRule(IEnumerable<Version> componentVersionExclusionList)
        {
            mComponentVersionExclusionList = new List<Version>(componentVersionExclusionList);
        }

        /// <summary>
        /// Validates whether the component provided is compliant according to the rules defined in the <see cref="ComponentVersionComplianceRule"/>.
        /// </summary>
        /// <param name="instance"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <returns>The compliance result for the component of the instance.</returns>
        public override ComplianceResult Apply(EnvironmentScanning.Instance instance)
        {
            ComplianceResult complianceResult = new ComplianceResult();

            // Components are compared by reference here, so an instance only passes if it holds
            // the same Component object as the rule.
            if (instance.HostComponent != this.HostComponent)
            {
                // this should only happen by bug or unsupported case occurrence
                throw new ArgumentException(String.Format(LTSRAssistant.Messages.Message.Exception_CannotApplyComplianceRuleToInstance, ID,
                    instance.HostComponent.ComponentID, instance.HostComponent.ProductID));
            }

            // A missing component version gives Unknown rather than NonCompliant, and no rule ID
            // is put in the message.
            if (instance.ComponentVersion == null)
            {
                complianceResult.Status = ComplianceStatus.Unknown;
                complianceResult.ErrorMessage = Message.Error_ComponentVersionNotFound;
            }
            else
            {
                // The range check comes first; exclusions only matter for versions inside the
                // range.
                bool rangeContainsComponentVersion = ComponentVersionRange.Contains(instance.ComponentVersion);
                if (rangeContainsComponentVersion)
                {
                    // check whether the current component version is excluded from version range
                    CtxVersionComparer comparer = new CtxVersionComparer();
                    // Exclusion matching uses CtxVersionComparer instead of default Version
                    // equality.
                    bool versionsIsExcluded = this.mComponentVersionExclusionList.Contains(instance.ComponentVersion, comparer);
                    if (versionsIsExcluded)
                    {
                        complianceResult.Status = ComplianceStatus.NonCompliant;
                        // Non-compliant messages are prefixed with the rule ID, for example "R012:
                        // <message>".
                        complianceResult.ErrorMessage = String.Format("{0}: {1}", this.ID, Message.Error_ComponentVersionLTSRExcluded);
                    }
                    else
                    {
                        complianceResult.Status = ComplianceStatus.Compliant;
                    }
                }
                else
                {
                    complianceResult.Status = ComplianceStatus.NonCompliant;
                    complianceResult.ErrorMessage = String.Format("{0}: {1}", this.ID, Message.Error_ComponentVersionNotCompliant);
                }
            }

            return complianceResult;
        }
    }
}
