using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// A class to wraps basic powershell functionality. 
    /// </summary>
    public class CtxPSCommand : IDisposable
    {
        #region Public Events
        /// <summary>
        /// Event to read each of the return PSObject items asynchronously
        /// </summary>
        public event DataAddedDelegate OnDataAdded;

        /// <summary>
        /// Event to read PowerShell error records asynchronously
        /// </summary>
        public event ErrorAddedDelegate OnError;

        /// <summary>
        /// Event to notify that PowerShell has complete executing the commands
        /// </summary>
        public event TaskCompletionDelegate OnCompletion;

        /// <summary>
        /// Delegate for DataAdded event
        /// </summary>
        /// <param name="psObject"></param>
        public delegate void DataAddedDelegate(PSObject psObject);

        /// <summary>
        /// Delegate for OnError event
        /// </summary>
        /// <param name="errorRecord"></param>
        public delegate void ErrorAddedDelegate(ErrorRecord errorRecord);

        /// <summary>
        /// Delegate for notification of Completion of Runspace execution
        /// </summary>
        public delegate void TaskCompletionDelegate();

        #endregion

        #region Private Members
        private Runspace mRunSpace;
        /// <summary>
        /// This is kept so every new runspace, shared or per run, gets all imports made so far.
        /// </summary>
        private InitialSessionState mSessionState;
        private bool mInitialized;
        private bool mDisposed = false;
        /// <summary>
        /// This records snap-ins already imported, so repeat requests neither import again nor
        /// restart the runspace.
        /// </summary>
        private List<string> mListOfSnapins = new List<string>();
        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public CtxPSCommand()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initialize PowerShell
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            // Calling this again after a success does nothing. After a failure mInitialized stays
            // false, so a later call tries again.
            if (mInitialized == false)
            {
                try
                {
                    mSessionState = InitialSessionState.CreateDefault();
                    mRunSpace = RunspaceFactory.CreateRunspace(mSessionState);
                    Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Opening LTSR Runspace...");
                    mRunSpace.Open();
                    mInitialized = true;
                }
                catch (Exception ex)
                {
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Error while creating runspace", ex);
                }
            }
            return mInitialized;
        }

        /// <summary>
        /// Add a PowerShell snapin
        /// </summary>
        /// <param name="snapin"></param>
        /// <returns></returns>
        public bool AddSnapin(string snapin)
        {
            bool blnAdded = false;
            // This returns false without importing anything before Initialize has succeeded or
            // after Dispose.
            if (mInitialized == true)
            {
                try
                {
                    if (mListOfSnapins.Contains(snapin) == false)
                    {
                        PSSnapInException outException = default;
                        // Imports change only the session state, and a runspace already open does
                        // not pick them up, so the runspace is rebuilt from it. Anything defined
                        // in the old runspace, such as variables or functions, is lost.
                        mSessionState.ImportPSSnapIn(snapin, out outException);
                        if (mRunSpace != null)
                        {
                            mRunSpace.Close();
                            mRunSpace = null;
                        }
                        mRunSpace = RunspaceFactory.CreateRunspace(mSessionState);
                        mRunSpace.Open();
                        // The name is recorded only after the new runspace opened, so a failed
                        // import or open can be retried by a later call.
                        mListOfSnapins.Add(snapin);

                        if (outException != null)
                        {
                            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Warning: PSSnapin {0} added with warning - {1}", snapin, outException.Message);
                        }
                        else
                        {
                            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "PSSnapin {0} added", snapin);
                        }
                    }

                    // This is also true when the snap-in was already added, in which case nothing
                    // is reloaded.
                    blnAdded = true;
                }
                catch (Exception ex)
                {
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Error while adding a snapin", ex);
                    // Unlike AddModule, failures here are rethrown rather than reported as false.
                    throw;
                }
            }
            return blnAdded;
        }

        /// <summary>
        /// Add a PowerShell Module
        /// </summary>
        /// <param name="modulePath"></param>
        /// <returns></returns>
        public bool AddModule(string modulePath)
        {
            bool blnAdded = false;
            if (mInitialized == true)
            {
                try
                {
                    // There is no duplicate check here, so each call imports again and restarts
                    // the runspace, dropping its state.
                    mSessionState.ImportPSModule(new string[] { modulePath });
                    if (mRunSpace != null)
                    {
                        mRunSpace.Close();
                        mRunSpace = null;
                    }
                    mRunSpace = RunspaceFactory.CreateRunspace(mSessionState);
                    mRunSpace.Open();
                    blnAdded = true;
                    Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Module {0} added", modulePath);
                }
                catch (Exception ex)
                {
                    // Errors are logged and reported only through the false return value.
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Error while adding a module", ex, true, true);
                }
            }
            return blnAdded;
        }

        /// <summary>
        /// Function to execute Power Shell command with parameters specified and return the results
        /// </summary>
        /// <param name="command">Command / Script to execture</param>
        /// <param name="parameters">Parameters as a list of strings. Pass null if no parameters need to be specified.</param>
        /// <returns></returns> 
        public Collection<PSObject> Run(string command, List<string> parameters, out string errorMsg)
        {
            Collection<PSObject> results = null;
            PowerShell ps = null;
            errorMsg = string.Empty;

            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Command: " + command);

            try
            {
                ps = PowerShell.Create();
                ps.Runspace = mRunSpace;

                ps.AddScript(command); // Add command to run.

                if (parameters != null)
                {
                    foreach (string param in parameters)
                    {
                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Parameter : " + param);
                        ps.AddParameter(param);
                    }
                }

                // Non-terminating errors do not throw. The results are still returned and the
                // errors are reported through errorMsg.
                results = ps.Invoke(); // Execute Command

                if (ps.Streams.Error.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach(ErrorRecord item in ps.Streams.Error)
                    {
                        // Records are joined with no separator between them.
                        sb.Append(item);
                        Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "PowerShell Error: {0}", item);
                    }

                    errorMsg = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex);
                // Terminating errors are logged and then rethrown, and errorMsg stays empty in
                // that case.
                throw;
            }
            finally
            {
                if (ps != null)
                {
                    // This is disposed on every path. The shared runspace is left open for later
                    // calls.
                    ps.Dispose();
                }
            }
            return results;
        }

        /// <summary>
        /// Function to execute Power Shell commands built by the specified action and return the results
        /// </summary>
        /// <param name="scriptBuilderAction">Action that adds the commands / scripts to execute</param>
        /// <returns></returns> 
        public Collection<PSObject> Run(Action<PowerShell> scriptBuilderAction, out string errorMsg)
        {
            Collection<PSObject> results = null;
            PowerShell ps = null;
            errorMsg = string.Empty;

            try
            {
                ps = PowerShell.Create();
                ps.Runspace = mRunSpace;


                scriptBuilderAction(ps);

                results = ps.Invoke(); // Execute Command

                if (ps.Streams.Error.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (ErrorRecord item in ps.Streams.Error)
                    {
                        sb.Append(item);
                        Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "PowerShell Error: {0}", item);
                    }

                    errorMsg = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true);
                throw;
            }
            finally
            {
                if (ps != null)
                {
                    ps.Dispose();
                }
            }
            return results;
        }

        /// <summary>
        /// Function to execute Power Shell command with parameters specified and return the result as a string
        /// </summary>
        /// <param name="command">Command / Script to execture</param>
        /// <param name="parameters">Parameters as a array of strings. Pass null if no parameters need to be specified.</param>
        /// <returns></returns> 
        public string RunScalar(string command, string[] parameters, out string errorMsg)
        {
            string result = string.Empty;
            List<string> paramList = new List<string>();
            // Out-String is put first in the list unless the caller already supplied it in any
            // letter case, so it is never added twice. For example, {"a"} becomes {"Out-String",
            // "a"}, while {"out-string"} is used as given.
            if(parameters==null || !(parameters.Contains("Out-String", StringComparer.OrdinalIgnoreCase)))
            {
                paramList.Add("Out-String");
            }

            if(parameters!=null)
            {
                paramList.AddRange(parameters);
            }

            Collection<PSObject> returnValue = Run(command, paramList, out errorMsg);
            if (returnValue != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (PSObject obj in returnValue)
                {
                    if (obj != null)
                    {
                        // Each non-null object goes on its own line. Trim then removes the final
                        // line break and any outer whitespace, so the objects "a" and "b" give "a"
                        // + newline + "b".
                        sb.AppendLine(obj.ToString());
                    }
                }
                result = sb.ToString().Trim();
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Command Result: " + result);
            }
            // This is an empty string when nothing was returned.
            return result;
        }

        /// <summary>
        /// Function to execute Power Shell commands built by the specified action and return the result as a string
        /// </summary>
        /// <param name="scriptBuilderAction">Action that adds the commands / scripts to execute</param>
        /// <returns></returns> 
        public string RunScalar(Action<PowerShell> scriptBuilderAction, out string errorMsg)
        {
            string result = string.Empty;
            Collection<PSObject> returnValue = Run(scriptBuilderAction, out errorMsg);
            if (returnValue != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (PSObject obj in returnValue)
                {
                    if (obj != null)
                    {
                        sb.AppendLine(obj.ToString());
                    }
                }
                result = sb.ToString().Trim();
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Command Result: " + result);
            }
            return result;
        }

        /// <summary>
        /// Execute PowerShell Command and wait for it to complete.
        /// Attach a callback to the public events to read data and errors as they arrive.
        /// </summary>
        /// <param name="script"></param>
        /// <param name="parameters"></param>
        public void Run(string script, List<string> parameters)
        {
            // This blocks until the pipeline ends. Output reaches the caller only through
            // OnDataAdded, and errors only through OnError.
            IAsyncResult asyncResult = BeginRunAsync(script, parameters);
            EndRunAsync(asyncResult);
        }

        public IAsyncResult BeginRunAsync(string script, List<string> parameters)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            PowerShell ps = PowerShell.Create();
            // Each background run gets its own runspace built from the shared session state, so it
            // sees every snap-in and module imported so far and does not touch mRunSpace. This
            // needs Initialize to have run first, because that is where mSessionState is created.
            ps.Runspace = RunspaceFactory.CreateRunspace(mSessionState);
            ps.Runspace.Open();
            ps.AddScript(script); // Add command to run.
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Command: " + script);

            if (parameters != null)
            {
                foreach (string param in parameters)
                {
                    Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Parameter : " + param);
                    // Each string is added as a parameter name with no value.
                    ps.AddParameter(param);
                }
            }

            PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
            // The handlers are attached before BeginInvoke so that no early output or error record
            // is missed.
            outputCollection.DataAdded += RunAsyncDataAdded;
            ps.Streams.Error.DataAdded += RunAsyncErrorAdded;

            //Call a begininvoke which can execute the powershell command by passing in the callback and also the callback function.
            return ps.BeginInvoke<PSObject, PSObject>(null, outputCollection, null, RunAsyncCallback, ps);
        }

        public IAsyncResult BeginRunAsync(Action<PowerShell> scriptBuilderAction)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            PowerShell ps = PowerShell.Create();
            // Same runspace rule as the overload above: a private runspace built from the shared
            // session state.
            ps.Runspace = RunspaceFactory.CreateRunspace(mSessionState);
            ps.Runspace.Open();
            try
            {
                scriptBuilderAction(ps);

                PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
                outputCollection.DataAdded += RunAsyncDataAdded;
                ps.Streams.Error.DataAdded += RunAsyncErrorAdded;

                //Call a begininvoke which can execute the powershell command by passing in the callback and also the callback function.
                return ps.BeginInvoke<PSObject, PSObject>(null, outputCollection, null, RunAsyncCallback, ps);
            }
            catch
            {
                // No handle reaches EndRunAsync, so the private runspace is released here.
                ps.Runspace.Dispose();
                ps.Dispose();
                throw;
            }
        }


        /// <summary>
        /// Ends the Asynchronous Run and releases its resources.
        /// </summary>
        /// <param name="asyncResult"></param>

        public void EndRunAsync(IAsyncResult asyncResult)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            try
            {
                //After the Execution of the Command is Complete, use this function to properly release all resources.
                PowerShell ps = asyncResult.AsyncState as PowerShell;
                if (ps != null)
                {
                    try
                    {
                        // This waits for the pipeline to finish and rethrows any terminating error
                        // it raised.
                        ps.EndInvoke(asyncResult);
                    }
                    finally
                    {
                        // The private runspace is released even when EndInvoke throws.
                        ps.Runspace.Dispose();
                        ps.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex);
                throw;
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Call back function for Asynchronous Publishing of Data Adding event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunAsyncDataAdded(object sender, DataAddedEventArgs e)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            // The event is copied to a local first, so a handler removed on another thread between
            // the check and the call cannot cause a null call. This runs on a pipeline thread, so
            // handlers must be thread safe.
            DataAddedDelegate dataAddedHandler = OnDataAdded;
            if (dataAddedHandler != null)
            {
                PSDataCollection<PSObject> outputCollection = sender as PSDataCollection<PSObject>;
                if (outputCollection != null && e != null)
                {
                    // e.Index is the position of the item just added, so each object is published
                    // once, in order.
                    PSObject outputItem = outputCollection[e.Index];
                    dataAddedHandler(outputItem);
                }
            }
            else
            {
                // Output still collects when nothing listens, but it is never returned to the
                // caller.
                Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "No Event handler for DataAdded event.");
            }
        }

        /// <summary>
        /// Call back function for Asynchronous Publishing of Error Data Adding event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunAsyncErrorAdded(object sender, DataAddedEventArgs e)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            ErrorAddedDelegate errorAddedHandler = OnError;
            if (errorAddedHandler != null)
            {
                PSDataCollection<ErrorRecord> outputCollection = sender as PSDataCollection<ErrorRecord>;
                if (outputCollection != null && e != null)
                {
                    ErrorRecord errorRecord = outputCollection[e.Index];
                    errorAddedHandler(errorRecord);
                }
            }
            else
            {
                Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "No Event handler for OnError event.");
            }
        }

        /// <summary>
        /// Callback function for Asynchronous Processing.
        /// Raises the completion event.
        /// </summary>
        /// <param name="result"></param>
        private void RunAsyncCallback(IAsyncResult result)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            // The completion event is raised from the pipeline's completion callback, not from
            // EndRunAsync.
            TaskCompletionDelegate completionHandler = OnCompletion;
            if (completionHandler != null)
            {
                completionHandler();
            }
            else
            {
                Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "No Event handler for Task Completion event.");
            }
        }
        #endregion

        #region IDisposable Related
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bDisposing)
        {
            if (!mDisposed)
            {
                // Only the shared runspace is owned here. Runspaces made by BeginRunAsync are
                // released by EndRunAsync.
                if (mRunSpace != null)
                {
                    mRunSpace.Dispose();
                }
                mDisposed = true;
                // Clearing this makes AddSnapin and AddModule return false after disposal.
                mInitialized = false;
            }
        }
        #endregion
    }
}
