/*
 * Declares a MachineScanner subtype that adds no members, so all its behaviour is inherited.
 */
using System.Security;
using System.Security.Cryptography.X509Certificates;

using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;


namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    public class RemoteMachineScanner : MachineScanner
    {
        /// <summary>
        /// Passes all three arguments unchanged to the base constructor.
        /// </summary>
        public RemoteMachineScanner(ProductType product, string machineAddress, bool useSSL)
            : base(product, machineAddress, useSSL)
        {
        }
    }
}
