/*
 * Collects compliance outcomes at two levels. An InstanceValidationResult gathers one scanned
 * instance's status, its newline-joined error text and its failed rule IDs. An
 * EnvironmentValidationResult gathers those per-instance results for a whole environment and
 * renders them as a plain-text or HTML report. IsCompliant on the environment reflects each
 * result's Status as it stands when that result is added, not any later change. Both classes guard
 * their mutations with their own private lock object.
 */
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.LTSRAssistant.ComplianceValidation {

    /// <summary>
    /// Plain holder pairing a status with its message text.
    /// </summary>
    public class ComplianceResult
    {
        public ComplianceStatus Status { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Accumulates the verdict for one instance. The first status recorded sticks, except that
    /// NonCompliant can be lowered to Unknown, and every non-empty message is kept.
    /// </summary>
    public class InstanceValidationResult
    {
        /// <summary>
        /// Instances are built only through Create; ErrorMessage starts as an empty string so the
        /// IsNullOrEmpty checks in AddReason treat it as having no message yet.
        /// </summary>
        private InstanceValidationResult(EnvironmentScanning.Instance instance)
        {
            Instance = instance;
            ErrorMessage = String.Empty;
            mNonComplianceRules = new List<string>();
        }

        public static InstanceValidationResult Create(EnvironmentScanning.Instance instance)
        {
            return new InstanceValidationResult(instance);
        }

        /// <summary>
        /// Add the validation result.
        /// </summary>
        /// <param name="ruleID">
        /// Specify the rule ID.
        /// </param>
        /// <param name="status">
        /// Specify the compliance status.
        /// </param>
        /// <param name="errorMessage">
        /// Specify the error message.
        /// </param>
        public void AddReason(String ruleID, ComplianceStatus status, String errorMessage)
        {
            lock (mResultLock)
            {
                // Goes through the Status setter, so this takes effect only the first time or when
                // moving NonCompliant to Unknown; a later Compliant cannot overwrite an earlier
                // NonCompliant.
                Status = status;

                // For a VDA with an Unknown status and no message yet, the machine's
                // RegistrationState extra info, if present, becomes the first message line, so the
                // caller's message follows it, e.g. "VDA Registration State: <state>\n<message>".
                if (status == ComplianceStatus.Unknown && Instance.HostComponent.ProductID == ProductType.Vda && String.IsNullOrEmpty(ErrorMessage))
                {
                    string registrationState;
                    Instance.GetExtraInfo("RegistrationState", out registrationState);
                    if (!string.IsNullOrEmpty(registrationState))
                    {
                        ErrorMessage = "VDA Registration State: " + registrationState;
                    }
                }
                
                // When adding new message, append the result message.
                if (!String.IsNullOrEmpty(ErrorMessage) && !String.IsNullOrEmpty(errorMessage))
                {
                    // Messages are joined with a newline: existing "A" plus new "B" gives "A\nB";
                    // an empty or null new message leaves the text unchanged.
                    ErrorMessage += MultiErrorCsvDelimeter;
                    ErrorMessage += errorMessage;
                }

                // Or only save the new message. 
                else if (!String.IsNullOrEmpty(errorMessage))
                {
                    ErrorMessage = errorMessage;
                }

                // If rule is valid, add the rule to the list.
                if (ComplianceRule.IsValidRuleID(ruleID))
                {
                    // Only rule IDs that pass IsValidRuleID are recorded, and repeats are not
                    // filtered, so the same ID can appear twice.
                    mNonComplianceRules.Add(ruleID);
                }
                else
                {
                    // By this point the status and message have already been applied; the setter
                    // lets this Unknown take effect only over the default or a NonCompliant
                    // status, and the rejected rule ID is not recorded.
                    Status = ComplianceStatus.Unknown;
                    throw new ArgumentException(string.Format(Message.Exception_InvalidComplianceRule, ruleID));
                }
            }
        }

        /// <summary>
        /// Same merging of status and message as the rule-based overload, but without the VDA
        /// registration prefix and without recording a rule ID.
        /// </summary>
        public void AddReason(ComplianceStatus status, string errorMessage)
        {
            lock (mResultLock)
            {
                Status = status;
                if ((!String.IsNullOrEmpty(ErrorMessage)) && (!String.IsNullOrEmpty(errorMessage)))
                {
                    ErrorMessage += MultiErrorCsvDelimeter;
                    ErrorMessage += errorMessage;
                }
                else
                {
                    if (!String.IsNullOrEmpty(errorMessage))
                    {
                        ErrorMessage = errorMessage;
                    }    
                }
            }
        }

        public IEnumerable<string> GetNonComplianceRules()
        {
            // Returns the internal list itself, so callers see later additions; the lock is not
            // taken here.
            return mNonComplianceRules;
        }

        public ComplianceStatus Status
        {
            get
            {
                return mStatus;
            }
            private set
            {
                // Assignment happens only when the value differs and either nothing has been set
                // yet (the current value is the enum's default) or the change is NonCompliant to
                // Unknown; every other transition is silently ignored.
                if (value != mStatus && (mStatus == default(ComplianceStatus) || (mStatus == ComplianceStatus.NonCompliant && value == ComplianceStatus.Unknown)))
                    mStatus = value;
            }
        }

        public EnvironmentScanning.Instance Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string ErrorMessage
        {
            get;
            private set;
        }

        private readonly object mResultLock = new object();
        private ComplianceStatus mStatus;
        /// <summary>
        /// Separator between accumulated messages; since ToString prints ErrorMessage as the last
        /// column, extra messages start on new lines in the report.
        /// </summary>
        private const String MultiErrorCsvDelimeter = "\n";
        private List<string> mNonComplianceRules;

    }

    public class EnvironmentValidationResult
    {
        public bool IsCompliant
        {
            get;
            private set;
        }

        public CtxEnvironment Environment
        {
            get;
            private set;
        }

        public ComplianceRulesConfiguration ComplianceRulesConfiguration
        {
            get;
            private set;
        }

        public List<InstanceValidationResult> InstanceValidationResults
        {
            get
            {
                return mInstanceValidationResults;
            }
        }

        public EnvironmentValidationResult(CtxEnvironment environment, ComplianceRulesConfiguration configuration)
        {
            Environment = environment;
            ComplianceRulesConfiguration = configuration;
            // Starts compliant; AddInstanceValidationResult can only turn this false, never back.
            IsCompliant = true;
            mInstanceValidationResults = new List<InstanceValidationResult>();
        }

        public void AddInstanceValidationResult(InstanceValidationResult result)
        {
            lock (mResultLock)
            {
                mInstanceValidationResults.Add(result);
                // Status is read once here, so a result changed after being added does not affect
                // IsCompliant; Unknown results leave it true.
                if (IsCompliant && result.Status == ComplianceStatus.NonCompliant)
                {
                    IsCompliant = false;
                }
            }
        }

        public IEnumerable<InstanceValidationResult> GetInstanceValidationResults()
        {
            // Returns the same list as InstanceValidationResults, not a copy.
            return mInstanceValidationResults;
        }

        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

            // The header depends on the environment type: site name and controller address for a
            // SiteEnvironment, otherwise the environment is treated as a SingleMachineEnvironment.
            SiteEnvironment siteEnvironment = Environment as SiteEnvironment;
            if (siteEnvironment != null)
            {
                stringBuilder.AppendFormat("Site Name: {0}", siteEnvironment.SiteName);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("ControllerAddress: {0}", siteEnvironment.ControllerAddress);
                stringBuilder.AppendLine();
            }
            else
            {
                SingleMachineEnvironment singleMachineEnvironment = Environment as SingleMachineEnvironment;
                stringBuilder.AppendFormat("Machine Address: {0}", singleMachineEnvironment.HostNameOrIpv4Address);
                stringBuilder.AppendLine();
            }
            stringBuilder.AppendFormat("Total Machine: {0}", mInstanceValidationResults.Count);
            stringBuilder.AppendLine();
            // Each status bucket is counted separately, so a result with any other status counts
            // in Total Machine but in no bucket.
            stringBuilder.AppendFormat("NonCompliant Machines: {0}", mInstanceValidationResults.Count(x => x.Status == ComplianceStatus.NonCompliant));
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("Compliant Machines:    {0}", mInstanceValidationResults.Count(x => x.Status == ComplianceStatus.Compliant));
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("Unvalidated Machines:  {0}", mInstanceValidationResults.Count(x => x.Status == ComplianceStatus.Unknown));
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();

            stringBuilder.AppendLine("NonCompliant Machines:");
            stringBuilder.AppendLine();
            // Negative alignment left-justifies each column to a fixed width, e.g. a 3-character
            // component ID is padded to 18 characters; longer values are not cut and push later
            // columns right.
            stringBuilder.AppendFormat("{0,-18} {1,-42} {2,-18} {3,-17} {4,-45} {5}", "Component", "Host Name", "IP Address", "ComponentVersion",
                "Operating System", "ErrorMessage");
            stringBuilder.AppendLine();
            foreach (InstanceValidationResult result in mInstanceValidationResults.FindAll(x => x.Status == ComplianceStatus.NonCompliant))
            {
                stringBuilder.AppendFormat("{0,-18} {1,-42} {2,-18} {3,-17} {4,-45} {5}",
                    result.Instance.HostComponent.ComponentID, result.Instance.HostMachine.HostName,
                    result.Instance.HostMachine.Ipv4Address, result.Instance.ComponentVersion,
                    result.Instance.HostMachine.OSName, result.ErrorMessage);
                stringBuilder.AppendLine();
            }

            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Compliant Machines:");
            stringBuilder.AppendLine();
            // The Compliant table has no ErrorMessage column, so any message text on compliant
            // results is not printed.
            stringBuilder.AppendFormat("{0,-18} {1,-42} {2,-18} {3,-17} {4,-45}", "Component", "Host Name", "IP Address", "ComponentVersion", "Operating System");
            stringBuilder.AppendLine();
            foreach (InstanceValidationResult result in mInstanceValidationResults.FindAll(x => x.Status == ComplianceStatus.Compliant))
            {
                stringBuilder.AppendFormat("{0,-18} {1,-42} {2,-18} {3,-17} {4,-45}",
                    result.Instance.HostComponent.ComponentID, result.Instance.HostMachine.HostName,
                    result.Instance.HostMachine.Ipv4Address, result.Instance.ComponentVersion, result.Instance.HostMachine.OSName);
                stringBuilder.AppendLine();
            }
            
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Unvalidated Machines:");
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("{0,-18} {1,-42} {2,-18} {3,-17} {4,-45} {5}", "Component", "Host Name", "IP Address", "ComponentVersion",
                "Operating System", "ErrorMessage");
            stringBuilder.AppendLine();
            foreach (InstanceValidationResult result in mInstanceValidationResults.FindAll(x => x.Status == ComplianceStatus.Unknown))
            {
                stringBuilder.AppendFormat("{0,-18} {1,-42} {2,-18} {3,-17} {4,-45} {5}",
                    result.Instance.HostComponent.ComponentID, result.Instance.HostMachine.HostName,
                    result.Instance.HostMachine.Ipv4Address, result.Instance.ComponentVersion, 
                    result.Instance.HostMachine.OSName, result.ErrorMessage);
                stringBuilder.AppendLine();
            }

            return stringBuilder.ToString();
        }

        public string ToHtml()
        {
            System.Text.StringBuilder html = new System.Text.StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<body>");
            // The pre element keeps the text report's fixed-width columns and line breaks when
            // shown in a browser.
            html.AppendLine("<pre>");

            // The report text is HTML-encoded, so markup characters in host names or messages show
            // as text.
            html.Append(System.Net.WebUtility.HtmlEncode(ToString()));

            html.AppendLine("</pre>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");
            return html.ToString();
        }

        #region Private Members

        private readonly object mResultLock = new object();
        private List<InstanceValidationResult> mInstanceValidationResults;

        #endregion
    }
}
