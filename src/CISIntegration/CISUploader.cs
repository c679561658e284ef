using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;

using Obrotro.LTSRAssistant.Common;
using Obrotro.LTSRAssistant.Crypto;
using Obrotro.LTSRAssistant.Utilities;
using Message = Obrotro.LTSRAssistant.Messages.Message;

namespace Obrotro.LTSRAssistant.CISIntegration
{
    public class CISUploader
    {
        private const int CHUNK_SIZE = 256 * 1024;  // 256KB
        private const int MAXTHREADS = 5;
        private const int MAXRETRIES = 10;
        private string mAuthRelativeUrl = "/auth/api/create_identity/";
        private string mFeedsRelativeUrl = "/feeds/api/";
        private string mProductKey = "PRODUCT_KEY_PLACEHOLDER";

        private string mUsername;
        private SecureString mPassword;
        private string mUploadFilePath;
        private string mUploadFileName;
        private long mUploadFileSize;
        private string mSrNumber;
        private string mSrDescription;
        private string mUploadReason;
        private string mUploadToken;
        private string mUploadId;

        private int mTotalChunkCount;
        private int mNextChunkIndex;
        private int mNumberOfChunksUploaded;
        private int mNumberOfRunningThreads;
        private bool mUploadComplete;

        private Uri mBtsUrl;
        private Uri mRttfUrl;
        private readonly object mInstanceLock = new object();
        private JavaScriptSerializer mJsonSerializer;
        private ManualResetEvent mUploadChunkEvent;

        private const int UploadGrantTokenExpirationTimeInSeconds = 60 * 60;
        private const int UploadGrantTokenMaxExpirationTimeInSeconds = 60 * 60;
        private const int UploadTokenExpirationTimeInSeconds = 60 * 60;

        private double mProgress;

        public event UploadStatusDelegate UploadStatusEvent;

        public CISUploader(String userName, SecureString password, Uri btsUrl, Uri rttfUrl)
        {
            mUsername = userName;
            mPassword = password;
            mBtsUrl = btsUrl;
            mRttfUrl = rttfUrl;
            Status = UPLOADSTATUS.STATUS_STOP;
            mJsonSerializer = new JavaScriptSerializer();

            RaiseUploadStatusEvent("Initializing...");
        }

        public string ErrorMessage { get; private set; }

        private UPLOADSTATUS mUploadStatus;
        public UPLOADSTATUS Status
        {
            get
            {
                return mUploadStatus;
            }

            private set
            {
                if (mUploadStatus != value)
                {
                    mUploadStatus = value;
                    // Reset progress to -1 when a fatal error occured or the upload is cancelled
                    if (mUploadStatus == UPLOADSTATUS.STATUS_CANCELLED || mUploadStatus == UPLOADSTATUS.STATUS_FATAL)
                    {
                        // Setting -1 here makes GetUploadProgressText return an empty string. It
                        // also leaves the stored value at -1 for the getter to return, since the
                        // getter recomputes only in the running and error states.
                        Progress = -1;
                    }
                }
            }
        }

        public double Progress
        {
            get
            {
                lock (mInstanceLock)
                {
                    // Ensure that the process will never be reported as 100% complete until we are in the STATUS_COMPLETE.
                    // When given network conditions, the chunk upload will be faster than the bundle upload.
                    // And reporting 100% too soon is a confusion with the user.
                    if ((mNextChunkIndex > 0 && Status == UPLOADSTATUS.STATUS_RUNNING) || Status == UPLOADSTATUS.STATUS_ERROR)
                    {
                        // Progress is the share of chunks that have finished, not of bytes. With 3
                        // chunks and 2 done it reports 66.67. When no chunk has finished it
                        // reports 0, which keeps a zero count from showing as a negative value.
                        mProgress = (this.mNumberOfChunksUploaded <= 0) ? 0 : (this.mNumberOfChunksUploaded * 100.0 / this.mTotalChunkCount);
                    }

                    return mProgress;
                }
            }

            private set
            {
                mProgress = value;
            }
        }

        // Two helper methods for serializing a .NET object into a readable JSON string and deserializing a JSON string into a .NET object.
        private Int32 SendJsonWebRequest(Uri url, Dictionary<string, object> parameters, out string responseMsg, string uploadToken = null)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.ContentType = "application/json";
            if (uploadToken != null)
            {
                // The upload token goes in the header with a "BT " prefix. Requests without a
                // token send no Authorization header.
                webRequest.Headers.Add("Authorization", "BT " + uploadToken);
            }
            webRequest.ServicePoint.Expect100Continue = true;

            var jsonParameter = mJsonSerializer.Serialize(parameters);
            var parameterBytes = Encoding.UTF8.GetBytes(jsonParameter);

            // Use helper method from RTTF client's WebRequest_Thread.cs
            var responseCode = WebRequestHelper.SendWebRequest(webRequest, parameterBytes, parameterBytes.Length, out responseMsg);

            // Make sure our JSON text, which can contain sensitive data, is zeroized
            jsonParameter = string.Empty;
            // Clearing the dictionary affects the caller's instance too. Callers build a new
            // dictionary for every request.
            parameters.Clear();
            // Make sure our parameter bytes, which can contain sensitive data, are zeroized
            CryptoUtils.Zeroize(ref parameterBytes);

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");

            return responseCode;
        }

        private Int32 SendJsonWebRequest(Uri url, Dictionary<string, object> parameters, String secureParameter, SecureString secureValue, out SecureString responseMsg, out string errorMessage)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            int responseCode = -1;
            responseMsg = null;
            errorMessage = String.Empty;

            if (secureValue == null)
            {
                throw new System.ArgumentNullException("secureValue");
            }

            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.ContentType = "application/json";
            webRequest.ServicePoint.Expect100Continue = true;

            System.Runtime.InteropServices.GCHandle gchandle = new System.Runtime.InteropServices.GCHandle();
            string passwordString = null;
            try
            {
                // The string is allocated to the exact length so it can be pinned and later zeroed
                // over that many characters.
                passwordString = new string('\0', secureValue.Length);
                secureValue.Unpack(out passwordString);

                // Pin the managed string when it is allocate. The string can contain sensitive data which we need it to be protected
                // SecureString works with pinned memory, however with regular strings we don't have to option to specify this requirement
                // Following code attempts to preventively secure the memory against garbage collector movement 
                gchandle = System.Runtime.InteropServices.GCHandle.Alloc(passwordString, System.Runtime.InteropServices.GCHandleType.Pinned);

                // The secret is added last, under the caller-chosen key, alongside the plain
                // parameters.
                parameters.Add(secureParameter, passwordString);

                var jsonParameter = mJsonSerializer.Serialize(parameters);
                var parameterBytes = Encoding.UTF8.GetBytes(jsonParameter);

                // Use helper method from RTTF client's WebRequest_Thread.cs
                responseCode = WebRequestHelper.SendWebRequest(webRequest, parameterBytes, parameterBytes.Length, out responseMsg, out errorMessage);

                // Make sure our JSON text, which can contain sensitive data, is zeroized
                jsonParameter = string.Empty;
                parameters.Clear();
                // Make sure our parameter bytes, which can contain sensitive data, are zeroized
                CryptoUtils.Zeroize(ref parameterBytes);
            }
            finally
            {
                // Free can also zero the memory
                // Double the value passed to zeroMem, because it's a string and each character is a WCHAR
                CryptoUtils.FreeGCHandleAndZeroMemory(gchandle, (secureValue.Length * sizeof(char)));
                // The only reference to our password string that we have in managed space is passwordString and here we zero it out.
                // Hopefully the .NET runtime won't have copied the string anywhere else. No guarantees, though...I've no idea what we're dealing with here.
                passwordString = string.Empty;
            }

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");

            return responseCode;
        }

        private Dictionary<string, object> DeserializeWebResponseToJson(string responseMsg)
        {
            Dictionary<string, object> deserializedResponse = null;

            try
            {
                // A body whose top level is not an object makes this cast throw
                // InvalidCastException. Only ArgumentException is wrapped here.
                deserializedResponse = (Dictionary<string, object>)mJsonSerializer.DeserializeObject(responseMsg);
            }
            catch (ArgumentException ae)
            {
                // Deserialization of JSON response failed
                throw new GenericLTSRAssistantException(Message.CISUploadError_Deserialization, ae);
            }

            return deserializedResponse;
        }

        private T GetResponseProperty<T>(string jsonResponse, string property)
        {
            if (string.IsNullOrEmpty(property))
            {
                throw new ArgumentNullException("property");
            }

            T propertyValue = default(T);

            Dictionary<string, object> deserializedResponse = DeserializeWebResponseToJson(jsonResponse);
            if (deserializedResponse == null)
            {
                // deserialized result is not as expected, return empty dictionary
                return propertyValue;
            }

            if (deserializedResponse.ContainsKey(property))
            {
                // The cast throws if the JSON value's type doesn't match T, for example when a
                // number is read as a string.
                propertyValue = (T)deserializedResponse[property];
            }

            return propertyValue;
        }

        private SecureString GetResponseProperty(SecureString jsonResponse, string property)
        {
            if (string.IsNullOrEmpty(property))
            {
                throw new ArgumentNullException("property");
            }
            if (jsonResponse == null)
            {
                throw new ArgumentNullException("jsonResponse");
            }

            SecureString propertyValue = null;

            System.Runtime.InteropServices.GCHandle gchandle = new System.Runtime.InteropServices.GCHandle();
            string value;
            try
            {
                value = new string('\0', jsonResponse.Length);
                jsonResponse.Unpack(out value);

                // Pin the managed string when it is allocate. The string can contain sensitive data which we need it to be protected
                // Following code attempts to preventively secure the memory against garbage collector movement 
                gchandle = System.Runtime.InteropServices.GCHandle.Alloc(value, System.Runtime.InteropServices.GCHandleType.Pinned);

                Dictionary<string, object> deserializedResponse = null;
                try
                {
                    deserializedResponse = (Dictionary<string, object>)mJsonSerializer.DeserializeObject(value);
                }
                catch (ArgumentException ae)
                {
                    // Deserialization of JSON response failed
                    throw new GenericLTSRAssistantException(Message.CISUploadError_Deserialization, ae);
                }

                // If the response is null, null is returned and the finally block still clears the
                // unpacked JSON.
                if (deserializedResponse == null)
                {
                    // deserialized result is not as expected, return empty dictionary
                    return propertyValue;
                }

                // A property that is missing or null gives a null SecureString. Callers in Run
                // treat that as a failure.
                if (deserializedResponse.ContainsKey(property) && deserializedResponse[property] != null)
                {
                    // Pin the managed secret when it is allocated. The secret should be protected against garbage collector movement 
                    System.Runtime.InteropServices.GCHandle retValuegcHandle = new System.Runtime.InteropServices.GCHandle();
                    // The value pinned is the same string object that is copied below, so it is
                    // zeroed in place once the copy is done.
                    retValuegcHandle = System.Runtime.InteropServices.GCHandle.Alloc(deserializedResponse[property], System.Runtime.InteropServices.GCHandleType.Pinned);

                    propertyValue = new SecureString();
                    string tempValue = (string)deserializedResponse[property];

                    foreach (char item in tempValue)
                    {
                        propertyValue.AppendChar(item);
                    }

                    // Make sure retValue is wiped from the memory
                    // Free can also zero the memory
                    // Double the value passed to zeroMem, because it's a string and each character is a WCHAR
                    CryptoUtils.FreeGCHandleAndZeroMemory(retValuegcHandle, (tempValue.Length * sizeof(char))); 
                }

                // Make sure deserializedResponse does not remain in memory
                deserializedResponse.Clear();

                return propertyValue;
            }
            finally
            {
                // Free can also zero the memory
                // Double the value passed to zeroMem, because it's a string and each character is a WCHAR
                CryptoUtils.FreeGCHandleAndZeroMemory(gchandle, (jsonResponse.Length * sizeof(char)));
                // The only reference to our password string that we have in managed space is value and here we zero it out.
                // Hopefully the .NET runtime won't have copied the string anywhere else. No guarantees, though...I've no idea what we're dealing with here.
                value = string.Empty;
            }
        }

        private void HandleWebResponseError(Int32 statusCode, string responseMessage)
        {
            string errorMsg = string.Empty;

            switch (statusCode)
            {
                case WebRequestHelper.SUCCESS: // not actually an error, but just in case the method is invoked wrong way
                    errorMsg = Message.CISUploadError_NotValidResponseFormat;
                    break;

                // For 400 the detailed reason is only logged, and the exception always carries the
                // generic upload failure message. Reasons that are not recognized leave errorMsg
                // empty.
                case 400:
                    Dictionary<string, object> response = DeserializeWebResponseToJson(responseMessage);
                    if (response != null && response.ContainsKey("reason"))
                    {
                        string reasonMsg = (string)response["reason"];
                        if (!string.IsNullOrEmpty(reasonMsg))
                        {
                            // - invalid_json                   - server can be unable to deserialize the JSON request into a valid Python dict
                            // - missing_field (containing that field name) - if some mandatory field missing from the request
                            // - bad_value (+ details)          - if some of the fields contains an invalid content (eg. invalid token, invalid token expiration time)
                            // - md5_mismatch                   - only if method was upload_chunk
                            // - size_limitation                - http request exceeded a predefined value (default: 1 Mbyte)
                            // Example:
                            //      { "reason": "md5_mismatch" }
                            //      { "reason": "missing_field", "id": "missing or empty", "size": "missing or empty" }

                            // NOTE: Specification defines fields UpperCase, but in fact we are getting LowerCase. To be sure about the case independent compare we convert the reason to upper case
                            reasonMsg = reasonMsg.ToUpperInvariant();
                            if (reasonMsg.Equals("INVALID_JSON"))
                            {
                                errorMsg = Message.CISUploadError_InvalidJSON;
                            }
                            else if (reasonMsg.Equals("MISSING_FIELD"))
                            {
                                errorMsg = Message.CISUploadError_MissingField;
                            }
                            else if (reasonMsg.Equals("BAD_VALUE"))
                            {
                                errorMsg = Message.CISUploadError_BadValueInvalid;
                            }
                            else if (reasonMsg.Equals("MD5_MISMATCH"))
                            {
                                errorMsg = Message.CISUploadError_MD5Mismatch;
                            }
                            else if (reasonMsg.Equals("SIZE_LIMITATION"))
                            {
                                errorMsg = Message.CISUploadError_BadValueHttpRequest;
                            }
                        }
                    }
                    else
                    {
                        errorMsg = Message.CISUploadError_BadRequest;
                    }

                    Logger.TraceErr(MethodBase.GetCurrentMethod().Name, errorMsg);
                    throw new GenericLTSRAssistantException(Message.CISUploadError_UplodaFailure);

                case 403: // invalid credential or token
                    errorMsg = Message.CISUploadError_InvalidCredentialOrToken;
                    break;

                case 405:
                    errorMsg = Message.CISUploadError_MethodNotAllowed;
                    break;

                case 500:
                    errorMsg = Message.CISUploadError_InternalServerError;
                    break;

                case 502: // Network related errors: r NETWORK_ERROR, INCOMPLETE_RESPONSE, EMPTY_RESPONSE, OTHER_ERROR
                    errorMsg = Message.CISUploadError_BadGateway;
                    break;

                default:
                    errorMsg = string.Format("Error: ({0}) : {1}", statusCode, responseMessage);
                    break;
            }

            // Every path through this method throws, so callers can treat any non-200 response as
            // terminating.
            throw new GenericLTSRAssistantException(errorMsg);
        }

        private void RaiseUploadStatusEvent(string message, UPLOADSTATUS uploadStatus)
        {
            if (UploadStatusEvent != null)
            {
                // Progress takes mInstanceLock. That lock is reentrant, so calling it from
                // UpdateStatus, which already holds the lock, does not deadlock.
                UploadStatusEvent(this, new UploadStatusEventArgs(message, uploadStatus, (int)this.Progress));
            }
        }

        private void RaiseUploadStatusEvent(string message)
        {
            RaiseUploadStatusEvent(message, this.Status);
        }

        private void UpdateStatus(UPLOADSTATUS status, string errorMessage = "")
        {
            lock (this.mInstanceLock)
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    ErrorMessage = errorMessage;
                }

                Status = status;
                // The event is raised while the lock is held, so handlers run on the calling
                // thread, which may be a chunk thread.
                RaiseUploadStatusEvent(this.ErrorMessage);
            }
        }

        private void UpdateProgress()
        {
            // Update the status msg during mainten uploading flow
            string uploadMsg = "Uploading " + GetUploadProgressText((int)Progress, this.mUploadFileSize) + " ...";

            RaiseUploadStatusEvent(uploadMsg);
        }

        private string GetUploadProgressText(int perc, long total)
        {
            // A negative value means progress is not known, after a cancel or fatal error or
            // before the first chunk.
            if (perc < 0)
            {
                return "";
            }

            string sizeUnit;
            long totalSize;
            // Units are chosen so the total shows at least 10 of them: below 10240 bytes it shows
            // bytes, below 10 MB it shows KB, otherwise MB.
            if (total < 1024 * 10)
            {
                sizeUnit = "Bytes";
                totalSize = total;
            }
            else if (total < 1024 * 1024 * 10)
            {
                sizeUnit = "KBs";
                totalSize = total / 1024;
            }
            else
            {
                sizeUnit = "MBs";
                totalSize = total / 1024 / 1024;
            }

            // A 52428800-byte file is shown as 50 MB, so at 40% it reads "20/50 MBs (40%)". Sizes
            // are whole units and are rounded down.
            long sizeComplete = totalSize * perc / 100;

            return string.Format("{0}/{1} {2} ({3}%)", sizeComplete, totalSize, sizeUnit, perc);
        }

        private void ClearErrorMessage()
        {
            lock(mInstanceLock)
            {
                // The message is cleared only in the running or complete states, so an error text
                // set on a fatal or cancelled status is kept.
                if (Status == UPLOADSTATUS.STATUS_RUNNING || Status == UPLOADSTATUS.STATUS_COMPLETE)
                {
                    ErrorMessage = "";
                }
            }
        }

        #region Methods which communicates with the CIS Service

        private SecureString GetIdentityToken()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            SecureString identityToken = null;

            if (Status != UPLOADSTATUS.STATUS_RUNNING)
            {
                throw new GenericLTSRAssistantException(Message.CISUploadError_UploadNotInRunningState);
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            SecureString jsonResponse = null;
            string errorMessage;

            parameters.Add("username", this.mUsername);

            Uri url = new Uri(mBtsUrl, mAuthRelativeUrl);

            Int32 responseCode = SendJsonWebRequest(url, parameters, "password", this.mPassword, out jsonResponse, out errorMessage);
            parameters.Clear();

            if (WebRequestHelper.SUCCESS == responseCode)
            {
                identityToken = GetResponseProperty(jsonResponse, "token");
            }
            else
            {
                HandleWebResponseError(responseCode, errorMessage);
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");

            return identityToken;
        }

        private SecureString GetUploadGrantToken(SecureString identityToken)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            SecureString uploadGrantToken = null;

            if (Status != UPLOADSTATUS.STATUS_RUNNING)
            {
                throw new GenericLTSRAssistantException(Message.CISUploadError_UploadNotInRunningState);
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            SecureString jsonResponse = null;
            string errorMessage;

            parameters.Add("expiration", UploadGrantTokenExpirationTimeInSeconds);
            parameters.Add("max_expiration", UploadGrantTokenMaxExpirationTimeInSeconds);

            Uri url = new Uri(mRttfUrl, mFeedsRelativeUrl + "create_grant/");

            Int32 responseCode = SendJsonWebRequest(url, parameters, "identity_token", identityToken, out jsonResponse, out errorMessage);
            parameters.Clear();

            if (WebRequestHelper.SUCCESS == responseCode)
            {
                uploadGrantToken = GetResponseProperty(jsonResponse, "token");
            }
            else
            {
                HandleWebResponseError(responseCode, errorMessage);
            }

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");

            return uploadGrantToken;
        }

        private SecureString GetUploadToken(SecureString uploadGrantToken)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            SecureString uploadToken = null;

            if (Status != UPLOADSTATUS.STATUS_RUNNING)
            {
                throw new GenericLTSRAssistantException(Message.CISUploadError_UploadNotInRunningState);
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            SecureString jsonResponse = null;
            string errorMessage;

            parameters.Add("product_key", this.mProductKey);
            parameters.Add("expiration", UploadTokenExpirationTimeInSeconds);

            Uri url = new Uri(mRttfUrl, mFeedsRelativeUrl + "create_upload/");

            Int32 responseCode = SendJsonWebRequest(url, parameters, "grant_token", uploadGrantToken, out jsonResponse, out errorMessage);
            parameters.Clear();

            if (WebRequestHelper.SUCCESS == responseCode)
            {
                uploadToken = GetResponseProperty(jsonResponse, "token");
            }
            else
            {
                HandleWebResponseError(responseCode, errorMessage);
            }

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");

            return uploadToken;
        }

        private string GetUploadId(string uploadToken)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            string uploadId = string.Empty;

            if (Status != UPLOADSTATUS.STATUS_RUNNING)
            {
                throw new GenericLTSRAssistantException(Message.CISUploadError_UploadNotInRunningState);
            }

            StringBuilder uploadUrlWithParam = new StringBuilder(mFeedsRelativeUrl);
            uploadUrlWithParam.Append("bundle/?");
            uploadUrlWithParam.Append("size=" + this.mUploadFileSize); // File size

            // The bundle Reason parameter determines where the initial email is sent. When no Reason is specified 
            // the bundle will be processed by the Email Analyser which is not part of the TaaS offer.
            if (string.IsNullOrEmpty(this.mSrNumber) == false)
            {
                // For customers this should be a valid SR number.
                uploadUrlWithParam.Append("&sr=" + this.mSrNumber); // Optional
            }

            if (string.IsNullOrEmpty(this.mSrDescription) == false)
            {
                uploadUrlWithParam.Append("&desc=" + HttpUtility.UrlEncode(this.mSrDescription)); // Optional
            }

            // For support engineers this should be a valid evidence reason.
            if (string.IsNullOrEmpty(this.mUploadReason) == false)
            {
                uploadUrlWithParam.Append("&reason=" + HttpUtility.UrlEncode(this.mUploadReason)); // Optional
            }

            Uri url = new Uri(mRttfUrl, uploadUrlWithParam.ToString());

            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Initiate Upload - URL: {0}", url);

            string jsonResponse = "";
            Int32 responseCode = SendJsonWebRequest(url, new Dictionary<string, object>(), out jsonResponse, uploadToken);
            if (WebRequestHelper.SUCCESS == responseCode)
            {
                uploadId = GetResponseProperty<string>(jsonResponse, "id");
            }
            else
            {
                HandleWebResponseError(responseCode, jsonResponse);
            }

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");

            return uploadId;
        }

        #endregion

        #region Public methods

        public IAsyncResult StartUpload(String filePath, String srNumber = null, String description = null, String reason = null)
        {
            // Only running, paused and error states block a new start. After a complete, cancelled
            // or fatal upload the same instance can be reused.
            if (Status == UPLOADSTATUS.STATUS_RUNNING ||
                Status == UPLOADSTATUS.STATUS_PAUSE ||
                Status == UPLOADSTATUS.STATUS_ERROR)
            {
                Logger.TraceErr(System.Reflection.MethodBase.GetCurrentMethod().Name, "Another upload is already running");
                throw new GenericLTSRAssistantException("Another upload is already running");
            }

            if (!System.IO.File.Exists(filePath))
            {
                Logger.TraceErr(System.Reflection.MethodBase.GetCurrentMethod().Name, "File {0} doesn't exist", filePath);
                // A missing file is reported through Status and the event rather than thrown, and
                // the caller gets null instead of an async result.
                UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "File to upload doesn't exist.");
                return null;
            }

            // The status must be running before the worker thread starts, because each token step
            // checks for the running state and throws otherwise.
            Status = UPLOADSTATUS.STATUS_RUNNING;
            ClearErrorMessage();

            FileInfo uploadFileInfo = new FileInfo(filePath);
            this.mUploadFilePath = filePath;
            this.mUploadFileName = uploadFileInfo.Name;
            this.mUploadFileSize = uploadFileInfo.Length;
            this.mSrNumber = srNumber ?? string.Empty; // If null set the string empty
            // An empty description is replaced with StaticMethods.Description, so the desc
            // parameter is always sent when that value is not empty.
            this.mSrDescription = String.IsNullOrEmpty(description) ? StaticMethods.Description : description; 
            this.mUploadReason = reason ?? string.Empty; // If null set the string empty

            // The below code is written to match CIS Client code. Make sure the last chunk is with residue bytes besides chunk size
            this.mTotalChunkCount = (int)((this.mUploadFileSize - 1) / CHUNK_SIZE) + 1;
            this.mNextChunkIndex = 0;

            this.mNumberOfRunningThreads = 0;
            this.mNumberOfChunksUploaded = 0;
            this.mProgress = -1;
            this.mUploadComplete = false;

            // Created in the signaled state, so waiting on it before any chunk starts doesn't
            // block.
            this.mUploadChunkEvent = new ManualResetEvent(true);

            Logger.TraceMsg(System.Reflection.MethodBase.GetCurrentMethod().Name, "File Name: {0}, Size: {1}, NumOfChunks: {2}", mUploadFileName, mUploadFileSize, mTotalChunkCount);

            // All sign-in and chunk dispatch happens on this thread. StartUpload returns without
            // waiting for it.
            Thread thread = new Thread(this.Run);
            CISUploadAsyncResult ar = new CISUploadAsyncResult(this, thread);

            // Using the CISUploadAsyncResult class, client request can wait until the operation is complete
            thread.Start(ar);
            return ar;
        }

        private bool CanStop()
        {
            // Stopping is refused once every chunk has been dispatched and no chunk thread is
            // still running. At that point the result is about to be, or already is, final.
            return !this.IsFinal()
                    && (this.Status == UPLOADSTATUS.STATUS_RUNNING
                        || this.Status == UPLOADSTATUS.STATUS_PAUSE
                        || this.Status == UPLOADSTATUS.STATUS_ERROR);
        }

        private bool IsFinal()
        {
            lock (mInstanceLock)
            {
                // Dispatched means claimed, not finished. Both conditions are needed before the
                // work counts as final.
                return (this.mNextChunkIndex >= this.mTotalChunkCount) && (this.mNumberOfRunningThreads <= 0);
            }
        }

        private bool IsUploadComplete()
        {
            lock (this.mInstanceLock)
            {
                return this.mUploadComplete;
            }
        }

        public void StopUpload()
        {
            if (CanStop())
            {
                UpdateStatus(UPLOADSTATUS.STATUS_CANCELLED, "Upload stopped by user");
            }
        }

        private void Run(object arg)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            CISUploadAsyncResult asyncState = null;

            try
            {
                asyncState = (CISUploadAsyncResult)arg;

                RaiseUploadStatusEvent(Message.CISUploadMessage_PrepareUploadData);

                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Getting identity token...");
                // The tokens are obtained in a fixed order, each one sent to get the next:
                // identity, then grant, then upload token, then upload id. A null at any step ends
                // the run as fatal.
                SecureString identityToken = GetIdentityToken();
                if (identityToken == null)
                {
                    throw new GenericLTSRAssistantException(Message.CISUploadError_GetIdentityTokenError);
                }

                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Getting upload grant token...");
                SecureString uploadGrantToken = GetUploadGrantToken(identityToken);
                if (uploadGrantToken == null)
                {
                    throw new GenericLTSRAssistantException(Message.CISUploadError_GetUploadGrantTokenError);
                }
                
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Getting upload token...");
                SecureString uploadToken = GetUploadToken(uploadGrantToken);
                if (uploadToken == null)
                {
                    throw new GenericLTSRAssistantException(Message.CISUploadError_GetUploadTokenError);
                }

                // The upload token is kept as a plain string because every chunk request sends it
                // in a header.
                uploadToken.Unpack(out mUploadToken);

                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Getting upload id...");
                string uploadId = this.GetUploadId(this.mUploadToken);
                if (string.IsNullOrEmpty(uploadId))
                {
                    throw new GenericLTSRAssistantException(Message.CISUploadError_GetUploadIdError);
                }
                else
                {
                    this.mUploadId = uploadId;
                }

                UploadChunks();

                // If the run stopped because of a cancel or an error, mUploadComplete stays false
                // and the status is left as it was set elsewhere.
                if (this.IsUploadComplete())
                {
                    Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "All chunks have been uploaded");
                    ClearErrorMessage();
                    UpdateStatus(UPLOADSTATUS.STATUS_COMPLETE);
                }
            }
            catch (GenericLTSRAssistantException ex)
            {
                UpdateStatus(UPLOADSTATUS.STATUS_FATAL, ex.Message);
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, false);
            }
            catch (Exception ex)
            {
                UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "Unknown Error");
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, false);
            }
            finally
            {
                if (asyncState != null)
                {
                    asyncState.MarkCompleted();
                }

                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");
            }
        }
           
        #endregion

        #region Upload chunks methods

        private void UploadChunks()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            this.mProgress = 0;

            while (true)
            {
                // A cancel or fatal error from any chunk thread changes Status. That stops new
                // chunks from being dispatched, while chunks already running are allowed to
                // finish.
                if (this.Status != UPLOADSTATUS.STATUS_RUNNING && this.Status != UPLOADSTATUS.STATUS_ERROR)
                {
                    break;
                }

                // Conditions where we need to wait to make sure running threads are maitained to be below 5 at any instance 
                if (this.mNumberOfRunningThreads >= MAXTHREADS)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // One we have finished uploading all the chunks, exit out of this thread
                // Cannot rely on mNumberOfChunksUploaded as it is incremented in upload thread and may not be uploaded all at this point
                // Conditions where we need to move forward to exit the method
                if (this.mNextChunkIndex >= this.mTotalChunkCount)
                {
                    break;
                }

                int chunkId = -1;

                // This block holds true when -
                // 1. The number of threads uploading chunks are less than 5 at a time
                // 2. NextChunkIndex is Less than TotalChunkCount
                // Start the chunk upload by incrementing mNextChunkIndex locally 
                lock (this.mInstanceLock)
                {
                    //double check inside the lock. The state could have changed after we left the entry checking
                    if (this.mNumberOfRunningThreads >= MAXTHREADS)
                    {
                        //make sure we wait on the event when the thread count is exceeded
                        continue;
                    }
                    chunkId = this.mNextChunkIndex++;
                    this.mNumberOfRunningThreads++;
                    // The event is reset before the thread starts and is set again only when the
                    // running count drops back to 0. This way the WaitOne below blocks until every
                    // dispatched chunk thread has finished.
                    this.mUploadChunkEvent.Reset();
                    Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Number of running threads (Add): {0}, Chunk ID: {1}", this.mNumberOfRunningThreads, chunkId);
                }

                // This thread is run/not run outside the lock
                new Thread(this.UploadChunkThreadProc)
                {
                    Name = "Upload Chunk Thread",
                    IsBackground = true
                }.Start(chunkId);
            }

            // Returns right away if no chunk thread was ever started, because the event was
            // created in the signaled state.
            this.mUploadChunkEvent.WaitOne();
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");
        }

        private void UploadChunkThreadProc(object arg)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            int chunkId = (int)arg;
            try
            {
                // Open the file associated with the class and seek to the offset to start uploading 
                int bytesRead = 0;
                long chunkOffset = 0;
                byte[] chunkBuffer = null;

                try
                {
                    using (FileStream source = System.IO.File.OpenRead(this.mUploadFilePath))
                    {
                        // Get chunk for each thread
                        // Note: chunkOffset and chunkBuffer variable will be different for each chunk since CIS client allocates
                        // new memory at every invoke of run method (the difference is in protocol implementation)
                        chunkOffset = chunkId * (long)CHUNK_SIZE;
                        long remainingBytesFromFile = (this.mUploadFileSize - chunkOffset);
                        // Every chunk but the last reads CHUNK_SIZE bytes, and the last reads only
                        // the remainder. The cast to int when reading is safe because the value
                        // never exceeds CHUNK_SIZE.
                        long bytesToRead = remainingBytesFromFile > CHUNK_SIZE ? CHUNK_SIZE : remainingBytesFromFile;

                        source.Seek(chunkOffset, SeekOrigin.Begin);

                        chunkBuffer = new byte[bytesToRead];
                        // A single Read is expected to fill the whole buffer. A short read is
                        // treated as a failure and is not retried.
                        bytesRead = source.Read(chunkBuffer, 0, (int)bytesToRead);

                        // Check to make sure if the bytes to be uploaded are read into the buffer
                        if (bytesRead != bytesToRead)
                        {
                            Logger.TraceErr(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("File Read failed for {0}. ChunkId: {1}, Read Bytes: {2}", this.mUploadFileName, chunkId, bytesRead));
                            throw new GenericLTSRAssistantException("Reading file failed.");
                        }

                        Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "ChunkId: {0}, Read Bytes: {1}", chunkId, bytesRead);
                    }
                }
                catch (GenericLTSRAssistantException)
                {
                    // no need to wrap this in another exception
                    throw;
                }
                catch (Exception ex)
                {
                    throw new GenericLTSRAssistantException("Reading file failed.", ex);
                }

                string md5sum;
                using (MD5 md5 = MD5.Create())
                {
                    md5sum = CommonUtils.ConvertBytesToHex(md5.ComputeHash(chunkBuffer, 0, bytesRead));
                }

                // Prepare the request being sent to CIS service
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("id", this.mUploadId);
                // Offset and size let the server place this chunk independently, which is what
                // allows chunks to arrive out of order.
                parameters.Add("offset", chunkOffset);
                parameters.Add("size", bytesRead);
                parameters.Add("data", Convert.ToBase64String(chunkBuffer));
                // The MD5 is computed over the raw chunk bytes, not the base64 text, and sent as
                // hex. A mismatch comes back as a 400 error with the md5_mismatch reason.
                parameters.Add("md5", md5sum);


                Uri url = new Uri(mRttfUrl, mFeedsRelativeUrl + "upload_chunk/");

                string jsonResponse = "";
                Int32 responseCode = SendJsonWebRequest(url, parameters, out jsonResponse, this.mUploadToken);
                if (WebRequestHelper.SUCCESS == responseCode)
                {
                    // Any non-empty status is accepted for chunks before the last one. Only the
                    // final completion is checked against the value COMPLETE.
                    var uploadStatus = GetResponseProperty<string>(jsonResponse, "status");
                    if (string.IsNullOrEmpty(uploadStatus))
                    {
                        throw new GenericLTSRAssistantException("Upload Chunk status can not be retrieved");
                    }

                    lock (mInstanceLock)
                    {
                        // This increment already runs under mInstanceLock, so the completion check
                        // that follows sees a count no other chunk thread can change in between.
                        Interlocked.Increment(ref this.mNumberOfChunksUploaded);

                        // NOTE: The CIS Specification describes the status as exact uppercase "COMPLETE", as we are getting in response "Complete" to be safe we are using case insensitive check
                        // The reply to the chunk that completes the bundle can be counted before the
                        // replies to chunks sent alongside it, so a COMPLETE from any chunk counts.
                        mUploadComplete |= string.Equals(uploadStatus, "COMPLETE", StringComparison.OrdinalIgnoreCase);

                        // check if the current chunk is the last one and that the upload has been reported complete
                        if (mNumberOfChunksUploaded == mTotalChunkCount)
                        {
                            if (!mUploadComplete)
                            {
                                // Thrown while the lock is held, and caught below, which marks the
                                // whole upload as fatal even though every chunk was sent.
                                throw new GenericLTSRAssistantException("Last upload chunk status is not COMPLETE.");
                            }
                        }
                    }

                    UpdateProgress();
                    Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Upload Status for Chunk {0} : {1}", chunkId, uploadStatus);
                }
                else
                {
                    HandleWebResponseError(responseCode, jsonResponse);
                }
            }
            catch (GenericLTSRAssistantException gex)
            {
                // A fatal error in one chunk sets the shared Status, which makes the dispatcher
                // stop starting new chunks.
                UpdateStatus(UPLOADSTATUS.STATUS_FATAL, gex.Message);
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, gex, true, true);      // no need to re-throw here
            }
            catch (Exception ex)
            {
                UpdateStatus(UPLOADSTATUS.STATUS_FATAL, "Unknown Error");
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, false);
            }
            finally
            {
                lock (this.mInstanceLock)
                {
                    // Runs on every path, success or failure, so the dispatcher's thread count and
                    // the final WaitOne never wait on a thread that has already exited.
                    this.mNumberOfRunningThreads--;
                    Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Number of running threads (Remove): {0}, Chunk ID: {1}", this.mNumberOfRunningThreads, chunkId);
                    if (this.mNumberOfRunningThreads == 0)
                    {
                        // The count and the event are changed together under the lock, so a new
                        // dispatch can't slip in between the decrement and the Set.
                        this.mUploadChunkEvent.Set();
                    }
                }
            }
        }
        #endregion
    }
}
