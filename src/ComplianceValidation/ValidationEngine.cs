using Obrotro.LTSRAssistant.EnvironmentScanning;

namespace Obrotro.LTSRAssistant.ComplianceValidation
{
    /// <summary>
    /// Class thats identify the <see cref="ComponentRuleParams"/> that are relevant for an environment(and its instances contained within element)
    /// and pass it to <see cref="Validator"/> to validate it.
    /// </summary>
    public class ValidationEngine
    {
        private Validator mValidator = null;
        private ComplianceRulesConfiguration mComplianceRulesConfiguration = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationEngine"/> class.
        /// </summary>
        /// <param name="validator">The validator to use for validation.</param>
        /// <param name="complianceRulesConfiguration">The <see cref="ComplianceRulesConfiguration"/> to validate with</param>
        public ValidationEngine(Validator validator, ComplianceRulesConfiguration complianceRulesConfiguration)
        {
            mValidator = validator;
            mComplianceRulesConfiguration = complianceRulesConfiguration;
        }

        /// <summary>
        /// Validate <see cref="GalretiaEnvironment"/> with <see cref="ComponentRuleParams"/> from currently
        /// configured <see cref="ComplianceRulesConfiguration"/>.
        /// </summary>
        /// <param name="environment">The environment to validate</param>
        /// <returns>A <see cref="EnvironmentValidationResult"/> object that summarizes the details of validation</returns>
        public EnvironmentValidationResult Validate(CtxEnvironment environment)
        {
            // The Windows 10 VDA count is copied into the shared validator, so each Validate call
            // overwrites the previous environment's value.
            mValidator.Win10VDACount = environment.Win10VDACount;
            EnvironmentValidationResult result = new EnvironmentValidationResult(environment, mComplianceRulesConfiguration);
            foreach (Instance instance in environment.InstanceList)
            {
                // Only the first entry for a component type is used if several exist.
                ComponentRuleParams ruleParams =
                    mComplianceRulesConfiguration.ComponentRuleParamsList.Find(
                        x => (x.ComponentID == instance.HostComponent.ComponentID));
                InstanceValidationResult validationResult = null;
                if (ruleParams == null)
                {
                    // Instances with no configured rules are still validated, so they can get the
                    // Unknown scan-error reason.
                    validationResult = mValidator.Validate(instance, null);
                }
                else
                {
                    validationResult = mValidator.Validate(instance, ruleParams.RulesArray);
                }
                result.AddInstanceValidationResult(validationResult);
            }
            return result;
        }
    }
}
