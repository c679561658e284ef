namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    /// <summary>
    /// Enumerates the different types of scanners we have.
    /// </summary>
    public enum ScannerType
    {
        /// <summary>
        /// ScannerType identifies the kind of target a scanner inspects.
        /// </summary>
        Controller,           // Delivery Controller (Formerly DDC)
        VDA,                  // Virtual Desktop Agent
        RemoteMachine,        // Machine that is not local, run from Consoles
        LocalMachine          // Local
    }

    /// <summary>
    /// Enumerates the different states of a scanner
    /// </summary>
    public enum ScannerState
    {
        Ready,                // Scanner is in Ready position
        Running,              // Scanner is currently running
        /// <summary>
        /// A scanner moves from Ready to Running to Completed, and a completed scanner cannot be
        /// run again.
        /// </summary>
        Completed             // Scanner has already been executed, re-run not allowed
    }
}
