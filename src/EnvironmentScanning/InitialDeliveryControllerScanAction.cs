namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    using System;
    using System.Collections.Generic;
    using System.Management.Automation;
    using System.Reflection;

    using Obrotro.LTSRAssistant.Messages;
    using Obrotro.LTSRAssistant.Utilities;

    /// <summary>
    /// This class inspects the Delivery Controller environment discovery,
    /// and collects controller information.
    /// </summary>
    public class InitialDeliveryControllerScanAction : IDisposable
    {
        #region Properties

        /// <summary>
        /// PowerShell command object.
        /// </summary>
        private CtxPSCommand mPSCommand;

        /// <summary>
        /// A wrapped Environment object.
        /// </summary>
        private CtxEnvironmentHolder mEnvironmentHolder;

        /// <summary>
        /// Remote discovery server address (Controller address).
        /// </summary>
        private string mControllerAddress;

        /// <summary>Scan progress notification flag.</summary>
        private volatile bool mIsCompleted;

        /// <summary>Error notification flag.</summary>
        private volatile bool mIsError;

        /// <summary>
        /// Gets a value indicating whether is Remote scan completed.
        /// </summary>
        public bool IsCompleted
        {
            // Backed by a volatile field, so a value written by one thread is seen by another
            // thread polling this flag.
            get { return mIsCompleted; }
            set { mIsCompleted = value; }
        }

        /// <summary>
        /// Gets the product tpye found.
        /// </summary>
        public ProductType ProductType { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether is error encountered.
        /// </summary>
        public bool IsError
        {
            get { return mIsError; }
            set { mIsError = value; }
        }

        /// <summary>PowerShell initiation flag.</summary>
        private bool mInitialized;

        /// <summary>
        /// Error records for the scan.
        /// </summary>
        private List<ScanErrorRecord> mErrorList;

        /// <summary>
        /// Lock object to sync Init().
        /// </summary>
        private Object mInstanceLock = new object();
        #endregion

        #region Constructor/Init

        /// <summary>
        /// Initializes a new instance of the InitialDeliveryControllerScanAction class.
        /// </summary>
        /// <param name="productType">The type of product to scan.</param>
        /// <param name="controllerAddress">Delivery Controller address.</param>
        /// <param name="environmentHolder">Environment holding wrapper class.</param>
        public InitialDeliveryControllerScanAction(ProductType productType, string controllerAddress, CtxEnvironmentHolder environmentHolder)
        {
            // No PowerShell work happens here. The runspace is built lazily by Init on the first
            // Run.
            this.ProductType = productType;
            mControllerAddress = controllerAddress;
            mEnvironmentHolder = environmentHolder;
            mErrorList = new List<ScanErrorRecord>();
            mIsCompleted = false;
            mIsError = false;
            mInitialized = false;
            mPSCommand = null;
            mSiteName = null;
        }

        private void Init()
        {
            // Double-checked: the outer test skips the lock once set up, and the inner test stops
            // two threads from both creating a command object.
            if (!mInitialized)
            {
                lock (mInstanceLock)
                {
                    if (!mInitialized)
                    {
                        Logger.TraceMsg(
                            MethodBase.GetCurrentMethod().Name,
                            "Initializing PSCommand for Controller Scanner.");

                        // Setup and configure PowerShell
                        mPSCommand = new CtxPSCommand();
                        // A failure throws instead of returning. Run catches the exception and
                        // turns it into a ScanErrorRecord.
                        if (!mPSCommand.Initialize())
                        {
                            Logger.TraceErr(
                                MethodBase.GetCurrentMethod().Name,
                                "Failed to initialize the PowerShell runspace configuration");

                            throw new InvalidOperationException(Message.Exception_PowerShellRunspaceInitializationFailed);
                        }

                        // The broker snapin must be loaded before any Get-Broker command can run.
                        // The exception message names the module.
                        if (!mPSCommand.AddModule(PSConstants.BrokerSnapinPath))
                        {
                            Logger.TraceErr(
                                MethodBase.GetCurrentMethod().Name,
                                "Failed to load the PowerShell snapin module");

                            throw new InvalidOperationException(
                                string.Format(Message.Exception_PowerShellAddModuleFailed, @"Obrotro.Broker.Admin.V2"));
                        }

                        // Setting callback function
                        mPSCommand.OnDataAdded += OnDataAdded;
                        // Handlers are attached only once, inside the init guard. Subscribing
                        // again would deliver every row and error twice.
                        mPSCommand.OnCompletion += OnCompletion;
                        mPSCommand.OnError += OnError;

                        // Initial set up done.
                        mInitialized = true;
                    }
                }
            }
        }

        #endregion  // end Constructor/Init

        #region Event Handler

        private void OnError(ErrorRecord errorRecord)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Event Handler entry for Controller Scan errors.");
            if (errorRecord != null)
            {
                // Shares the lock used by OnDataAdded, so callbacks cannot add to the holder and
                // the error list at the same time.
                lock (mInstanceLock)
                {
                    ScanErrorRecord scanErrorRecord = new ScanErrorRecord(errorRecord);
                    Instance instance = new Instance(
                        mControllerAddress,
                        ProductType,
                        scanErrorRecord.ErrorMessage);

                    // The error is also recorded as an Instance under the controller address, so
                    // the report shows which controller failed.
                    mEnvironmentHolder.AddInstance(instance);
                    mErrorList.Add(scanErrorRecord);
                }
            }

            // Logging and the error flag happen even when errorRecord is null, although nothing is
            // then recorded.
            Logger.TraceErr(
                MethodBase.GetCurrentMethod().Name,
                "Controller: Error - {0}",
                errorRecord);

            mIsError = true;
        }

        private void OnCompletion()
        {
            Logger.TraceMsg(
                MethodBase.GetCurrentMethod().Name,
                "Controller PowerShell script execution is completed.");

            mIsCompleted = true;
        }

        private string mSiteName;
        public string SiteName { get
            {
                return mSiteName;
            }
        }

        private void OnDataAdded(PSObject psObject)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Event Handler entry for Controller Scan results.");

            if (psObject != null)
            {
                Version version;
                CtxVersion.TryParse(PSHelper.GetSingleValue(psObject, "ControllerVersion"), out version);

                // No address is selected by the query, so Ipv4Address stays empty. OSName comes
                // from the OSType column.
                Machine machine = new Machine
                {
                    HostName = PSHelper.GetSingleValue(psObject, "DNSName"),
                    Ipv4Address = string.Empty,
                    OSName = PSHelper.GetSingleValue(psObject, "OSType"),
                    OSVersion = PSHelper.GetSingleValue(psObject, "OSVersion"),
                };

                Component component = new Component
                {
                    ProductID = ProductType,
                    ComponentID = ComponentType.BrokerService
                };

                Instance instance = new Instance
                {
                    HostMachine = machine,
                    HostComponent = component,
                    ComponentVersion = version
                };

                lock (mInstanceLock)
                {
                    mEnvironmentHolder.AddInstance(instance);
                }

                Logger.TraceVerbose(
                    MethodBase.GetCurrentMethod().Name,
                    "{0} - {1} : {2}, OS - {3}",
                    component.ComponentID,
                    machine.HostName,
                    version,
                    machine.OSVersion);
            }
        }

        /// <summary>
        /// Gets a List of scan errors.
        /// </summary>
        public List<ScanErrorRecord> Errors
        {
            get { return mErrorList; }
        }

        #endregion // end Event Handler

        #region Main

        /// <summary>
        /// This is the main entry point for this scan action.
        /// </summary>
        public void Run()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entered");

            try
            {
                // Initialize everything
                Init();

                // first get the site name.
                string error = null;
                // The site name is fetched first. If this step fails, the controller query is
                // never run and no controller rows are added.
                string siteName = mPSCommand.RunScalar(
                    ps =>
                    {
                        ps.AddCommand("Get-BrokerSite")
                          .AddParameter("AdminAddress", mControllerAddress)
                          .AddCommand("Select-Object")
                          .AddParameter("-ExpandProperty", "Name");
                    },
                    out error);

                // Only a non-empty error string counts as failure. It is rethrown so the catch
                // below records it the same way as any other exception.
                if (!string.IsNullOrEmpty(error))
                {
                    throw new InvalidOperationException(error);
                }

                // now get the controller info.
                mSiteName = siteName;
                // The address sits inside single quotes, so each quote is doubled as PowerShell
                // expects, e.g. a'b becomes 'a''b'. A null address becomes ''. Result rows arrive
                // through OnDataAdded.
                mPSCommand.Run(
                    string.Format(
                        "Get-BrokerController -AdminAddress '{0}' | Select DNSName, ControllerVersion, OSType, OSVersion, DesktopsRegistered",
                        (mControllerAddress ?? string.Empty).Replace("'", "''")),
                    null);
            }
            catch (Exception exception)
            {
                // Errors caught here go only into Errors. Unlike OnError, they add no Instance to
                // the environment holder.
                ScanErrorRecord errorRecord = new ScanErrorRecord(exception.Message);
                IsError = true;
                Errors.Add(errorRecord);

                Logger.TraceException(
                    MethodBase.GetCurrentMethod().Name,
                    "Caught exception during remote scan.",
                    exception);
            }
            finally
            {
                // Set on every exit path, including failures, so a caller polling IsCompleted does
                // not wait forever.
                IsCompleted = true;
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exiting");
            }
        }

        ~InitialDeliveryControllerScanAction() 
        {
            Dispose(false);
        }
        #endregion  // end Main

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);

            // Take this object off of the finalization queue.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This is the finalizer.
        /// </summary>
        /// <param name="disposing">If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalize and you should not reference (touch) other objects.
        /// Only unmanaged resources can be disposed.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see whether it is from finalizer
            if (disposing)
            {
                // Free the managed resources
                if (mPSCommand != null)
                {
                    // Released only on an explicit Dispose, never from the finalizer. Nulling the
                    // field makes a second Dispose do nothing.
                    mPSCommand.Dispose();
                    mPSCommand = null;
                }
            }
        }

        #endregion
    }
}
