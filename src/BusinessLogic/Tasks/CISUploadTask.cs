using System;
using System.Management.Automation;
using System.Reflection;
using System.IO;
using System.Threading;
using Obrotro.LTSRAssistant.CISIntegration;
using Obrotro.LTSRAssistant.Utilities;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Common;

namespace Obrotro.LTSRAssistant.BusinessLogic.Tasks
{
    /// <summary>
    /// Uploads one package file for a support case. Upload() returns at once, and status comes back
    /// through UploadStatusEvent and StatusMessage.
    /// </summary>
    public class CISUploadTask
    {
        // Instance Lock Object
        private readonly object mInstanceLock = new Object();

        /// <summary>
        /// UploadStatus Event
        /// </summary>
        public event UploadStatusDelegate UploadStatusEvent;

        /// <summary>
        /// Upload Service URL
        /// </summary>
        private string mUploadServiceURL;

        /// <summary>
        /// User credentials
        /// </summary>
        private PSCredential mCredential;

        /// <summary>
        /// Support Case Number
        /// </summary>
        private long mSupportCaseNumber;

        /// <summary>
        /// Support Case Description
        /// </summary>
        private string mSupportCaseDescription;

        /// <summary>
        /// Report Title
        /// </summary>
        private string mAssemblyProductTitle;

        /// <summary>
        /// Report version
        /// </summary>
        private string mAssemblyFileVersion;

        /// <summary>
        /// Package Path
        /// </summary>
        private string mPackageFile;

        /// <summary>
        /// Package Size
        /// </summary>
        private long mPackageSize;

        /// <summary>
        /// Upload service
        /// </summary>
        private CISUploader mCISUploader;

        /// <summary>
        /// Status Message
        /// </summary>
        private string mStatusMessage;

        /// <summary>
        /// Current running async result
        /// </summary>
        private IAsyncResult mAsyncResult;

        /// <summary>
        /// Status Message Getter
        /// </summary>
        public string StatusMessage
        {
            get { return mStatusMessage; }
        }

        /// <summary>
        /// Status AsyncResult Getter
        /// </summary>
        public IAsyncResult AsyncResult
        {
            get { return mAsyncResult; }
        }

        /// <summary>
        /// Creates a new instance of a LTSR CIS Upload task.
        /// </summary>
        /// <param name="supportCaseNumber">Support case number</param>
        /// <param name="assemblyFileVersion">Assembly File Version</param>
        /// <param name="packageFile">File path for the package file that we need to upload</param>
        public CISUploadTask(
            string uploadServiceURL,
            PSCredential credential,
            string supportCaseNumber,
            string supportCaseDescription,
            string assemblyProductTitle,
            string assemblyFileVersion,
            string packageFile)
        {
            mUploadServiceURL = uploadServiceURL;
            mCredential = credential;

            if (string.IsNullOrEmpty(supportCaseNumber))
            {
                mSupportCaseNumber = 0;
            }
            else
            {
                // Int64.Parse throws FormatException or OverflowException on a non-numeric or
                // too-large case number. A null or empty string becomes 0, which Upload later
                // sends as an empty case number.
                mSupportCaseNumber = Int64.Parse(supportCaseNumber);
            }

            mSupportCaseDescription = supportCaseDescription;
            mAssemblyProductTitle = assemblyProductTitle;
            mAssemblyFileVersion = assemblyFileVersion;

            mPackageFile = packageFile;

            // The package file is read here for its length, so a missing file throws
            // FileNotFoundException from the constructor, before any upload starts.
            FileInfo fileInfo = new FileInfo(packageFile);
            mPackageSize = fileInfo.Length;

            mAsyncResult = null;
            mStatusMessage = string.Empty;
        }

        /// <summary>
        /// Runs the upload
        /// </summary>
        public void Run()
        {
            Upload();
        }

        /// <summary>
        /// Raise Status Message Event
        /// </summary>
        /// <param name="message">Status Message</param>
        private void RaiseUploadStatusMessageEvent(string message)
        {
            // The message and event are set under the instance lock because this runs on the async
            // completion callback, not on the caller's thread.
            lock (mInstanceLock)
            {
                mStatusMessage = message;

                if (UploadStatusEvent != null)
                {
                    // mCISUploader is set inside the async delegate, so this assumes the upload
                    // body has already run to the point where the uploader was created.
                    UploadStatusEvent(this, new UploadStatusEventArgs(message, mCISUploader.Status, (int)mCISUploader.Progress));
                }
            }
        }

        /// <summary>
        /// Handles the msg, status, and progress events from the mCISUploader
        /// </summary>
        /// <param name="sender">The uploader object associated with the event</param>
        /// <param name="e">Provides information about the event</param>
        private void UploadStatusEventHandler(object sender, UploadStatusEventArgs e)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            /*
             * If the UploadState is STATUS_COMPLETE, store Message.CISUploadMessage_UploadSuccess in mStatusMessage
             * Else, if the UploadState is STATUS_FATAL or STATUS_CANCELLED, store the Event Message in mStatusMessage
             * Else, check if we have a msg, if so, store the msg in mStatusMessage
             * Otherwise keep the last Status Message we have in mStatusMessage
             */
            if (e.UploadState == UPLOADSTATUS.STATUS_COMPLETE)
            {
                // On completion the uploader's own message is replaced by the fixed success text.
                // Fatal and cancelled states take the event message even when it is empty.
                mStatusMessage = Message.CISUploadMessage_UploadSuccess;
            }
            else if (e.UploadState == UPLOADSTATUS.STATUS_FATAL || e.UploadState == UPLOADSTATUS.STATUS_CANCELLED )
            {
                mStatusMessage = e.Message;
            }
            else if (!string.IsNullOrEmpty(e.Message))
            {
                // For other states an empty message keeps the last non-empty status, so a
                // progress-only event does not blank the text shown.
                mStatusMessage = e.Message;
            }

            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Upload State: {0}, Status Message: {1}",
                e.UploadState, mStatusMessage);

            // Forward the received event to the listeners of this task, carrying the current
            // status message together with the uploader's status and progress.
            if (UploadStatusEvent != null)
            {
                UploadStatusEvent(this, new UploadStatusEventArgs(mStatusMessage, mCISUploader.Status, (int)mCISUploader.Progress));
            }
        }

        /// <summary>
        /// Uploads the package file
        /// </summary>
        private void Upload()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            string userName = mCredential.UserName.TrimStart('\\'); //Domain\\UserName or just domainless\\UserName

            //
            // Start the upload asynchronously; the callback reports a failure once the upload has ended
            //
            mAsyncResult = new Action(delegate
            {
                // Create CIS Uploader
                mCISUploader = new CISUploader(
                    userName,
                    mCredential.Password,
                    LTSRConstants.UploadServiceBTSUrl,
                    LTSRConstants.UploadServiceRttfUrl);

                // The handler is attached before StartUpload so that no early status event is
                // missed.
                mCISUploader.UploadStatusEvent += new UploadStatusDelegate(UploadStatusEventHandler);

                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Starting Upload");

                //
                // Start upload and wait until it has finished
                //
                mCISUploader.StartUpload(
                    mPackageFile,
                    mSupportCaseNumber != 0 ? mSupportCaseNumber.ToString() : string.Empty,
                    mSupportCaseDescription,
                    null).AsyncWaitHandle.WaitOne();
            }).BeginInvoke(delegate(IAsyncResult asyncResult)
            {
                // The generic failure text is raised only when the upload did not complete and the
                // uploader gave no error of its own, so a specific error message is never
                // overwritten.
                if (mCISUploader.Status != UPLOADSTATUS.STATUS_COMPLETE &&
                    string.IsNullOrEmpty(mCISUploader.ErrorMessage))
                {
                    RaiseUploadStatusMessageEvent(Message.CISUploadError_UplodaFailure);
                }
            }, null);

            // This exit trace runs as soon as the upload is queued, not when it finishes.
            // Completion is signalled only through events and the AsyncResult.
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");
        }
    }
}
