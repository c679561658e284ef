namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    /// <summary>
    /// Provides a proper way to notify the UI layer that the scanner has been changed
    /// e.g. started, completed
    /// </summary>
    /// <param name="scanner"></param>
    public delegate void ScannerStateChangedEventHandler(Scanner scanner);
}
