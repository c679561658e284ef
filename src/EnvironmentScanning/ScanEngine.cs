namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    using System;
    using System.Collections.Generic;
    using System.Management.Automation;
    using Obrotro.LTSRAssistant.Utilities;

    /// <summary>
    /// Scan Engine for LTSR Assistant
    /// Pertinent methods for populating the LTSR Environment model and launching scans.
    /// </summary>
    public class ScanEngine
    {
        /// <summary>
        /// ScanSite
        /// Starts the scanners for the controller, the XenServer machines and the remote machines.
        /// </summary>
        /// <param name="controllerAddress">address of the delivery controller</param>
        /// <param name="remoteMachines">remote machines given FQDN or IP</param>
        /// <param name="xenServerMachines">XenServer machines given FQDN or IP</param>
        /// <param name="useSSL">Whether UseSSL flag should be passed for windows machines</param>
        /// <param name="scannerStateChangedEventHandler">delegate method to handle scanner state changes</param>
        /// <returns>List of IAsyncResult objects with one for each machine</returns>
        public IAsyncResult[] ScanSite(string controllerAddress, Dictionary<ProductType, List<string>> remoteMachines, List<KeyValuePair<string, PSCredential>> xenServerMachines, bool useSSL, ScannerStateChangedEventHandler scannerStateChangedEventHandler)
        {
            // Every scan is started without waiting, so the machines are scanned concurrently and
            // the caller waits on the returned results.
            IAsyncResult ar = null;
            List<IAsyncResult> arList = new List<IAsyncResult>();
            ScannerFactory factory = new ScannerFactory();

            // Scan controller and VDA of controller machine
            Scanner dcScanner = factory.Create(ProductType.DeliveryController, controllerAddress, useSSL);
            dcScanner.ScannerStateChangedEvent += scannerStateChangedEventHandler;
            ar = dcScanner.Scan();
            arList.Add(ar);

            // The controller machine is also scanned as a desktop agent host. useSSL is not passed
            // here because the factory's Vda scanner takes no SSL flag.
            Scanner vdaScanner = factory.Create(ProductType.Vda, controllerAddress, false);
            vdaScanner.ScannerStateChangedEvent += scannerStateChangedEventHandler;
            ar = vdaScanner.Scan();
            arList.Add(ar);

            // Scan all XenServer Machines
            if (null != xenServerMachines)
            {
                foreach (KeyValuePair<string, PSCredential> pair in xenServerMachines)
                {
                    // Each host is scanned with its own credential, not through the factory.
                    XenServerScanner xenServerScanner = new XenServerScanner(pair.Key, pair.Value);
                    xenServerScanner.ScannerStateChangedEvent += scannerStateChangedEventHandler;
                    ar = xenServerScanner.Scan();
                    arList.Add(ar);
                }
            }

            // Scan the remaining machines given FQDN or IP
            if (null != remoteMachines)
            {
                foreach (KeyValuePair<ProductType, List<string>> pair in remoteMachines)
                {
                    // Hosts listed under XenServer in this dictionary are skipped; they are
                    // scanned only through the credentialed list above.
                    if (!pair.Key.Equals(ProductType.XenServer))
                    {
                        foreach (string machine in pair.Value)
                        {
                            Scanner scanner = factory.Create(pair.Key, machine, useSSL);
                            scanner.ScannerStateChangedEvent += scannerStateChangedEventHandler;
                            ar = scanner.Scan();
                            arList.Add(ar);
                        }
                    }
                }
            }

            return arList.ToArray();
        }

        /// <summary>
        /// Scans the local machine and Producttype Any
        /// </summary>
        /// <param name="useSSL">Whether to set UseSSL flag when while invoking Powershell scripts</param>
        /// <param name="scannerStateChangedEventHandler">delegate method to handle scanner state changes</param>
        /// <returns>returns Iasyncresult object</returns>
        public IAsyncResult ScanLocalMachine(bool useSSL, ScannerStateChangedEventHandler scannerStateChangedEventHandler)
        {
            ScannerFactory factory = new ScannerFactory();
            // A null address makes the factory return a local scanner, so ProductType.Any does not
            // hit the error for remote addresses.
            Scanner localscanner = factory.Create(ProductType.Any, null, useSSL);
            localscanner.ScannerStateChangedEvent += scannerStateChangedEventHandler;
            return localscanner.Scan();
        }
    }
}
