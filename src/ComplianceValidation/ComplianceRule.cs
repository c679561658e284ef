using System;

namespace Obrotro.LTSRAssistant.ComplianceValidation
{
    /// <summary>
    /// It can be used to get the instance is compliance with specific rule or not. Specific compliance rule can be created by inheriting this class and overriding <see cref="ComplianceRule.Apply"/> method.
    /// </summary>
    public abstract class ComplianceRule
    {
        /// <summary>
        /// Rule IDs are compared by exact, case-sensitive string equality when rules are looked up
        /// and checked for duplicates.
        /// </summary>
        public string ID;
        public string Description;

        /// <summary>
        /// To check whether a given rule ID has a valid format
        /// </summary>
        /// <param name="ruleID"></param>
        /// <returns></returns>
        public static bool IsValidRuleID(string ruleID)
        {
            // A valid ID is any non-empty string starting with an uppercase "R", for example
            // "R047"; nothing after the first character is checked.
            return !string.IsNullOrEmpty(ruleID) && ruleID.StartsWith("R", StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Validates whether the <paramref name="instance"/> is compliant according to the rules defined in the current class.
        /// </summary>
        /// <param name="instance"></param>
        /// <returns>The compliance result for <paramref name="instance"/>.</returns>
        public abstract ComplianceResult Apply(EnvironmentScanning.Instance instance);
    }
}
