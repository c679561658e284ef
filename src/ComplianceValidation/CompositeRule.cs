using System.Collections.Generic;
using Obrotro.LTSRAssistant.EnvironmentScanning;

namespace Obrotro.LTSRAssistant.ComplianceValidation
{
    /// <summary>
    /// Rule class for checking the compliance for a specific instance.
    /// </summary>
    public class CompositeRule : ComplianceRule
    {
        // Field
        private List<ComplianceRule> mComplianceRuleList;

        /// <summary>
        /// The list is stored by reference, not copied.
        /// </summary>
        public CompositeRule(List<ComplianceRule> complianceRuleList)
        {
            mComplianceRuleList = complianceRuleList;
        }

        /// <summary>
        /// Calls individula ValidationRules .Apply() method and returns the ComplianceStatus
        /// </summary>
        /// <param name="instance"></param>
        /// <exception cref="System.ArgumentException"></exception>
        /// <returns>The first result that is not compliant, otherwise the last result.</returns>
        public override ComplianceResult Apply(Instance instance)
        {
            // With an empty sub-rule list, this default result is returned unchanged.
            ComplianceResult complianceResult = new ComplianceResult();
            foreach (ComplianceRule rule in this.mComplianceRuleList)
            {
                // Sub-rules are applied in order and stop at the first result that is not
                // Compliant, so later sub-rules are not evaluated.
                complianceResult = rule.Apply(instance);
                if (complianceResult.Status != ComplianceStatus.Compliant)
                {
                    break;
                }
            }

            return complianceResult;
        }
    }
}
