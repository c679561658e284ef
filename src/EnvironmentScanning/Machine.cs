/*
 * Plain data holder for a scanned machine's host name, IPv4 address, and OS name and version
 * strings.
 */
namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    public sealed class Machine
    {
        public string HostName { get; set; }

        public string Ipv4Address { get; set; }

        public string OSName { get; set; }

        public string OSVersion { get; set; }
    }
}
