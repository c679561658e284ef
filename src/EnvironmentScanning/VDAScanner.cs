using System;
using System.Management.Automation;
using System.Reflection;
using System.Threading;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.Common;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Utilities;
using static Obrotro.LTSRAssistant.Utilities.PSHelper;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    /// <summary>
    /// Scanner to find the machine name, type and version of all VDAs.
    /// </summary>
    public class VDAScanner : Scanner
    {
        /// <summary>
        /// Shared by every VDAScanner instance, so result handlers of concurrent scanners add to
        /// their environment lists one at a time.
        /// </summary>
        private static readonly object mResultLock = new object();

        private CtxPSCommand mPSCommand;
        /// <summary>
        /// Holds the count of the nubmer of records to be skipped from fetching next time.
        /// </summary>
        private int mSkipCount;
        /// <summary>
        /// Holds the number of records fetched in the current call. To be used to determine
        /// whether or not to run the scanner scipt again, as the current script fetches only
        /// MaxRecordCountToFetch at a time.
        /// </summary>
        private int mVdaFound;

        /// <summary>
        /// Page size for each Get-BrokerMachine call; the skip offset grows by this amount after
        /// every page.
        /// </summary>
        private const int MaxRecordCountToFetch = 1000;

        /// <summary>
        /// Constructor to Initialize Scanner with the machine IP address to be scanned.
        /// </summary>
        /// <param name="machineAddress"></param>
        public VDAScanner(string machineAddress) : base(ProductType.Vda, machineAddress)
        {
            // Each scanner owns its own command object; the event handlers attached in Scan stay
            // on it for the scanner's lifetime.
            mPSCommand = new CtxPSCommand();
        }

        /// <summary>
        /// Helper method to load the powershell snapin and remote connect to the Machine
        /// </summary>
        private void Init()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Initializing PSCommand for VDA Scanner.");

            // Both failures here throw InvalidOperationException, which the scan body catches and
            // records as a scan error without logging an exception trace.
            if (!mPSCommand.Initialize())
            {
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Could not initialize runspace configuration");
                throw new InvalidOperationException(Message.Exception_PowerShellRunspaceInitializationFailed);
            }
            
            // Import snap-in
            if (!mPSCommand.AddModule(PSConstants.BrokerSnapinPath))
            {
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Could not add snapin module");
                throw new InvalidOperationException(string.Format(Message.Exception_PowerShellAddModuleFailed,
                    "Obrotro.Broker.Admin.V2"));
            }
        }

        /// <summary>
        /// Overriden (virtual) Scan method to perform VDA Scan logic.
        /// </summary>
        /// <returns>IAsync interface</returns>
        public override IAsyncResult Scan()
        {
            // State is set before the work is queued, so callers polling State see Running as soon
            // as Scan returns.
            State = ScannerState.Running;
            // The scan target is always the service's SDK admin address, replacing the address
            // passed to the constructor.
            HostNameOrIpv4Address = LTSRAssistantService.Instance.SDKAdminAddress;

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Starting VDA scan of {0}", HostNameOrIpv4Address);

            // Invoke the scan particulars within a thread
            return (new Action(() =>
            {
                try
                {

                    // Do the initialization
                    Init();

                    // Create script block to execute
                    // Each time we fetch MaxRecordCountToFetch only and the value of skip count is incremented 
                    // by that much. This is to bypass the failure that happens for fetching large number of records in server 
                    // and the server proactively drops the connection.

                    Action<System.Management.Automation.PowerShell> scriptBlockAction = ps =>
                    {
                        // This string is only logged; the command actually run is built with
                        // AddCommand and AddParameter below, so editing it changes nothing that
                        // runs.
                        string psCommand = string.Format(
                            "Get-BrokerMachine -AdminAddress {0} -MaxRecordCount {1} -Skip {2} | " +
                            "Select DNSName, AgentVersion, OSType, OSVersion, IPAddress, " +
                            "RegistrationState, SessionSupport, InMaintenanceMode",
                            this.HostNameOrIpv4Address, MaxRecordCountToFetch, mSkipCount);
                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Command: " + psCommand);
                        ps.AddCommand("Get-BrokerMachine")
                            .AddParameter("AdminAddress", this.HostNameOrIpv4Address)
                            .AddParameter("MaxRecordCount", MaxRecordCountToFetch)
                            .AddParameter("Skip", mSkipCount)
                            .AddCommand("Select-Object")
                            .AddParameter("Property", new[] { "DNSName", "AgentVersion", "OSType", "OSVersion", "IPAddress",
                                "RegistrationState", "SessionSupport", "InMaintenanceMode" });
                    };

                    
                    // Handlers are attached once before the paging loop, not per page, so each
                    // record raises OnDataAdded exactly once.
                    mPSCommand.OnDataAdded += OnDataAdded;
                    mPSCommand.OnCompletion += OnCompletion;
                    mPSCommand.OnError += OnError;
                    // Paging ends on the first page that yields no records. For example, 2,300
                    // machines give pages of 1000, 1000, 300 and 0, so the command runs four times
                    // with Skip values 0, 1000, 2000 and 3000.
                    do
                    {
                        // reset the vda found count.
                        Interlocked.Exchange(ref mVdaFound, 0);

                        // run the command in Async mode and wait till its completion
                        PSAsyncResult = mPSCommand.BeginRunAsync(scriptBlockAction);
                        // Blocks until this page finishes, so mVdaFound holds the complete count
                        // for the page when the loop condition reads it.
                        mPSCommand.EndRunAsync(PSAsyncResult);

                        // Toggle to next iteration by skipping number to be previously fetched.
                        Interlocked.Add(ref mSkipCount, MaxRecordCountToFetch);

                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Vda Found in this run: {0}", mVdaFound);
                    
                    } while (mVdaFound > 0);
                    
                }
                catch (InvalidOperationException ioe)
                {
                    // InvalidOperationException carries a user-facing message from Init, so only
                    // the message is recorded and no exception trace is written.
                    AddError(new ScanErrorRecord(ioe.Message));
                }
                catch (Exception ex)
                {
                    AddError(new ScanErrorRecord(ex.Message));

                    Logger.TraceException(MethodBase.GetCurrentMethod().Name,
                        "Caught exception during VDA scan: {0}", ex);
                }
                finally
                {
                    // Completed is set whether the scan succeeds or fails, so a waiter on State
                    // always ends.
                    State = ScannerState.Completed;
                }
            })).BeginInvoke(null /*callback*/, this /*async state*/);
        }

        /// <summary>
        /// On Completion callback from GalretiaPSCommand
        /// </summary>
        private void OnCompletion()
        {
            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "VDA PowerShell script execution is completed.");
        }

        /// <summary>
        /// On Data Added callback from GalretiaPSCommand
        /// </summary>
        /// <param name="psObject">Data Object obtained from the PowerShell</param>
        private void OnDataAdded(PSObject psObject)
        {
            // Counted before the null checks, so a null record still keeps paging going.
            Interlocked.Increment(ref mVdaFound);
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Event Handler entry for VDA Scan results.");

            // Records that arrive before mEnvironment is set are counted but dropped.
            if(psObject != null && mEnvironment != null)
            {
                lock (mResultLock)
                {
                    Version agentVersion = null;
                    // A parse failure leaves agentVersion null, and the instance is still added
                    // without a version.
                    CtxVersion.TryParse(GetSingleValue(psObject, "AgentVersion"),
                        out agentVersion);

                    var machine = new Machine
                    {
                        HostName = GetSingleValue(psObject, "DNSName"),
                        Ipv4Address = GetSingleValue(psObject, "IPAddress"),
                        OSName = GetSingleValue(psObject, "OSType"),
                        OSVersion = GetSingleValue(psObject, "OSVersion"),
                        //No support for CPU ID
                    };

                    var registrationState = GetSingleValue(psObject, "RegistrationState");
                    var sessionSupport = GetSingleValue(psObject, "SessionSupport");
                    var inMaintenanceMode = GetSingleValue(psObject, "InMaintenanceMode");

                    ComponentType vdaType;
                    // Order matters: a Linux match wins over multi-session, and multi-session wins
                    // over the Windows 10 name check. OSName must not be null here, or Contains
                    // throws and the scan stops through the outer catch.
                    if (machine.OSName.Contains(LTSRConstants.LinuxOSNameKeyword) ||
                        machine.OSName.Contains(LTSRConstants.UbuntuOSNameKeywordDebian) ||
                        machine.OSName.Contains(LTSRConstants.UbuntuOSNameKeywordUbuntu))
                    {
                        vdaType = ComponentType.LinuxVDA;
                    }
                    else if( IsTSVda(sessionSupport))
                    {
                        vdaType = ComponentType.BrokerAgentTS;
                    }
                    else if (machine.OSName.Contains(LTSRConstants.Win10OSName))
                    {
                        vdaType = ComponentType.BrokerAgentWS10;
                    }
                    else
                    {
                        vdaType = ComponentType.BrokerAgentWS;
                    }

                    // The product type comes from the base constructor, which sets it to
                    // ProductType.Vda.
                    var component = new Component { ProductID = this.ProductType, ComponentID = vdaType };
                    
                    var instance = new Instance
                    {
                        HostMachine = machine,
                        HostComponent = component,
                        ComponentVersion = agentVersion
                    };

                    // Raw broker values are kept as strings with no parsing; an empty or missing
                    // value is stored unchanged.
                    instance.AddExtraInfo("RegistrationState", registrationState);
                    instance.AddExtraInfo("SessionSupport", sessionSupport);
                    instance.AddExtraInfo("InMaintenanceMode", inMaintenanceMode);

                    this.mEnvironment.InstanceList.Add(instance);
                    Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "{0} - {1} : {2}, OS - {3} {4} {5} {6}", 
                        component.ComponentID, machine.HostName, agentVersion, machine.OSVersion, 
                        registrationState, sessionSupport, inMaintenanceMode);
                }
            }
        }

        /// <summary>
        /// On Error callback from GalretiaPSCommand
        /// </summary>
        /// <param name="errorRecord">Error Object obtained from the PowerShell</param>
        private void OnError(ErrorRecord errorRecord)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name,
                "Event Handler entry for VDA Scan errors.");

            if (errorRecord != null)
            {
                AddError(new ScanErrorRecord(errorRecord));
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "VDA: Error - {0}", errorRecord);
            }
        }
        
        /// <summary>
        /// Logic verifying whether VDA is an MSI TS VDA using the session support parameter
        /// </summary>
        private static bool IsTSVda( string sessionSupport)
        {
            bool isTSVda = false;
            // Matches "MultiSession" ignoring case under the current culture; null, empty or any
            // other value counts as single-session.
            if(!String.IsNullOrEmpty(sessionSupport) && 
                String.Compare( "MultiSession", sessionSupport, StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                isTSVda = true;
            }

            return isTSVda;
        }
    }
}
