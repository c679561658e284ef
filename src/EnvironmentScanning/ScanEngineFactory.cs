namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    /// <summary>
    /// Factory for ScanEngine
    /// </summary>
    public class ScanEngineFactory
    {
        /// <summary>
        /// Create ScanEngine
        /// </summary>
        /// <returns>ScanEngine instance</returns>
        public ScanEngine Create()
        {
            return new ScanEngine();
        }
    }
}
