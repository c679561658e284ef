/*
 * Creates two empty temporary report files (.htm and .xml) on construction, then on Run fills a
 * compliance scan parameter object with those paths, the controller address, the machine lists and
 * the XenServer credentials, and starts an asynchronous scan through the shared service instance.
 * The caller's callback and user state pass unchanged to BeginScan, and the returned IAsyncResult
 * is kept for callers to track the scan. Dispose deletes both report files and clears their paths,
 * while the finalizer calls Dispose(false), which in this class deletes nothing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Management.Automation;

using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.BusinessLogic.Tasks
{
    /// <summary>
    /// Executes a compliance scan using the LTSR Assistant Scripting Service. <see cref="IAsyncResult"/>
    /// </summary>
    public class ComplianceScanTask : IDisposable
    {
        #region Fields

        string mReportHtmlFile;
        string mReportXmlFile;

        IAsyncResult mAsyncResult;

        string mControllerAddress;
        List<KeyValuePair<string, PSCredential>> mXenServerMachines;

        Dictionary<MachineType, List<String>> mMachinesToScan;

        AsyncCallback mAsyncCallback;
        object mUserState;
        #endregion

        #region Constructors / Destructors

        
        public ComplianceScanTask(string controllerAddress, Dictionary<MachineType, List<String>> machinesToScan, List<KeyValuePair<string, PSCredential>> xenServerMachines, AsyncCallback asyncCallback, object userState)
        {
            // Each call makes a real, empty file in the temp directory under a new GUID name; if
            // creation fails it returns null, leaving that report path null.
            mReportHtmlFile = FileUtilities.CreateTemporaryFile(".htm");
            mReportXmlFile = FileUtilities.CreateTemporaryFile(".xml");
            // Stays null until Run calls BeginScan, so callers must call Run before reading
            // AsyncResult.
            mAsyncResult = null;
            mControllerAddress = controllerAddress;
            mMachinesToScan = machinesToScan;
            mAsyncCallback = asyncCallback;
            mUserState = userState;
            mXenServerMachines = xenServerMachines;
        }
        #endregion

        #region "Public Members"

        /// <summary>
        /// Gets the path to the report (html) file produced by the scan.
        /// </summary>
        public string ReportHtmlFile
        {
            get
            {
                return mReportHtmlFile;
            }
        }

        /// <summary>
        /// Gets the path to the report (xml) file produced by the scan.
        /// </summary>
        public string ReportXmlFile
        {
            get
            {
                return mReportXmlFile;
            }
        }

        /// <summary>
        /// Gets the <see cref="IAsyncResult"/> reference for tracking the status of the scan.
        /// </summary>
        public IAsyncResult AsyncResult
        {
            get
            {
                return mAsyncResult;
            }
        }

        /// <summary>
        /// Runs this instance of the <see cref="ComplianceScanTask"/>
        /// </summary>
        public void Run()
        {
            LTSRAssistantService service = LTSRAssistantService.Instance;
            
            ComplianceScanParameters parameters = service.CreateComplianceScanParameters();

            // Scans the site the controller belongs to, in addition to any machines added below.
            parameters.ScanSite = true;
            parameters.ReportHtmlFile = mReportHtmlFile;
            parameters.ReportXmlFile = mReportXmlFile;
            
            parameters.DeliveryController = mControllerAddress;

            // Each machine type's whole list is added in one call; both this dictionary and the
            // XenServer list must be non-null, since foreach over null throws.
            foreach (KeyValuePair<MachineType, List<string>> pair in mMachinesToScan)
            {
                parameters.AddMachines(pair.Key, pair.Value);
            }

            foreach (KeyValuePair<string, PSCredential> credential in mXenServerMachines) 
            {
                parameters.AddXenServerMachine(credential);
	        }

	        // A second Run starts another scan writing to the same report files and replaces the
	        // stored result.
	        mAsyncResult = service.BeginScan(parameters, mAsyncCallback, mUserState);
        }
        #endregion

        #region IDisposable Members


        ~ComplianceScanTask()
        {
            Dispose(false);
        }

        /// <summary>
        /// Deletes the report files from the %TEMP% directory
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The files are already handled, so the finalizer is not needed after an explicit
            // Dispose.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Files are deleted only on explicit Dispose; each path is set to null whether or not
            // SafeDelete succeeded, so repeated Dispose calls skip the deletion.
            if (disposing)
            {
                if (!string.IsNullOrEmpty(mReportHtmlFile))
                {
                    FileUtilities.SafeDelete(mReportHtmlFile);
                    mReportHtmlFile = null;
                }
                if (!string.IsNullOrEmpty(mReportXmlFile))
                {
                    FileUtilities.SafeDelete(mReportXmlFile);
                    mReportXmlFile = null;
                }
            }
        }

        #endregion
    }
}
