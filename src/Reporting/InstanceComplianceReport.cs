using System.Collections.Generic;
using Obrotro.LTSRAssistant.ComplianceValidation;
using Obrotro.LTSRAssistant.EnvironmentScanning;

namespace Obrotro.LTSRAssistant.Reporting
{
    /// <summary>
    /// Per-instance result; both package lists are null when no update matrix applied or a rule
    /// cleared them.
    /// </summary>
    public class InstanceComplianceReport
    {
        public Instance Instance { get; set; }

        public InstanceComplianceReport()
        {

        }

        /// <summary>
        /// Compliance Status
        /// </summary>
        public ComplianceStatus Status { get; set; }

        /// <summary>
        ///  List of all non-compliance rules inside a group
        /// </summary>
        public List<string> NonComplianceRules { get; set; }

        /// <summary>
        /// List of all required packages from update matrix
        /// </summary>
        public List<string> RequiredPackages { get; set; }

        /// <summary>
        /// List of all recommended packages from update matrix
        /// </summary>
        public List<string> RecommendedPackages { get; set; }

        /// <summary>
        /// Copied from the validation result; may be null.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
