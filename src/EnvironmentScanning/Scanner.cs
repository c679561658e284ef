namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    using Obrotro.LTSRAssistant.Utilities;

    /// <summary>
    /// Derived classes implement Scan. Results and errors build up in mEnvironment and mErrorList
    /// for the scanner's whole life and are never cleared here.
    /// </summary>
    public abstract class Scanner : IDisposable
    {
        /// <summary>
        /// Provides the CtX environment information.
        /// </summary>
        protected CtxEnvironment mEnvironment;

        /// <summary>
        /// Error records for the scan.
        /// </summary>
        protected List<ScanErrorRecord> mErrorList;

        /// <summary>
        /// State of the scanner.
        /// see <see cref="ScannerState"/> for values.
        /// </summary>
        private ScannerState mState;

        /// <summary>
        /// Gets the product tpye found.
        /// </summary>
        public ProductType ProductType { get; private set; }

        /// <summary>
        /// Gets or sets host name or IP.
        /// </summary>
        public string HostNameOrIpv4Address { get; set; }

        /// <summary>
        /// Gets a value indicating whether is Remote scan completed.
        /// </summary>
        public bool IsCompleted
        {
            // True only once State is set to Completed. Nothing in this class sets that value, so
            // a derived class must.
            get { return mState == ScannerState.Completed; }
        }

        /// <summary>
        /// Gets a value indicating whether is error encountered.
        /// </summary>
        public bool IsError { get; protected set; }

        /// <summary>
        /// Gets or sets the Results provided by PowerShell delegate method.
        /// </summary>
        protected IAsyncResult PSAsyncResult { get; set; }

        /// <summary>
        /// Gets or sets the current state of the scanner.
        /// </summary>
        public ScannerState State
        {
            get
            {
                return mState;
            }

            set
            {
                // The prior value is kept so the log can show the transition. The new value is
                // stored before the event fires, so handlers read it through State.
                ScannerState priorState = mState;
                mState = value;

                // raising a change event will map back to this state.
                if (priorState != value)
                {
                    // The event fires only on a real change. Handlers run on the caller's thread
                    // before the log line is written. Setting the same value again only logs.
                    RaiseScannerStateChangedEvent();
                    Logger.TraceVerboseNoSrc(
                        "Scanner host={0} stateChange={1}->{2}",
                        HostNameOrIpv4Address,
                        priorState,
                        mState);
                }
                else
                {
                    Logger.TraceVerboseNoSrc(
                        "Scanner host={0} state={1}",
                        HostNameOrIpv4Address,
                        priorState);
                }
            }
        }

        #region ctor

        /// <summary>
        /// Initializes a new instance of the Scanner class.
        /// </summary>
        /// <param name="productType">
        /// See <see cref="ProductType"/> for valid values.
        /// </param>
        /// <param name="machineAddress">
        /// The machines address to be scanned.
        /// May be an empty string to denote the local machine.
        /// </param>
        protected Scanner(ProductType productType, string machineAddress)
        {
            ProductType = productType;
            // A null or empty address becomes "localhost", so the property starts out non-empty.
            HostNameOrIpv4Address = String.IsNullOrEmpty(machineAddress) ? "localhost" : machineAddress;
            IsError = false;
            PSAsyncResult = null;
            // GetResults hands back this same object, so the environment type is fixed here.
            mEnvironment = new SiteEnvironment();
            mErrorList = new List<ScanErrorRecord>();

            // The field is set directly rather than through State, so construction raises no event
            // and writes no log.
            mState = ScannerState.Ready;
        }

        /// <summary>
        /// Runs only if Dispose was never called. The base Dispose(bool) does nothing, so any
        /// release work belongs in overrides.
        /// </summary>
        ~Scanner()
        {
            Dispose(false);
        }

        #endregion

        #region Results

        /// <summary>
        /// This starts the results collection.
        /// This function must be implemented to start
        /// the scanning process by the derived class.
        /// </summary>
        /// <returns>An async result.</returns>
        public abstract IAsyncResult Scan();

        /// <summary>
        /// This function is to provide a means for the caller to
        /// request the results provided.
        /// </summary>
        /// <returns>A string containing the results.</returns>
        public virtual CtxEnvironment GetResults()
        {
            // Returns the live object, not a copy. Instances added after this call are visible to
            // the caller.
            return mEnvironment;
        }

        /// <summary>
        /// This function is used to retrieve the collection of errors.
        /// </summary>
        /// <returns>A list of strings containing the errors.</returns>
        public virtual List<ScanErrorRecord> GetErrors()
        {
            return mErrorList;
        }

        #endregion // end Results

        #region Errors

        /// <summary>
        /// This sets the error records. The list is copied.
        /// Do not use AddRange to avoid the list object being copied.
        /// </summary>
        /// <param name="scanErrorRecord">Scan error record.</param>
        protected void AddError(ScanErrorRecord scanErrorRecord)
        {
            // A null record is ignored without effect, and IsError stays unchanged.
            if (mErrorList != null && scanErrorRecord != null)
            {
                // Each error also becomes an Instance tagged with this host and the message. The
                // environment report can then list the failing host next to the successful ones.
                Instance instance = new Instance(
                    HostNameOrIpv4Address,
                    ProductType,
                    scanErrorRecord.ErrorMessage);

                mEnvironment.InstanceList.Add(instance);
                mErrorList.Add(scanErrorRecord);

                IsError = true;
            }
        }

        #endregion // end Errors

        #region Event Handler

        /// <summary>
        /// This is the delegate for wrapping this event.
        /// </summary>
        public event ScannerStateChangedEventHandler ScannerStateChangedEvent;

        /// <summary>
        /// This event notifies the listeners that a data was added.
        /// </summary>
        protected virtual void RaiseScannerStateChangedEvent()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");

            if (this.ScannerStateChangedEvent != null)
            {
                this.ScannerStateChangedEvent(this);
            }

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        #endregion // end Event Handler

        #region etc

        #region IDisposable Members

        /// <summary>
        /// This finalizer.
        /// </summary>
        /// <param name="disposing">If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference (touch) other objects.
        /// Only unmanaged resources can be disposed.</param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Dispose disposable objects.
        /// </summary>
        public void Dispose()
        {
            // Suppressing finalization after a full dispose stops Dispose(false) from running
            // later on a finalizer thread.
            Dispose(true);

            // Take this object off of the finalization queue.
            GC.SuppressFinalize(this);
        }

        #endregion

        #endregion // end etc
    }
}
