namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Names used when setting up PowerShell sessions.
    /// </summary>
    public static class PSConstants
    {
        /// <summary>
        /// The broker's PowerShell module, imported before any Get-Broker* command runs.
        /// </summary>
        public const string BrokerSnapinPath = "Obrotro.Broker.Admin.V2";
    }
}
