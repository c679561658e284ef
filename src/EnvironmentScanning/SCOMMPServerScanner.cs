/*
 * Scans one remote machine for the five SCOM management pack components. It runs a PowerShell
 * script taken from resources through Invoke-Command with Kerberos, and with SSL if it was
 * requested. Scan sets Running and returns at once with the IAsyncResult of a queued delegate;
 * that delegate starts the command, waits for it to end, and in finally sets Completed and deletes
 * the temporary script. Each output object goes to OnDataAdded, which adds five Instances to
 * mEnvironment under mResultLock, one per component, all sharing one Machine.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Reflection;
using Obrotro.LTSRAssistant.Utilities;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Properties;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    class SCOMMPServerScanner : MachineScanner
    {
        /// <summary>
        /// Keys are the property names read from each output object; the same Component object is
        /// shared by every Instance this scanner makes for that key.
        /// </summary>
        private Dictionary<string, Component> mapStringToComponent = new Dictionary<string, Component>
                                        {
                                            { "SCOMMPXSVersion", new Component(ComponentType.SCOMMPXS, ProductType.SCOMMPXS) },
                                            { "SCOMMPSTVersion", new Component(ComponentType.SCOMMPST, ProductType.SCOMMPST) },
                                            { "SCOMMPLSVersion", new Component(ComponentType.SCOMMPLS, ProductType.SCOMMPLS) },
                                            { "SCOMMPPVSVersion", new Component(ComponentType.SCOMMPPVS, ProductType.SCOMMPPVS) },
                                            { "SCOMMPXAXDVersion", new Component(ComponentType.SCOMMPXAXD, ProductType.SCOMMPXAXD) }
                                        };
        
        public SCOMMPServerScanner(ProductType product, string machineAddress, bool useSSL) : base(product, machineAddress, useSSL)
        {

        }

        public override IAsyncResult Scan()
        {
            // Running is set before the work is queued, so a caller sees it as soon as Scan
            // returns.
            State = ScannerState.Running;

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Starting SCOMMPServer scan of {0}", HostNameOrIpv4Address);

            // The delegate is invoked asynchronously with no callback and the scanner as its state
            // object.
            return new Action(() =>
            {
                try
                {
                    Init();

                    // The file name is kept in a field so finally can delete it whether or not the
                    // run succeeds.
                    mTempScriptFileName = CreateTemporaryPowerShellScriptFile(Resources.RemoteScanSOMMPServer);

                    // Builds the Invoke-Command call when the command runs; UseSSL is a switch, so
                    // it is added without a value.
                    Action<PowerShell> prepareHandler = ps =>
                    {
                        ps.AddCommand("Invoke-Command");
                        ps.AddParameter("ComputerName", HostNameOrIpv4Address);
                        ps.AddParameter("FilePath", mTempScriptFileName);
                        ps.AddParameter("Authentication", "Kerberos");
                        if (mUseSSL)
                        {
                            ps.AddParameter("UseSSL");
                        }
                    };

                    // Handlers are attached before the run starts so no output is missed.
                    mPSCommand.OnDataAdded += OnDataAdded;
                    mPSCommand.OnCompletion += OnCompletion;
                    mPSCommand.OnError += OnError;

                    PSAsyncResult = mPSCommand.BeginRunAsync(prepareHandler);
                    // The finally block runs only after EndRunAsync returns, so the script file
                    // stays on disk for the whole run.
                    mPSCommand.EndRunAsync(PSAsyncResult);
                }
                catch (InvalidOperationException ex)
                {
                    // InvalidOperationException is only recorded as a scan error; other exceptions
                    // are also traced with their details.
                    AddError(new ScanErrorRecord(ex.Message));
                }
                catch (Exception ex)
                {
                    AddError(new ScanErrorRecord(ex.Message));
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Caught exception during machine scan.", ex);
                }
                finally
                {
                    // Completed is set on both success and failure, so a waiting caller always
                    // sees the scan end.
                    State = ScannerState.Completed;

                    if (mTempScriptFileName != null)
                    {
                        FileUtilities.SafeDelete(mTempScriptFileName);
                        mTempScriptFileName = null;
                    }
                }

            }).BeginInvoke(null, this);
        }

        /// <summary>
        /// Wraps one component's result in an Instance and adds it to the environment; a name
        /// missing from the map throws InvalidOperationException.
        /// </summary>
        private void AddSingleEnvInstance(string componentName, Machine machine, Version version)
        {
            Component component = null;

            if (!StringToComponent(componentName, out component))
            {
                throw new InvalidOperationException(Message.Exception_InvalidLTSRComponentName);
            }

            // The Instance is added whatever version value is passed in.
            var instance = new Instance
            {
                HostMachine = machine,
                HostComponent = component,
                ComponentVersion = version
            };

            //Add to Environment.
            mEnvironment.InstanceList.Add(instance);

            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "{0} - {1} : {2}, OS - {3}", component.ComponentID, machine.HostName, version, machine.OSVersion);
        }

        /// <summary>
        /// Plain map lookup: false and a null component for an unknown name.
        /// </summary>
        private bool StringToComponent(string componentName, out Component component)
        {
            if (mapStringToComponent.ContainsKey(componentName))
            {
                component = mapStringToComponent[componentName];
                return true;
            }
            else
            {
                component = null;
                return false;
            }

        }

        private void OnDataAdded(PSObject psObject)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Event Handler entry for Remote Machine Scan results.");

            // A null object, or an environment that is not set, means this result is dropped.
            if ((psObject == null) || (mEnvironment == null))
                return;

            // All five instances from one output object are added while holding the lock.
            lock (mResultLock)
            {
                string hostName = PSHelper.GetSingleValue(psObject, "ComputerName");
                string domainName = PSHelper.GetSingleValue(psObject, "ComputerDomain");
                var ipAddresses = PSHelper.GetValueAsStringArray(psObject, "ComputerIPAddress");
                string osName = PSHelper.GetSingleValue(psObject, "OSName");
                string osVersion = PSHelper.GetSingleValue(psObject, "OSVersion");

                CtxVersion.TryParse(PSHelper.GetSingleValue(psObject, "SCOMMPXSVersion"), out var xsOmmpVersion);

                CtxVersion.TryParse(PSHelper.GetSingleValue(psObject, "SCOMMPSTVersion"), out var stOmmpVersion);

                CtxVersion.TryParse(PSHelper.GetSingleValue(psObject, "SCOMMPLSVersion"), out var lsOmmpVersion);

                CtxVersion.TryParse(PSHelper.GetSingleValue(psObject, "SCOMMPXAXDVersion"), out var xaxdOmmpVersion);

                CtxVersion.TryParse(PSHelper.GetSingleValue(psObject, "SCOMMPPVSVersion"), out var pvsOmmpVersion);

                // E.g. "srv01" with domain "corp.local" gives "srv01.corp.local", and an empty
                // domain leaves "srv01".
                string fullMachineName = hostName + (!string.IsNullOrEmpty(domainName) ? "." + domainName : "");
                // Only the first reported address is kept; none gives an empty string.
                var machine = new Machine
                {
                    HostName = fullMachineName,
                    Ipv4Address = (ipAddresses != null && ipAddresses.Length > 0) ? ipAddresses[0] : "",
                    OSName = osName,
                    OSVersion = osVersion
                };

                // Five instances per output object, in the order XS, ST, LS, PVS, XAXD, all
                // sharing this Machine.
                AddSingleEnvInstance("SCOMMPXSVersion", machine, xsOmmpVersion);
                AddSingleEnvInstance("SCOMMPSTVersion", machine, stOmmpVersion);
                AddSingleEnvInstance("SCOMMPLSVersion", machine, lsOmmpVersion);
                AddSingleEnvInstance("SCOMMPPVSVersion", machine, pvsOmmpVersion);
                AddSingleEnvInstance("SCOMMPXAXDVersion", machine, xaxdOmmpVersion);
            }
        }
    }
}
