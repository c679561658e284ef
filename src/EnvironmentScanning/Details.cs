using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;
using Obrotro.LTSRAssistant.Utilities;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.Messages;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    #region XenServer Scanner

    /// <summary>
    /// XenServerScanner is an object that will scan the system and collect the required information for
    /// each XenServer. It is designed to be scheduled asynchronously, and is tolerant of missing components
    /// (SDK, Updates, etc.)
    /// </summary>
    public class XenServerScanner : Scanner
    {
        private string mUserName;
        private System.Security.SecureString mPassword;
        
        /// <summary>
        /// Constructor for the XenServerScanner. It accepts an ip address or hostname for the XenServer to be scanned.
        /// </summary>
        /// <param name="machineAddress">Hostname or IP Address of the XenServer host.</param>
        /// <param name="credential">PSCredential holding the username and password to use when authenticating with XenServer.</param>
        public XenServerScanner(string machineAddress, PSCredential credential)
            : base(ProductType.XenServer, machineAddress)
        {
            // With no credential, an empty user name and an empty SecureString are kept, so the
            // tester always receives non-null values.
            if (credential != null)
            {
                this.mUserName = credential.UserName;
                this.mPassword = credential.Password;
            }
            else
            {
                this.mUserName = String.Empty;
                this.mPassword = new System.Security.SecureString();
            }
        }

        public override IAsyncResult Scan()
        {
            Action ptrToAsyncOperation = new Action(this.AsyncOperation);
            // State is set to Running before the background work starts, so a caller polling right
            // after Scan() never sees the old state.
            this.State = ScannerState.Running;          
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Starting XenServer scan of {0}", this.HostNameOrIpv4Address);
            // The scanner itself is passed as the async state, so callers can recover it from
            // IAsyncResult.AsyncState; the delegate's EndInvoke is never called here, so
            // completion is read through State.
            return (ptrToAsyncOperation.BeginInvoke(null, this));
        }

        private void AsyncOperation()
        {
            XenServerTester myXsTester = null;
            try
            {
                myXsTester = new XenServerTester(this.HostNameOrIpv4Address, this.mUserName, this.mPassword);
                XenAPI.Session mySession = myXsTester.GetSession();
                List<XenAPI.XenRef<XenAPI.Host>> xenHosts = XenAPI.Host.get_all(mySession);
                // These locals are shared across loop iterations; TryGetValue sets a missing key
                // to null, so a host lacking a key gets null, not the previous host's value.
                string hostOs = string.Empty, hostOsVer = string.Empty, hostApiVersion = string.Empty, hostName = string.Empty, hostIpAddr = string.Empty;
                foreach(XenAPI.XenRef<XenAPI.Host> hostRef in xenHosts)
                {
                    XenAPI.Host myHostObj = XenAPI.Host.get_record(mySession, hostRef.opaque_ref);
                    Dictionary<string, string> softwareVersion = myHostObj.software_version;
                    hostIpAddr = myHostObj.address;
                    hostName = myHostObj.hostname;
                    softwareVersion.TryGetValue("product_version", out hostApiVersion);
                    softwareVersion.TryGetValue("platform_name", out hostOs);
                    softwareVersion.TryGetValue("platform_version", out hostOsVer);
                    Version myVer;
                    // If parsing fails, myVer is left null and the instance is still added without
                    // a component version.
                    CtxVersion.TryParse(hostApiVersion, out myVer);
                    Machine machine = new Machine { HostName = hostName,
                                                Ipv4Address = hostIpAddr,
                                                OSName = hostOs,
                                                OSVersion = hostOsVer
                    };
                    Component component = new Component { ProductID = this.ProductType, ComponentID = ComponentType.XenServer };
                    Instance instance = new Instance { HostMachine = machine, HostComponent = component, ComponentVersion = myVer };
                    mEnvironment.InstanceList.Add(instance);
                }
                myXsTester.DisconnectXenServer();
            }
            catch (Exception e)
            {
                this.AddError(new ScanErrorRecord(e.Message));
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Failure at XenServer scan of {0}", e, true, false);
                // A session opened before the failure is closed too.
                myXsTester?.DisconnectXenServer();
            }
            finally
            {
                // Completed is set whether or not the scan failed; callers must check the error
                // list to tell the two apart.
                this.State = ScannerState.Completed;
            }
        }
        #endregion
    }

    /// <summary>
    /// Scan error record.
    /// This is currently only used to provide a wrapper for the ErrorRecord object that is returned.
    /// But it also provides localization
    /// </summary>
    public class ScanErrorRecord
    {
        private System.Management.Automation.ErrorRecord mErrorRecord;
        public System.Exception PSException { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Convert the ScanErrorRecord to a string, will give back the error message.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.ErrorMessage;
        }

        // Internal constructor for the ScanErrorRecord
        internal ScanErrorRecord(System.Management.Automation.ErrorRecord errorRecord)
        {
            // With a null errorRecord every property stays null, including ErrorMessage, so
            // ToString() returns null.
            if (errorRecord != null)
            {
                this.mErrorRecord = errorRecord;
                this.PSException = this.mErrorRecord.Exception;
                this.ErrorMessage = this.mErrorRecord.ToString();
            }
        }

        // Internal constructor for the ScanErrorRecord
        internal ScanErrorRecord(String errorMessage)
        {
            this.PSException = null;
            this.mErrorRecord = null;
            this.ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Environment Holder, decorates the Environment object with exclusive accessors
    /// </summary>
    public class CtxEnvironmentHolder
    {
        private CtxEnvironment mEnvironment;
        private Object mInstanceLock = new Object();

        public CtxEnvironmentHolder(CtxEnvironment env)
        {
            this.mEnvironment = env;
        }

        public CtxEnvironment Value
        {
            get
            {
                // Readers get a clone so they can enumerate without holding mInstanceLock; changes
                // made to the clone do not reach the held environment.
                return (CtxEnvironment)this.mEnvironment.Clone();
            }
        }

        /// <summary>
        /// Lockes the mInstanceList and adds an Instance, only adds if not already in the list...
        /// </summary>
        /// <param name="instance"></param>
        public void AddInstance (Instance instance)
        {
            lock (this.mInstanceLock)
            {
                // An instance matches an existing entry by host name, ignoring case, and product;
                // ComponentType.Any on the incoming instance matches any component on that host,
                // so a generic finding merges into the first specific entry found.
                var forExistAndMergeItem = this.mEnvironment.InstanceList.FirstOrDefault(x =>
                    x.HostMachine.HostName.Equals(instance.HostMachine.HostName, StringComparison.InvariantCultureIgnoreCase)
                    && (x.HostComponent.ProductID == instance.HostComponent.ProductID)
                    && ((ComponentType.Any == instance.HostComponent.ComponentID) || (x.HostComponent.ComponentID == instance.HostComponent.ComponentID))
                );

                // When nothing matches, the instance object itself is stored, not a copy, so later
                // merges change the caller's object too.
                if (null == forExistAndMergeItem)
                {
                    this.mEnvironment.InstanceList.Add(instance);
                }
                else
                {
                    // Merge items, if we have a resolved value for IPv4 Addr from the new item, but not the existing - copy the new one
                    if(String.IsNullOrEmpty(forExistAndMergeItem.HostMachine.Ipv4Address) && !String.IsNullOrEmpty(instance.HostMachine.Ipv4Address))
                    {
                        forExistAndMergeItem.HostMachine.Ipv4Address = instance.HostMachine.Ipv4Address;
                    }

                    // Merge items, if we have a null or empty value in OSName, but there is a filled entry in the item being checked, fill it in.
                    if (String.IsNullOrEmpty(forExistAndMergeItem.HostMachine.OSName) && !String.IsNullOrEmpty(instance.HostMachine.OSName))
                    {
                        forExistAndMergeItem.HostMachine.OSName = instance.HostMachine.OSName;
                    }

                    // Merge items, if we have a null or empty value in OSVersion, but there is a filled entry in the item being checked, fill it in.
                    if (String.IsNullOrEmpty(forExistAndMergeItem.HostMachine.OSVersion) && !String.IsNullOrEmpty(instance.HostMachine.OSVersion))
                    {
                        forExistAndMergeItem.HostMachine.OSVersion = instance.HostMachine.OSVersion;
                    }

                    // Merge items, if we have a null Component Version but have a set value in the instance being checked, update the component version in the list.
                    if ((forExistAndMergeItem.ComponentVersion == null) && (instance.ComponentVersion != null))
                    {
                        forExistAndMergeItem.ComponentVersion = instance.ComponentVersion;
                    }

                    // Error messages are always carried over on a merge, even when every field of
                    // the existing entry was already filled.
                    forExistAndMergeItem.AddErrorMessage(instance.ScanErrorMessage);
                }
            }
        }

        /// <summary>
        /// Add one or more instances to the CtxEnvironment
        /// </summary>
        /// <param name="instances">IEnumerable, any collection of Instance objects</param>
        public void AddInstances (IEnumerable<Instance> instances)
        {
            // The lock is re-entrant for the same thread, so AddInstance taking it again inside
            // this loop does not deadlock; holding it for the whole batch keeps another thread's
            // instances from interleaving with this one.
            lock (this.mInstanceLock)
            {
                foreach (Instance instance in instances)
                {
                    this.AddInstance(instance);
                }
            }
        }
    }

    /// <summary>
    /// This class controls the collection of instance information for delivery controllers
    /// discovered through WMI Query or Reference in Session Helper data
    /// </summary>
    public class SecondaryDeliveryControllerScanAction
    {
        private CtxEnvironmentHolder mEnvironmentHolder;
        private bool mUseSSL;

        public SecondaryDeliveryControllerScanAction(CtxEnvironmentHolder environmentHolder, bool useSSL)
        {
            this.mEnvironmentHolder = environmentHolder;
            this.IsError = false;
            this.Errors = new List<ScanErrorRecord>();
            this.mUseSSL = useSSL;
        }

        /// <summary>
        /// IsError is the state flag that defines whether the scan ran into failures.
        /// </summary>
        public bool IsError
        {
            get;
            private set;
        }

        /// <summary>
        /// List of ScanErrorRecords representing failures found in the scan
        /// </summary>
        public List<ScanErrorRecord> Errors
        {
            get;
            private set;
        }

        public void Run()
        {
            try
            {
                // Locals
                List<IAsyncResult> scans = new List<IAsyncResult>();

                // Method Body
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entered");

                // Switch term to get the environment type storage spot from the base scanner
                SiteEnvironment workingEnv = (SiteEnvironment)this.mEnvironmentHolder.Value;

                // Start all the scans asynchronously
                foreach (Instance controllerInstance in workingEnv.InstanceList)
                {
                    RemoteMachineScanner remoteScanner = new RemoteMachineScanner(ProductType.DeliveryController,
                            controllerInstance.HostMachine.HostName, this.mUseSSL
                        );

                    scans.Add(remoteScanner.Scan());
                }
                
                // Wait for all the scans to finish
                foreach (IAsyncResult asyncResult in scans)
                {
                    // Handle any issues with waiting on the result, and skip item if needed
                    asyncResult.AsyncWaitHandle.WaitOne();

                    if (asyncResult.IsCompleted)
                    {
                        // Scanners whose AsyncState is not a RemoteMachineScanner are logged and
                        // skipped; their results are not merged.
                        RemoteMachineScanner remoteScanner = asyncResult.AsyncState as RemoteMachineScanner;
                        if (null == remoteScanner)
                        {
                            Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Found null Scanner object");
                            continue;
                        }

                        // Evalutate the Remote result to pull out any error messages to bubble up
                        // to the upstream scanner.
                        if (remoteScanner.IsError)
                        {
                            this.IsError = true;
                            this.Errors.AddRange(remoteScanner.GetErrors());

                            Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Remote scan had errors: {0}", remoteScanner.HostNameOrIpv4Address);
                        }
                        else if (!remoteScanner.IsCompleted)
                        {
                            // NOT completed **and** no errors...?
                            string msg = String.Format("Remote scan was not completed: {0}", remoteScanner.HostNameOrIpv4Address);
                            this.IsError = true;
                            this.Errors.Add(new ScanErrorRecord(msg));
                            Logger.TraceErr(MethodBase.GetCurrentMethod().Name, msg);
                        }
                        else
                        {
                            // Completed and no errors; errors of an earlier scan in the list stay.
                            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Remote scan was completed: {0}", remoteScanner.HostNameOrIpv4Address);
                        }

                        // Get result and aggregate - unless a hard exception occurred...
                        CtxEnvironment ctxEnv = remoteScanner.GetResults();
                        // Results are merged even from scanners that reported errors, so partial
                        // findings are kept.
                        if (ctxEnv.InstanceList.Count > 0)
                        {
                            this.mEnvironmentHolder.AddInstances(ctxEnv.InstanceList);
                        }
                    }
                }
                
            }
            catch (Exception e)
            {
                // Format Error object, set flags, add error to error's list
                ScanErrorRecord ser = new ScanErrorRecord(e.Message);
                this.IsError = true;
                this.Errors.Add(ser);

                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Caught exception during remote scan.", e, true, false);
            }
            finally
            {
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exiting");
            }
        }
    }

    // This class is used internally to track the async startup for the controller scanner
    public class DDCScanAsyncResult : IAsyncResult
    {
        private Object mUserState;
        private ManualResetEvent mDoneEvent;
        private Thread mWorker;
        private bool mFatalError;

        public DDCScanAsyncResult(object userState, Thread worker)
        {
            this.mUserState = userState;
            // Created unset; it only becomes signalled through MarkCompleted, which
            // ControllerScanner calls in its finally block.
            this.mDoneEvent = new ManualResetEvent(false);
            this.mWorker = worker;
            this.mFatalError = false;
        }

        public object AsyncState
        {
            get { return this.mUserState; }
        }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { return this.mDoneEvent; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            // WaitOne(0) checks the event without blocking.
            get { return this.mDoneEvent.WaitOne(0); }
        }

        /// <summary>
        /// Is this fatal or not...?
        /// </summary>
        public bool IsFatalError
        {
            get { return this.mFatalError; }
        }

        public void MarkCompleted()
        {
            this.mDoneEvent.Set();
        }

        public void MarkFatalError()
        {
            this.mFatalError = true;
        }

        public Thread Worker
        {
            get { return this.mWorker; }
        }
    }


    /// <summary>
    /// This class controls the collection of instance information for Xenapp/XenDesktop SDK instances
    /// </summary>
    public class ControllerScanner : Scanner
    {
        private bool mUseSSL;

        /// <summary>
        /// Constructor for a ControllerScanner, allows an override to the defined hostaddress stored in DCS
        /// </summary>
        public ControllerScanner(string machineAddress, bool useSSL)
            : base(ProductType.DeliveryController, machineAddress)
        {
            this.mEnvironment = new SiteEnvironment();
            this.mUseSSL = useSSL;
        }

        /// <summary>
        /// This is the actual run for the scanner; handles populating the Site and Delivery Controller member vars.
        /// </summary>
        /// <param name="arg"></param>
        private void AsyncOperation(object arg)
        {
            // Startup variables, setup diagnostics, set states...
            this.State = ScannerState.Running;
            // The address passed to the constructor is replaced by the service's SDK admin address
            // when the scan starts.
            this.HostNameOrIpv4Address = LTSRAssistantService.Instance.SDKAdminAddress;
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Starting delivery controller scan of {0}", this.HostNameOrIpv4Address);

            DDCScanAsyncResult ddcAsyncResult = (DDCScanAsyncResult)arg;

            try
            {
                // Normal Method Body, set object to scanning

                // Store host and when finished update the environment host name and product components
                ((SiteEnvironment) this.mEnvironment).ControllerAddress = this.HostNameOrIpv4Address;


                // Create the Ctx Environment Holder object.
                CtxEnvironmentHolder envHolder = new CtxEnvironmentHolder(this.mEnvironment);

                // Invoke the Initial Delivery Controller Scan to populate the Site Name and Controller List
                using (InitialDeliveryControllerScanAction initialScan = new InitialDeliveryControllerScanAction(this.ProductType, this.HostNameOrIpv4Address, envHolder))

                // Scan each Delivery Controller contacted from the Initial Delivery Controller Scan (via SDK/WMI/KnowledgeProvider data)
                // The Env Holder is the **same** environment as the initial scan, and our secondary scans are guaranteed (hopefully)
                // to synchronize against the environment objects
                {
                    SecondaryDeliveryControllerScanAction sdcScan = new SecondaryDeliveryControllerScanAction(envHolder, this.mUseSSL);

                    // Run the primary scan first...
                    initialScan.Run();

                    // A failed or unfinished initial scan is fatal: there is no controller list
                    // for the secondary scan, so it is marked fatal and skipped.
                    if (initialScan.IsError || !initialScan.IsCompleted)
                    {
                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name,
                            "Initial DDC Scan Results - IsError: {0}, IsCompleted: {1}", 
                            initialScan.IsError, 
                            initialScan.IsCompleted);

                        // Initial scan errors are copied before the throw, so the detail is kept
                        // next to the summary message added in the catch.
                        this.mErrorList.AddRange(initialScan.Errors);
                        ddcAsyncResult.MarkFatalError();
                        
                        throw new InvalidOperationException(String.Format(
                            Message.Exception_ControllerScanUsingPowerShellSDKFailed,
                            this.HostNameOrIpv4Address
                        ));
                    }
                    else
                    {
                        // Update the Site Name in the environment
                        ((SiteEnvironment)this.mEnvironment).SiteName = initialScan.SiteName;
                    }

                    // .. now run the secondary scan, using the data from the initial scan.
                    sdcScan.Run();

                    // Any secondary scan error fails the whole controller scan, although the
                    // instances already merged stay in the environment.
                    if (sdcScan.IsError)
                    {
                        this.mErrorList.AddRange(sdcScan.Errors);
                        throw new InvalidOperationException(String.Format(
                            Message.Exception_ControllerScanUsingWinRMFailed,
                            this.HostNameOrIpv4Address
                        ));
                    }

                    this.IsError = false;
                    Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Controller scan completed: {0}", this.HostNameOrIpv4Address);
                }
            }
            catch (InvalidOperationException ile)
            {
                // Deal with issues that should stop subsequent scanning, but not with blowing out the client
                this.mErrorList.Add(new ScanErrorRecord(ile.Message));
                this.IsError = true;
            }
            catch (Exception ex)
            {
                // All others are anomolies of general code quality...report differently?
                this.AddError(new ScanErrorRecord(ex.Message));
            }
            finally
            {
                // Always mark the scan as True, even on termination by exception.
                this.State = ScannerState.Completed;
                // Signalled in finally so anyone waiting on AsyncWaitHandle is released even after
                // an exception; State is set first so a released waiter sees Completed.
                ddcAsyncResult.MarkCompleted();
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exiting");
            }
        }

        /// <summary>
        /// Initiates the async operation for the scanner.
        /// </summary>
        /// <returns></returns>
        public override IAsyncResult Scan()
        {
            // In .Net 3.5 all we can do is create a thread and return an IAsyncResult instead of
            // calling the BeginsInvoke type pattern
            Thread worker = new Thread(AsyncOperation);
            // The scanner is the async state, matching how Run() recovers scanners through
            // AsyncState.
            DDCScanAsyncResult asyncResult = new DDCScanAsyncResult(this, worker);
            // The thread is a foreground thread by default, so an unfinished scan keeps the
            // process alive until it returns.
            worker.Start(asyncResult);

            return asyncResult;
        }
    }

    #region LocalMachineScanner

    /// <summary>
    /// LocalMachineScanner has derived from MachineScanner and only adds specialization for
    /// hostname only.
    /// </summary>
    public class LocalMachineScanner : MachineScanner
    {
        public LocalMachineScanner(ProductType product, bool useSSL)
            : base(product, Environment.MachineName, useSSL) { }
    }
    #endregion

}
