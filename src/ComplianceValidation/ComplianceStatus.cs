namespace Obrotro.LTSRAssistant.ComplianceValidation
{
    /// <summary>
    /// Defines compliance status.
    /// </summary>
    public enum ComplianceStatus
    {
        /// <summary>
        /// This mirrors ComplianceStatusType in the reporting objects, with the same names in the
        /// same order.
        /// </summary>
        Compliant,
        NonCompliant,
        Unknown
    }
}
