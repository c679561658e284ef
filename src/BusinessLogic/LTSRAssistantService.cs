using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using CommonLib.ToolsConifgService;
using Obrotro.LTSRAssistant.BusinessLogic.Tasks;
using Obrotro.LTSRAssistant.CISIntegration;
using Obrotro.LTSRAssistant.Common;
using Obrotro.LTSRAssistant.ComplianceValidation;
using Obrotro.LTSRAssistant.Crypto;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Reporting;
using Obrotro.LTSRAssistant.Utilities;
using Obrotro.LTSRAssistant.Utilities.Compression;
using SerializedObjects = Obrotro.LTSRAssistant.Reporting.SerializedObjects;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    /// <summary>
    /// Encapsulates all of the business logic for the LTSRAssistant Tool.
    /// </summary>
    public class LTSRAssistantService
    {
        #region Private Constants
        public const int ICMP_ECHO_TIMEOUT = 3000; // ICMP Echo timeout in milliseconds
        #endregion

        #region Private Static Variables
        private static readonly LTSRAssistantService mInstance = new LTSRAssistantService();
        /// <summary>
        /// This static field is shared by every instance. It holds the rule set version of the most
        /// recent validation, and both the validation engine and the report generator read it.
        /// </summary>
        public static string mRuleSetVersion = null;
        #endregion

        #region Private Variables. Lock mInstanceLock before accessing.
        private readonly object mInstanceLock = new object();
        private AsyncComplianceScanResult mPendingOperation;
        private string mAssemblyName = string.Empty;
        private string mAssemblyVersion = string.Empty;
        private string mAssemblyFileVersion = string.Empty;
        private string mAssemblyDescription = string.Empty;
        private string mAssemblyProductTitle = string.Empty;
        private string mLogFilePath = string.Empty;
        private bool mInitialized;
        private DateTime mAssemblyCreationTime;
        private readonly IXmlReaderFactory mComplianceRuleXmlSchemaReaderFactory;
        private readonly IXmlReaderFactory mCUMatrixXmlSchemaReaderFactory;
        private CryptoConfiguration mCryptoConfig;
        private List<string> mReportCsvFiles;
        private string mReportXmlForCISFile;
        private string mReportCsvForCISFile;
        private string mCISPackagePath = null;
        private ComplianceScanTask mUIScanTask;
        private Thread mUIScanThread;
        #endregion

        #region Public Constructor

        /// <summary>
        /// Empty default constructor.
        /// </summary>
        public LTSRAssistantService()
        {
            // The rule and matrix reader factories stay null until InitializeXmlConfiguration sets
            // them. The schema factories come from embedded resources and are always present.
            ComplianceRuleXmlReaderFactory = null;
            CUMatrixXmlReaderFactory = null;
            mComplianceRuleXmlSchemaReaderFactory = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.ComplianceRulesXmlSchema);
            mCUMatrixXmlSchemaReaderFactory = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.CumulativeUpdateMatrixXmlSchema);
        }

        #endregion

        #region Public Event Handlers

        public event CertificatePinningEventHandler CertificatePinningEvent;
        public event Obrotro.LTSRAssistant.CISIntegration.UploadStatusDelegate UploadStatusEvent;
        #endregion

        #region Public Properties

        private CachedProperties mCachedProperties;

        /// <summary>
        /// Gets or sets the factory object used to create a compliance rules xml reader.
        /// </summary>
        public IXmlReaderFactory ComplianceRuleXmlReaderFactory { get; set; }
        /// <summary>
        /// Gets or sets the factory object used to create a cumulative updates matrix xml reader.
        /// </summary>
        public IXmlReaderFactory CUMatrixXmlReaderFactory { get; set; }
        /// <summary>
        /// Gets the factory object used to create a compliance rules xml schema reader.
        /// </summary>
        public IXmlReaderFactory ComplianceRuleXmlSchemaReaderFactory
        {
            get { return mComplianceRuleXmlSchemaReaderFactory; }
        }
        /// <summary>
        /// Gets the factory object used to create a cumulative updates matrix xml schema reader.
        /// </summary>
        public IXmlReaderFactory CUMatrixXmlSchemaReaderFactory
        {
            get { return mCUMatrixXmlSchemaReaderFactory; }
        }

        /// <summary>
        /// Gets or sets the address of sdk_admin port
        /// </summary>
        public string SDKAdminAddress { get; set; }

        /// <summary>
        /// Gets or sets the address of vda_register port
        /// </summary>
        public string VDARegisterAddress { get; set; }

        #endregion Public Properties

        #region Constructors, Singleton implementation

        /// <summary>
        /// Gets the singleton instance of this class.
        /// </summary>
        public static LTSRAssistantService Instance
        {
            get
            {
                return mInstance;
            }
        }
        #endregion Constructors, Singleton implementation

        #region Private Methods

        /// <summary>
        /// Downloads the compliance rules XML string from a web location.
        /// </summary>
        /// <returns>The compliance rules XML string.</returns>
        /// <exception cref="GenericLTSRAssistantException">If the file cannot be downloaded.</exception>
        private string DownloadComplianceRulesXml()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");

            ToolsConfigServiceProxy.ToolName = "ltsrassistant";
            ToolsConifgResult result = ToolsConfigServiceProxy.GetTextConfig("1.8/Rules/en-US/ComplianceRules.xml", null);
            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "ComplianceRules.xml file Url Path: {0}", result.Url);
            if (!result.Success)
            {
                throw new GenericLTSRAssistantException(
                    string.Format("{0} {1}", Message.Exception_ComplianceRulesDownloadFailure, result.ErrorString));
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            return result.StringContent;
        }

        /// <summary>
        /// Downloads the cumulative update matrix XML string from a web location.
        /// </summary>
        /// <returns>The cumulative update matrix XML string.</returns>
        /// <exception cref="GenericLTSRAssistantException">If the file cannot be downloaded.</exception>
        private string DownloadCumulativeUpdateMatrixXml()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            ToolsConfigServiceProxy.ToolName = "ltsrassistant";
            ToolsConifgResult result = ToolsConfigServiceProxy.GetTextConfig("1.8/UpdateMatrix/en-US/CumulativeUpdateMatrix.xml", null);
            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "CumulativeUpdateMatrix.xml file Url Path: {0}", result.Url);
            if (!result.Success)
            {
                throw new GenericLTSRAssistantException(
                    string.Format("{0} {1}", Message.Exception_CumulativeUpdateDownloadFailure, result.ErrorString));
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            return result.StringContent;
        }

        #endregion Private Methods

        #region Initialization and Shutdown of LTSRAssistantService service class

        /// <summary>
        /// Calling this function will initialize the LTSRAssistantService.  The initialization involves initializing the Logger and the Crypto submodules and
        /// then reading in the configuration XML files and validating them against it's schemas.
        /// This function can only be called once.
        /// </summary>
        /// <param name="assemblyName">The assembly name.</param>
        /// <param name="assemblyVersion">The assembly product version.</param>
        /// <param name="assemblyFileVersion">The assembly file version.</param>
        /// <param name="assemblyDescription">The assembly description.</param>
        /// <param name="assemblyProductTitle">The assembly product title.</param>
        /// <param name="logOutputDirectory">Output directory to store log files</param>
        /// <param name="appDataDirectory">AppData directory to store application config files</param>
        /// <param name="loggingConfiguration">The information required to initialize the logging library</param>
        public void Initialize(LoggingConfiguration loggingConfiguration, string assemblyName, string assemblyVersion, string assemblyFileVersion, string assemblyDescription,
            string assemblyProductTitle, DateTime assemblyCreationTime, string logOutputDirectory, string appDataDirectory)
        {
            Initialize(loggingConfiguration, assemblyName, assemblyVersion, assemblyFileVersion, assemblyDescription, assemblyProductTitle, assemblyCreationTime, logOutputDirectory, appDataDirectory, true);
        }

        /// <summary>
        /// Calling this function will initialize the LTSRAssistantService.  The initialization involves initializing the Logger and the Crypto submodules and
        /// then reading in the configuration XML files and validating them against it's schemas.
        /// This function can only be called once.
        /// </summary>
        /// <param name="assemblyName">The assembly name.</param>
        /// <param name="assemblyVersion">The assembly product version.</param>
        /// <param name="assemblyFileVersion">The assembly file version.</param>
        /// <param name="assemblyDescription">The assembly description.</param>
        /// <param name="assemblyProductTitle">The assembly product title.</param>
        /// <param name="logOutputDirectory">Output directory to store log files</param>
        /// <param name="appDataDirectory">AppData directory to store application config files</param>
        /// <param name="loggingConfiguration">The information required to initialize the logging library</param>
        /// <param name="downloadConfigFiles">True, if we want to download compliance rules and cumulative updates matrix, otherwise, false</param>
        public void Initialize(LoggingConfiguration loggingConfiguration, string assemblyName, string assemblyVersion, string assemblyFileVersion, string assemblyDescription,
            string assemblyProductTitle, DateTime assemblyCreationTime, string logOutputDirectory, string appDataDirectory, bool downloadConfigFiles)
        {
            // If this service has already been initialized, then ignore
            if (!mInitialized)
            {
                // This is double-checked initialization. The outer check skips the lock once
                // initialized, and the inner check stops two racing callers from both
                // initializing. If any step throws, mInitialized stays false and a later call
                // retries everything.
                lock (mInstanceLock)
                {
                    if (!mInitialized)
                    {
                        mAssemblyName = assemblyName;
                        mAssemblyVersion = assemblyVersion;
                        mAssemblyFileVersion = assemblyFileVersion;
                        mAssemblyDescription = assemblyDescription;
                        mAssemblyProductTitle = assemblyProductTitle;
                        mAssemblyCreationTime = assemblyCreationTime;
                        InitializeLogging(loggingConfiguration, logOutputDirectory);
                        InitializeCrypto(appDataDirectory);
                        if (downloadConfigFiles)
                        {
                            // Without downloaded configuration, the rule and matrix reader
                            // factories stay null, and any later compliance validation or report
                            // generation would dereference them.
                            InitializeXmlConfiguration();
                        }
                        // This is set only after every step succeeds, including the XML download
                        // and schema validation when it was requested.
                        mInitialized = true;
                    }
                }
            }
        }

        private void InitializeLogging(LoggingConfiguration loggingConfiguration, string logOutputDirectory)
        {
            // The logging switches are written into AppSettings before Logger.Init, which is
            // presumably where the logger reads them. Changing the order would make Init miss
            // these values. They go through the exe's configuration, saved and then refreshed,
            // because the in-memory AppSettings collection can be read-only.
            System.Configuration.Configuration exeConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            Action<string, string> setAppSetting = (key, value) => { exeConfiguration.AppSettings.Settings.Remove(key); exeConfiguration.AppSettings.Settings.Add(key, value); };
            setAppSetting("LogToConsole", loggingConfiguration.LogToConsole ? "1" : "0");
            setAppSetting("LogToCDF", loggingConfiguration.LogToCDF ? "1" : "0");
            setAppSetting("LogToDebug", loggingConfiguration.LogToDebug ? "1" : "0");
            setAppSetting("LogToFile", loggingConfiguration.LogToFile ? "1" : "0");
            if (loggingConfiguration.LogToFile)
            {
                string logFile = loggingConfiguration.LogFile;
                if (string.IsNullOrEmpty(logFile))
                {
                    logFile = StaticMethods.GetLogFilePath(logOutputDirectory, mAssemblyName);
                }
                mLogFilePath = logFile;
                setAppSetting("LogFileName", logFile);
            }
            exeConfiguration.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            string initializationMessage = string.Format(CultureInfo.InvariantCulture, "{0} Version: {1}{2}\r\n.Net Runtime: {3}\r\nPowerShell Version: {4}", mAssemblyName,
                mAssemblyFileVersion, (CommonUtils.IsAdministrator() ? " Admin" : " Non-Admin") + " user", Environment.Version, PSHelper.GetPSVersion());
            Logger.Init("LTSRAssistant", "LTSRAssistant", "2CA974C5-D54D-48F9-9344-16B28B26E146");
            Logger.TraceMsgNoSrc(initializationMessage);
        }

        private void InitializeCrypto(string appDataDirectory)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            mCryptoConfig = new CryptoConfiguration(appDataDirectory);
            mCryptoConfig.RemoteCertificateValidationCallback += RemoteCertificateValidationCallback;
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        private void RaiseCertificatePinningEvent(CertificatePinningEventArgs args)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            // In the cases that we don't have a callback registered or an error occurs, we want to refuse the connection attempt.
            args.AbortConnection = true;
            if (CertificatePinningEvent == null)
            {
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "CertificatePinningEvent callback is not registered.");
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
                return;
            }
            try
            {
                CertificatePinningEvent.Invoke(this, args);
            }
            catch (Exception ex)
            {
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "CertificatePinningEvent threw an exception. Handling the exception by logging it.");
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, false);
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        private bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            // The sender is cast to HttpWebRequest, so any other sender type throws here.
            var request = (HttpWebRequest)sender;
            var uri = request.RequestUri;
            // The pinning event receives only the scheme and authority, so handlers decide per
            // host and not per path.
            var args = new CertificatePinningEventArgs(new Uri(uri.Scheme + "://" + uri.Authority), certificate);
            RaiseCertificatePinningEvent(args);
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            return !args.AbortConnection;
        }

        private static bool CheckTestMode()
        {
            object testModeValue = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\LTSRAssistant", "TestMode", 0);
            // Only a DWORD value of 1 enables test mode. A missing key makes GetValue return null,
            // and a string value fails the int? cast, so both count as off.
            return (testModeValue as int?) == 1;
        }

        private void InitializeXmlConfiguration()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            try
            {
                bool testMode = CheckTestMode();
                string complianceRuleXmlString;
                string cumulativeUpdateMatrixXmlString;
                string binDir = StaticMethods.ExePath;

                // Get the compliance rule xml.
                if (testMode)
                {
                    Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Test mode is set, reading xml files from local folder");

                    // In test mode, the rule files are read from the executable directory in place
                    // of being downloaded. They are still validated against the embedded schemas
                    // below.
                    complianceRuleXmlString = File.ReadAllText(binDir + "\\compliancerules.xml", Encoding.UTF8);
                }
                else
                {
                    complianceRuleXmlString = DownloadComplianceRulesXml();
                }
                ComplianceRuleXmlReaderFactory = new XmlStringReaderFactory(complianceRuleXmlString);

                // Verify the compliance rule xml against its schema.
                using (XmlReader complianceRuleXmlSchemaReader = ComplianceRuleXmlSchemaReaderFactory.Create())
                {
                    using (XmlReader complianceRuleXmlReader = ComplianceRuleXmlReaderFactory.Create())
                    {
                        XmlUtils.ValidateXml(complianceRuleXmlReader, complianceRuleXmlSchemaReader);
                    }
                }

                // Get the cumulative update matrix xml.
                if (testMode)
                {
                    cumulativeUpdateMatrixXmlString = File.ReadAllText(binDir + "\\cumulativeupdatematrix.xml", Encoding.UTF8);
                }
                else
                {
                    cumulativeUpdateMatrixXmlString = DownloadCumulativeUpdateMatrixXml();
                }
                CUMatrixXmlReaderFactory = new XmlStringReaderFactory(cumulativeUpdateMatrixXmlString);

                // Verify the cumulative update xml against its schema.
                using (XmlReader cumulativeUpdatesMatrixSchemaReader = CUMatrixXmlSchemaReaderFactory.Create())
                {
                    using (XmlReader cumulativeUpdatesMatrixReader = CUMatrixXmlReaderFactory.Create())
                    {
                        XmlUtils.ValidateXml(cumulativeUpdatesMatrixReader, cumulativeUpdatesMatrixSchemaReader);
                    }
                }
            }
            catch (GenericLTSRAssistantException)
            {
                // Keep the existing exception if it's already a GenericLTSRAssistantException type.
                throw;
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, true);
                throw new GenericLTSRAssistantException(Message.Exception_FailedXmlConfigurationInitialization);
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }
        #endregion  Initialization and Shutdown of LTSRAssistantService service class

        #region Public Methods

        /// <summary>
        /// Performs a compliance scan.
        /// </summary>
        /// <param name="parameters">The compliance scan parameters required to perform the scan.</param>
        public void Scan(ComplianceScanParameters parameters)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");

            // Start scan
            IAsyncResult asyncResult = BeginScan(parameters, null, null);

            // and wait for it to complete. Throws exception.
            EndScan(asyncResult);
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        /// <summary>
        /// Performs a compliance scan asynchronously.  Check the <see cref="IsCompleted"/> property or the <see cref="System.AsyncCallback" /> provided to determine when the compliance
        /// scan has completed.  The <see cref="ProgressValue"/> and <see cref="ProgressMinimum"/> and <see cref="ProgressMaximum"/> properties can be used
        /// to query the progress of the compliance scan.  Once the compliance scan has been completed, <see cref="EndScan"/> must be called to cleanup the state of this
        /// LTSRAssistantService object.
        /// </summary>
        /// <param name="parameters">The compliance scan parameters required to perform the scan.</param>
        /// <param name="userCallback">The System.AsyncCallback delegate that will be executed when the scan completes. Pass null if not used.</param>
        /// <param name="stateObject">A user-defined object that qualifies or contains information about the scan. Pass null if not used.</param>
        /// <returns>An System.IAsyncResult object that represents the asynchronous scan operation.</returns>
        public IAsyncResult BeginScan(ComplianceScanParameters parameters, AsyncCallback userCallback, object stateObject)
        {
            // The whole begin sequence runs under the instance lock, and the lock is reentrant on
            // the same thread, so the nested lock below is effectively a no-op.
            lock (mInstanceLock)
            {
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
                if (parameters == null)
                {
                    throw new ArgumentNullException("parameters");
                }
                parameters.Validate();

                // Only allow one operation per instance of this class
                if (mPendingOperation != null)
                {
                    throw new InvalidOperationException(Message.Exception_TooManyComplianceScanOperations);
                }

                // Create new operation
                AsyncComplianceScanResult result = new AsyncComplianceScanResult(parameters, userCallback, stateObject);

                // Assign the new operation
                lock (mInstanceLock)
                {
                    mPendingOperation = result;
                }

                // Start scan
                InternalBeginScan(result);
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
                return result;
            }
        }

        /// <summary>
        /// Waits for the pending asynchronous scan operation to complete and then cleans up the state of this
        /// LTSRAssistantService object.  If the compliance scan has not been completed, this function will block the current thread
        /// until it has completed.  The <see cref="ProgressValue"/> and <see cref="ProgressMinimum"/> and <see cref="ProgressMaximum"/> properties can be used
        /// to query the progress of the compliance scan.
        /// </summary>
        /// <param name="asyncResult">The System.IAsyncResult that represents the asynchronous scan operation.</param>
        public void EndScan(IAsyncResult asyncResult)
        {
            lock (mInstanceLock)
            {
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
                // Verify the given async result object.
                if (asyncResult == null)
                {
                    throw new ArgumentNullException("asyncResult");
                }
                if (mPendingOperation == null)
                {
                    throw new InvalidOperationException(Message.Exception_NoPendingComplianceScanOperation);
                }
                // Only the result returned by the most recent BeginScan is accepted, compared by
                // reference.
                if (mPendingOperation != asyncResult)
                {
                    throw new ArgumentException(string.Format(Message.Exception_BadArgument, "IAsyncResult", asyncResult), "asyncResult");
                }

                InternalEndScan();
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            }
        }

        /// <summary>
        /// Determines if the <see cref="ProgressValue"/> and <see cref="ProgressMinimum"/> and <see cref="ProgressMaximum"/> values have been initialized and are valid.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mPendingOperation == null)
                    {
                        return mCachedProperties.IsCompleted;
                    }
                    return mPendingOperation.IsCompleted;
                }
            }
        }

        /// <summary>
        /// Gets the minimum progress value of the pending operation.  If there is no pending operation, this will return 0.
        /// </summary>
        public int ProgressMinimum
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mPendingOperation == null)
                    {
                        return mCachedProperties.ProgressMinimum;
                    }
                    return mPendingOperation.ProgressMinimum;
                }
            }
        }

        /// <summary>
        /// Gets the maximum progress value of the pending operation.  If there is no pending operation, this will return 0.
        /// </summary>
        public int ProgressMaximum
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mPendingOperation == null)
                    {
                        return mCachedProperties.ProgressMaximum;
                    }
                    return mPendingOperation.ProgressMaximum;
                }
            }
        }

        /// <summary>
        /// Gets the path of the HTML compliance report generated by the pending operation.  If there is no pending operation, this will return an empty string.
        /// </summary>
        public string ReportHtmlFile
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mPendingOperation == null)
                    {
                        return mCachedProperties.ReportHtmlFile;
                    }
                    return mPendingOperation.Parameters.ReportHtmlFile;
                }
            }
        }

        /// <summary>
        /// Gets the path of the XML compliance report generated by the pending operation.  If there is no pending operation, this will return an empty string.
        /// </summary>
        public string ReportXmlFile
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mPendingOperation == null)
                    {
                        return mCachedProperties.ReportXmlFile;
                    }
                    return mPendingOperation.Parameters.ReportXmlFile;
                }
            }
        }

        /// <summary>
        /// Gets the path of the CIS package.  If there is no pending operation, this will return an empty string.
        /// </summary>
        public string ReportCISPackage
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mPendingOperation == null)
                    {
                        return mCachedProperties.CISPackagePath;
                    }
                    return mCISPackagePath;
                }
            }
        }

        /// <summary>
        /// Gets the current progress value of the pending operation.  If there is no pending operation, this will return 0.
        /// </summary>
        public int ProgressValue
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mPendingOperation == null)
                    {
                        return mCachedProperties.ProgressValue;
                    }
                    return mPendingOperation.ProgressValue;
                }
            }
        }

        /// <summary>
        /// Gets the progress message of the current pending operation.
        /// </summary>
        public string ProgressMessage
        {
            get
            {
                lock (mInstanceLock)
                {
                    if (mPendingOperation == null)
                    {
                        return mCachedProperties.ProgressMessage;
                    }
                    return mPendingOperation.ProgressMessage;
                }
            }
        }

        private static Dictionary<ProductType, List<string>> TransformKeys(Dictionary<MachineType, List<string>> source, Func<MachineType, ProductType> func)
        {
            Dictionary<ProductType, List<string>> result = new Dictionary<ProductType, List<string>>(source.Count);
            foreach (KeyValuePair<MachineType, List<string>> pair in source)
            {
                // Add throws if the converter maps two machine types to the same product type.
                result.Add(func(pair.Key), pair.Value);
            }
            return result;
        }

        /// <summary>
        /// Removes machines with duplicate names.  Only the first machine with a given name will remain.  This is a hack to work around the fact that some
        /// deeper parts of the code depend on the machine names being unique.
        /// </summary>
        /// <param name="controllerName">The name of the controller.</param>
        /// <param name="machines">The list of VDA machines.</param>
        /// <returns>A new list of VDA machines with duplicates found in the controllerName and each other removed.</returns>
        private Dictionary<ProductType, List<string>> RemoveDuplicateMachineNames(string controllerName, Dictionary<ProductType, List<string>> machines)
        {
            // Early termination if there is nothing to filter
            if (machines == null || machines.Count < 1)
            {
                return machines;
            }
            if (string.IsNullOrEmpty(controllerName))
            {
                throw new ArgumentNullException("controllerName");
            }

            // Create a new Dictionary in order to not modify the original.
            Dictionary<ProductType, List<string>> result = new Dictionary<ProductType, List<string>>(machines.Count);

            HashSet<string> seenMachines = new HashSet<string>();
            // Mark that we've already seen the name of the controller before we start checking VDA machines.
            seenMachines.Add(controllerName);

            foreach (ProductType key in machines.Keys)
            {
                List<string> vdaMachines = machines[key];

                // Create a new list in order to not modify the original.
                List<string> vdaMachinesWithNoDuplicates = new List<string>();
                foreach (string name in vdaMachines)
                {
                    if (!seenMachines.Contains(name))
                    {
                        seenMachines.Add(name);
                        vdaMachinesWithNoDuplicates.Add(name);
                    }
                }
                // Only add the filtered list if there is something in it.
                if (vdaMachinesWithNoDuplicates.Count > 0)
                {
                    result.Add(key, vdaMachinesWithNoDuplicates);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks the results of all of the scan AsyncResults to see if an error occurred.
        /// Also checks to see if all Scanners are completed.
        /// </summary>
        /// <param name="asyncResults">The collection of AsyncResults returned by each instance of Scanner.ScanHost().</param>
        /// <exception cref="InvalidOperationException">When one or more scanners report an in-progress or error state or the DDC scanner reports a Fatal error.</exception>
        private void CheckScanAsyncResultsForErrors(IEnumerable<IAsyncResult> asyncResults)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            int numScannersWithErrors = 0;
            int numScannersComplete = 0;
            int numScanners = 0;
            int numAsyncResults = 0;
            StringBuilder sb = new StringBuilder();
            StringBuilder sbFatal = new StringBuilder();
            foreach (IAsyncResult asyncResult in asyncResults)
            {
                DDCScanAsyncResult ddcAsyncResult = asyncResult as DDCScanAsyncResult;
                numAsyncResults++;
                Scanner scanner = asyncResult.AsyncState as Scanner;
                if (scanner != null)
                {
                    numScanners++;
                    if (scanner.IsError)
                    {
                        numScannersWithErrors++;
                        if (ddcAsyncResult != null && ddcAsyncResult.IsFatalError)
                        {
                            foreach (ScanErrorRecord scanError in scanner.GetErrors())
                            {
                                if (scanError.PSException != null)
                                {
                                    Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Detected a PowerShell exception");
                                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, scanError.PSException, true, false);
                                }
                                sbFatal.AppendLine(scanError.ErrorMessage);
                            }
                        }
                        else
                        {
                            foreach (ScanErrorRecord scanError in scanner.GetErrors())
                            {
                                if (scanError.PSException != null)
                                {
                                    Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Detected a PowerShell exception");
                                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, scanError.PSException, true, false);
                                }
                                sb.AppendLine(scanError.ErrorMessage);
                            }
                        }
                    }
                    if (scanner.IsCompleted)
                    {
                        numScannersComplete++;
                    }
                }
            }
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "AsyncResults={0} Scanners={1} Completed={2} Errors={3}", numAsyncResults, numScanners, numScannersComplete, numScannersWithErrors);
            // Only a fatal error from the controller scanner aborts here. Ordinary scanner errors
            // are collected into sb but never thrown.
            if (numScannersWithErrors > 0 && sbFatal.Length > 0)
            {
                // Fatal condition, we're probably missing the Obrotro DDC PowerShell commands
                throw new InvalidOperationException(string.Format(Message.Exception_EnvironmentScanHadErrors, numScannersWithErrors, numScanners, sbFatal.ToString()));
            }
            // Every scanner must have completed. A scanner that is still running after the wait
            // means its handle was signalled early.
            if (numScannersComplete != numScanners)
            {
                throw new InvalidOperationException(string.Format(Message.Exception_EnvironmentScansIncomplete, numScannersComplete, numScanners));
            }
            // An async result whose AsyncState is not a Scanner is counted here as a null scanner.
            if (numScanners != numAsyncResults)
            {
                throw new InvalidOperationException(string.Format(Message.Exception_EnvironmentScannerNullObjectsFound, numScanners, numAsyncResults));
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        /// <summary>
        /// Handles a scanner's ScannerStateChanged event by updating <see cref="ProgressMessage"/> and <see cref="ProgressValue"/>
        /// </summary>
        /// <param name="scanner">The Scanner object that has changed states.</param>
        private void HandleScannerStateChangedEvent(Scanner scanner)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            // This handler runs on scanner threads without taking the instance lock, so it reads the
            // pending operation once; EndScan may clear the field meanwhile.
            AsyncComplianceScanResult pendingOperation = mPendingOperation;
            if (pendingOperation != null && scanner != null)
            {
                if (!pendingOperation.IsCancelled && !pendingOperation.IsCompleted)
                {
                    switch (scanner.State)
                    {
                        case ScannerState.Ready:
                            // Ignore.
                            break;
                        case ScannerState.Running:
                            pendingOperation.ProgressMessage = string.Format(Message.ProgressMessage_ScanRunning, scanner.HostNameOrIpv4Address);
                            break;
                        case ScannerState.Completed:
                            pendingOperation.IncrementProgressValue();
                            break;
                        default:
                            // Unexpected scanner state, ignore.
                            break;
                    }
                }
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Scanner host={0} state={1}", scanner.HostNameOrIpv4Address, scanner.State);
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Progress: {0} ({1}/{2})", pendingOperation.ProgressMessage, pendingOperation.ProgressValue, pendingOperation.ProgressMaximum);
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        //To remove the duplicate compliance result scanned from DDC and WinInstallMachine.csv
        public void CheckDuplicateComplianceResult(EnvironmentValidationResult complianceValidationResult)
        {
            Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "entered");
            //Component name list already exist;
            List<Tuple<Obrotro.LTSRAssistant.EnvironmentScanning.ComponentType, string>> componentList = new List<Tuple<Obrotro.LTSRAssistant.EnvironmentScanning.ComponentType, string>>();
            try
            {
                // This snapshot is iterated, while removals go to the live lists. Removing from
                // the snapshot would shift i and skip entries.
                List<Obrotro.LTSRAssistant.EnvironmentScanning.Instance> instanceResults = complianceValidationResult.Environment.InstanceList.ToList();
                int removedCount = 0;
                for (int i = 0; i < instanceResults.Count; i++)
                {
                    bool isDuplicate = false;
                    foreach (Tuple<Obrotro.LTSRAssistant.EnvironmentScanning.ComponentType, string> component in componentList)
                    {
                        // Two instances are duplicates when they match on both component ID and
                        // host name. The first one seen is kept, and every later match is removed.
                        if (component.Item1 == instanceResults[i].HostComponent.ComponentID && component.Item2 == instanceResults[i].HostMachine.HostName)
                        {
                            //This component already done in the compliance result.
                            //Remove from the compliance result - Instance, instance result.
                            int index = i - removedCount;
                            complianceValidationResult.Environment.InstanceList.Remove(complianceValidationResult.Environment.InstanceList[index]);
                            complianceValidationResult.InstanceValidationResults.Remove(complianceValidationResult.InstanceValidationResults[index]);
                            // This instance result is removed, position will change accordingly. 
                            removedCount++;
                            isDuplicate = true;
                            break;
                        }
                    }
                    // Add the compliance instance in the component list
                    //If the duplicates are the removed, then they will not appear in the componentList
                    if (!isDuplicate)
                    {
                        componentList.Add(new Tuple<Obrotro.LTSRAssistant.EnvironmentScanning.ComponentType, string>(instanceResults[i].HostComponent.ComponentID, instanceResults[i].HostMachine.HostName));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, so the report is still generated, possibly with
                // duplicates left in.
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Caught exception during check duplicate compliance result.", ex, true, false);
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exit");
        }

        /// <summary>
        /// This worker thread drives one scan operation. Every exit path must call
        /// SignalNormalTermination or SignalAbnormalTermination on the async result, otherwise
        /// EndScan and InternalEndScan wait on its handle.
        /// </summary>
        private void ComplianceScanThreadProc(object arg)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            AsyncComplianceScanResult asyncResult = null;
            try
            {
                asyncResult = (AsyncComplianceScanResult)arg;
                ComplianceScanParameters parameters = asyncResult.Parameters;
                if (parameters.ScanSite || parameters.ScanMachine)
                {
                    ScanEngineFactory factory = new ScanEngineFactory();
                    ScanEngine scanEngine = factory.Create();
                    if (parameters.ScanSite)
                    {
                        // Cancellation is only checked between phases. A running PowerShell scan
                        // is not interrupted by these checks.
                        if (asyncResult.IsCancelled)
                        {
                            asyncResult.ProgressValue = asyncResult.ProgressMaximum;
                            asyncResult.ProgressMessage = Message.ComplianceScanCancelledByUser;
                            Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Cancelled by user.");
                            // Signal task completion
                            asyncResult.SignalNormalTermination();
                            return;
                        }
                        MachineToProductTypeConverter converter = new MachineToProductTypeConverter();
                        Dictionary<ProductType, List<string>> transformMachineTypes = TransformKeys(parameters.Machines,
                            converter.MachineTypeToProduct);

                        // Names are deduplicated against the controller before scanning, because
                        // downstream code assumes machine names are unique.
                        transformMachineTypes = RemoveDuplicateMachineNames(parameters.DeliveryController, transformMachineTypes);
                        IAsyncResult[] asyncResults = scanEngine.ScanSite(parameters.DeliveryController, transformMachineTypes, parameters.XenServerMachines, parameters.UseSSL, HandleScannerStateChangedEvent);
                        //Wait for all async results to complete
                        ThreadingHelper.WaitAll(asyncResults.TransformCollection(pendingResult => pendingResult.AsyncWaitHandle));
                        CheckScanAsyncResultsForErrors(asyncResults);
                        // Bar should get to 100% once all async scan results have completed
                        asyncResult.ProgressValue = asyncResult.ProgressMaximum;
                        asyncResult.ProgressMessage = string.Empty;

                        CtxEnvironment environment = null;
                        ControllerScanner controllerScanner = null;
                        foreach (IAsyncResult result in asyncResults)
                        {
                            Scanner scanner = result.AsyncState as Scanner;
                            if (scanner is ControllerScanner)
                            {
                                controllerScanner = scanner as ControllerScanner;
                                // The controller scanner's result is the base environment, and
                                // every other scanner's instances are appended to it.
                                environment = controllerScanner.GetResults();
                                break;
                            }
                        }
                        if (controllerScanner != null)
                        {
                            try
                            {
                                if (environment != null)
                                {
                                    // Now get remainder of results. The ControllerScanner returns the very first instance. It is not included here.
                                    foreach (IAsyncResult result in asyncResults)
                                    {
                                        if (asyncResult.IsCancelled)
                                        {
                                            asyncResult.ProgressValue = asyncResult.ProgressMaximum;
                                            asyncResult.ProgressMessage = Message.ComplianceScanCancelledByUser;
                                            // Signal task completion
                                            asyncResult.SignalNormalTermination();
                                            return;
                                        }
                                        Scanner scanner = result.AsyncState as Scanner;
                                        if (scanner != null && scanner != controllerScanner)
                                        {
                                            environment.InstanceList.AddRange(scanner.GetResults().InstanceList);
                                        }
                                    }
                                    // Duplicates can appear when the controller and an agent scan
                                    // report the same machine, so they are removed before
                                    // validation or writing.
                                    environment.RemoveDuplicateScanResults();
                                    if (parameters.ScanOnly)
                                    {
                                        using (XmlWriter writer = XmlWriter.Create(parameters.ScanXmlFile))
                                        {
                                            CtxEnvironmentScanResultWriter scanResultWriter = new CtxEnvironmentScanResultWriter(writer);
                                            scanResultWriter.Write(environment, null);
                                        }
                                    }
                                    else
                                    {
                                        //For the detected VDA of windows client 10 OS version and detected VDA with product build no smaller than 82200
                                        environment.EvaluateWin10VDACount();
                                        EnvironmentValidationResult complianceValidationResult = PerformComplianceValidation(environment);

                                        CheckDuplicateComplianceResult(complianceValidationResult);
                                        GenerateComplianceReport(complianceValidationResult, parameters.ReportHtmlFile, parameters.ReportXmlFile, Encoding.UTF8, true);
                                        //generate the CIS package in the scan stage
                                        GenerateCISPackage(parameters.ReportHtmlFile, parameters.ReportXmlFile);
                                    }
                                }
                            }
                            finally
                            {
                                // Every scanner is disposed here, even on cancellation or an
                                // exception. The early return inside the try still runs this
                                // block.
                                foreach (IAsyncResult result in asyncResults)
                                {
                                    Scanner scanner = result.AsyncState as Scanner;
                                    if (scanner != null)
                                    {
                                        scanner.Dispose();
                                    }
                                }
                                controllerScanner = null;
                            }
                        }
                    }
                    else
                    {
                        if (asyncResult.IsCancelled)
                        {
                            asyncResult.ProgressValue = asyncResult.ProgressMaximum;
                            asyncResult.ProgressMessage = Message.ComplianceScanCancelledByUser;
                            Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Cancelled by user.");
                            // Signal task completion
                            asyncResult.SignalNormalTermination();
                            return;
                        }
                        // The Scan Local Machine Local box mode
                        IAsyncResult scanResult = scanEngine.ScanLocalMachine(parameters.UseSSL, HandleScannerStateChangedEvent);
                        scanResult.AsyncWaitHandle.WaitOne();
                        CheckScanAsyncResultsForErrors(new IAsyncResult[] { scanResult });
                        // Bar should get to 100% once all async scan results have completed
                        asyncResult.ProgressValue = asyncResult.ProgressMaximum;
                        asyncResult.ProgressMessage = string.Empty;
                        Scanner scanner = scanResult.AsyncState as Scanner;
                        if (scanner != null)
                        {
                            try
                            {
                                if (asyncResult.IsCancelled)
                                {
                                    asyncResult.ProgressValue = asyncResult.ProgressMaximum;
                                    asyncResult.ProgressMessage = Message.ComplianceScanCancelledByUser;
                                    Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Cancelled by user.");
                                    // Signal task completion
                                    asyncResult.SignalNormalTermination();
                                    return;
                                }
                                CtxEnvironment environment = scanner.GetResults();
                                if (environment != null)
                                {
                                    if (parameters.ScanOnly)
                                    {
                                        using (XmlWriter writer = XmlWriter.Create(parameters.ScanXmlFile))
                                        {
                                            CtxEnvironmentScanResultWriter scanResultWriter = new CtxEnvironmentScanResultWriter(writer);
                                            scanResultWriter.Write(environment, null);
                                        }
                                    }
                                    else
                                    {
                                        environment.EvaluateWin10VDACount();
                                        EnvironmentValidationResult complianceValidationResult = PerformComplianceValidation(environment, parameters.LTSRVersion);
                                        CheckDuplicateComplianceResult(complianceValidationResult);
                                        GenerateComplianceReport(complianceValidationResult, parameters.ReportHtmlFile, parameters.ReportXmlFile, Encoding.UTF8, true);
                                        GenerateCISPackage(parameters.ReportHtmlFile, parameters.ReportXmlFile);
                                    }
                                }
                            }
                            finally
                            {
                                scanner.Dispose();
                                scanner = null;    // Checks on null scanner
                            }
                        }
                    }
                }
                //Analysis only handler part
                else if (parameters.ReportOnly)
                {
                    CtxEnvironment environment = null;

                    //Get the Environment from the xml file
                    using (XmlReader xmlReader = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.CtxEnvironmentScanResultSchema).Create())
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.Schemas.Add(null, xmlReader);
                        settings.ValidationType = ValidationType.Schema;
                        using (XmlReader readCustomerData = XmlReader.Create(parameters.ScanXmlFile, settings))
                        {
                            CtxEnvironmentScanResultReader scanResultReader = new CtxEnvironmentScanResultReader(readCustomerData);
                            environment = scanResultReader.Read();
                        }
                    }

                    //For the detected VDA of windows client 10 OS version and detected VDA with product build no smaller than 82200
                    environment.EvaluateWin10VDACount();
                    EnvironmentValidationResult complianceValidationResult = PerformComplianceValidation(environment, parameters.LTSRVersion);
                    CheckDuplicateComplianceResult(complianceValidationResult);
                    GenerateComplianceReport(complianceValidationResult, parameters.ReportHtmlFile, parameters.ReportXmlFile, Encoding.UTF8, true);
                    GenerateCISPackage(parameters.ReportHtmlFile, parameters.ReportXmlFile);
                }
                // Signal task normal termination
                asyncResult.SignalNormalTermination();
            }
            catch (InvalidOperationException ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Invalid Operation: ", ex, true, false);
                // Last attempt to show the exception to the user
                if (!asyncResult.Parameters.ScanOnly)
                {
                    try
                    {
                        // The error text is inserted into the HTML without escaping.
                        GenerateErrorHtmlReport(asyncResult.Parameters.ReportHtmlFile, ex.Message);
                    }
                    catch (IOException writeError)
                    {
                        // The page can't be written, e.g. its folder is missing; the scan still
                        // ends abnormally below.
                        Logger.TraceException(MethodBase.GetCurrentMethod().Name, writeError, true, false);
                    }
                }
                // Signal task abnormal termination
                asyncResult.SignalAbnormalTermination(ex);
            }
            catch (ThreadInterruptedException ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Current thread was interrupted.", ex, true, true);
                // Signal task abnormal termination
                asyncResult.SignalAbnormalTermination(ex);
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Exception caught in thread.", ex, true, true);
                // Signal task abnormal termination
                asyncResult.SignalAbnormalTermination(ex);
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        /// <summary>
        /// This function will upload the CIS package to CIS and return the CISUploadTask
        /// </summary>
        /// <param name="credential"></param>
        /// <param name="supportCase"></param>
        /// <returns></returns>
        public CISUploadTask UploadCISPackage(PSCredential credential, string supportCase)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            // The security protocol is set before any HTTPS upload traffic.
            CryptoConfiguration.SetSecurityProtocol();
            // Check if CISPackagePath exists
            if (string.IsNullOrEmpty(mCISPackagePath))
            {
                throw new FileNotFoundException(Message.Exception_CISPackageFileNotFound, string.Empty);
            }
            FileInfo cisPackageInfo = new FileInfo(mCISPackagePath);
            // Check if Package File exists.
            if (!cisPackageInfo.Exists)
            {
                throw new FileNotFoundException(Message.Exception_CISPackageFileNotFound, mCISPackagePath);
            }
            CISUploadTask task = new CISUploadTask("https://upload.example/", credential, supportCase, mAssemblyDescription, mAssemblyProductTitle, mAssemblyFileVersion, cisPackageInfo.FullName);
            task.UploadStatusEvent += UploadStatusEvent;
            task.Run();
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");

            return task;
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Internal function to begin a compliance scan.
        /// </summary>
        /// <param name="asyncResult">The object to track the state of the operation.</param>
        private void InternalBeginScan(AsyncComplianceScanResult asyncResult)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            Thread thread = new Thread(ComplianceScanThreadProc);
            thread.Name = "Obrotro LTSRAssistantService Compliance Scan Thread";
            // It is a background thread, so an unfinished scan does not keep the process alive on
            // exit.
            thread.IsBackground = true;
            asyncResult.SetWorkerThread(thread);
            thread.Start(asyncResult);
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        /// <summary>
        /// Internal function to end a compliance scan.
        /// </summary>
        private void InternalEndScan()
        {
            lock (mInstanceLock)
            {
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
                if (mPendingOperation != null)
                {
                    // Wait for the thread to complete
                    if (mPendingOperation.IsCompleted)
                    {
                        // CompletedSynchronously is set here from whether the worker had already
                        // finished when End was called, not from how the scan started.
                        mPendingOperation.CompletedSynchronously = true;
                    }
                    else
                    {
                        mPendingOperation.CompletedSynchronously = false;
                        if (mPendingOperation.AsyncWaitHandle != null)
                        {
                            // Allow wait to be cancelled
                            while (!mPendingOperation.IsCancelled)
                            {
                                // WaitOne(1000) returns true only when the worker has signalled.
                                if (mPendingOperation.AsyncWaitHandle.WaitOne(1000))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    // The final progress and paths are cached before the operation is disposed.
                    // The properties fall back to this cache once mPendingOperation is null.
                    mCachedProperties = new CachedProperties(mPendingOperation.IsCompleted, mPendingOperation.ProgressMinimum, mPendingOperation.ProgressMaximum, mPendingOperation.ProgressValue,
                        mPendingOperation.Parameters.ReportHtmlFile, mPendingOperation.Parameters.ReportXmlFile, mCISPackagePath, mPendingOperation.ProgressMessage);
                    mPendingOperation.Dispose();
                    mPendingOperation = null;
                }
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            }
        }
        #endregion

        #region Serialization and Deserialization of state objects.
        /// <summary>
        /// Loads an XML file as ComplianceScanParameter object.
        /// </summary>
        /// <param name="inputFile">The input file path.</param>
        /// <returns>The compliance scan parameters stored by the XML file.</returns>
        public ComplianceScanParameters LoadConfiguration(string inputFile)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered, inputFile={0}", inputFile);
            using (Stream input = File.OpenRead(inputFile))
            {
                var result = LoadConfiguration(input);
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
                return result;
            }
        }
        /// <summary>
        /// Loads an XML file as ComplianceScanParameter object.
        /// </summary>
        /// <param name="inputFile">The input file.</param>
        /// <returns>The compliance scan parameters stored by the XML file.</returns>
        public ComplianceScanParameters LoadConfiguration(FileInfo inputFile)
        {
            using (Stream input = inputFile.OpenRead())
            {
                return LoadConfiguration(input);
            }
        }
        /// <summary>
        /// Loads an XML stream as ComplianceScanParameter object.
        /// </summary>
        /// <param name="input">The input stream containing the XML information.</param>
        /// <returns>The compliance scan parameters stored by the XML stream.</returns>
        public ComplianceScanParameters LoadConfiguration(Stream input)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            // Combine the actual Xml data with the Xml schema.
            using (XmlReader xmlReader = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.ComplianceScanParametersXmlSchema).Create())
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.Schemas.Add(null, xmlReader);
                settings.ValidationType = ValidationType.Schema;
                using (XmlReader xmlDataReader = XmlReader.Create(input, settings))
                {
                    ComplianceScanParametersReader reader = new ComplianceScanParametersReader(xmlDataReader);
                    ComplianceScanParameters result = CreateComplianceScanParameters();
                    reader.Read(result);
                    Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
                    return result;
                }
            }
        }

        /// <summary>
        /// Loads an XML TextReader as ComplianceScanParameter object.
        /// </summary>
        /// <param name="input">The input TextReader containing the XML information.</param>
        /// <returns>The compliance scan parameters stored by the XML TextReader.</returns>
        public ComplianceScanParameters LoadConfiguration(TextReader input)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");

            // Combine the actual Xml data with the Xml schema.
            using (XmlReader xmlReader = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.ComplianceScanParametersXmlSchema).Create())
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.Schemas.Add(null, xmlReader);
                settings.ValidationType = ValidationType.Schema;
                using (XmlReader xmlDataReader = XmlReader.Create(input, settings))
                {
                    ComplianceScanParameters result = CreateComplianceScanParameters();
                    ComplianceScanParametersReader reader = new ComplianceScanParametersReader(xmlDataReader);
                    reader.Read(result);
                    Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
                    return result;
                }
            }
        }

        /// <summary>
        /// Saves a ComplianceScanParameter object to an XML stream.
        /// </summary>
        /// <param name="scanParameters">The compliance scan parameters to save.</param>
        /// <param name="output">The output stream to save the XML to.</param>
        public void SaveConfiguration(ComplianceScanParameters scanParameters, Stream output)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            using (XmlWriter outputXml = XmlWriter.Create(output))
            {
                ComplianceScanParametersWriter writer = new ComplianceScanParametersWriter(outputXml);
                writer.Write(scanParameters);
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            }
        }

        /// <summary>
        /// Saves a ComplianceScanParameter object to an XML stream.
        /// </summary>
        /// <param name="scanParameters">The compliance scan parameters to save.</param>
        /// <param name="output">The output stream to save the XML to.</param>
        public void SaveConfiguration(ComplianceScanParameters scanParameters, TextWriter output)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            using (XmlWriter outputXml = XmlWriter.Create(output))
            {
                ComplianceScanParametersWriter writer = new ComplianceScanParametersWriter(outputXml);
                writer.Write(scanParameters);
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            }
        }

        /// <summary>
        /// Saves a ComplianceScanParameter object to an XML file.
        /// </summary>
        /// <param name="scanParameters">The compliance scan parameters to save.</param>
        /// <param name="outputFile">The file path of the output file to save the XML to.</param>
        /// <param name="overwrite"><c>true</c> if the file should be overwritten if it already exists. Otherwise, <c>false</c>.</param>
        public void SaveConfiguration(ComplianceScanParameters scanParameters, string outputFile, bool overwrite = false)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            // Unless overwrite is set, CreateNew throws IOException when the file already exists.
            using (Stream output = File.Open(outputFile, overwrite ? FileMode.Create : FileMode.CreateNew))
            {
                SaveConfiguration(scanParameters, output);
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            }
        }

        /// <summary>
        /// Saves a ComplianceScanParameter object to an XML file.
        /// </summary>
        /// <param name="scanParameters">The compliance scan parameters to save.</param>
        /// <param name="outputFile">The output file to save the XML to.</param>
        /// <param name="overwrite"><c>true</c> if the file should be overwritten if it already exists. Otherwise, <c>false</c>.</param>
        public void SaveConfiguration(ComplianceScanParameters scanParameters, FileInfo outputFile, bool overwrite = false)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            using (Stream output = outputFile.Open(overwrite ? FileMode.Create : FileMode.CreateNew))
            {
                SaveConfiguration(scanParameters, output);
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            }
        }
        /// <summary>
        /// Creates an object containing the default values for the ComplianceScan parameter object.
        /// </summary>
        /// <returns>An initialized ComplianceScanParameter object.</returns>
        public ComplianceScanParameters CreateComplianceScanParameters()
        {
            lock (mInstanceLock)
            {
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
                // New parameters are stamped with the format version 1.0 and the name and file
                // version from Initialize. Before Initialize these are empty strings.
                ComplianceScanParameters result = new ComplianceScanParameters("1.0", mAssemblyName, mAssemblyFileVersion);
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
                return result;
            }
        }
        #endregion

        #region Compliance report generation
        //Only with CU,SU and no DDC version value, get the compliance version
        public void GetRuleSetVersion(CtxEnvironment environment, string ltsrVersion)
        {
            Version versionCR12 = new Version("7.7.0");
            Version versionCR14 = new Version("7.16.0");
            Version versionCR16 = new Version("7.25.0");
            Version versionCR18 = new Version("7.33.0");
            // The highest Broker Service version across all instances selects the rule set. For an
            // empty sequence of a reference type, Max returns null, and that sends control to the
            // ltsrVersion fallback.
            Version maxBrokerSvcVersion = environment.InstanceList
                .Where(m => m.HostComponent.ComponentID == ComponentType.BrokerService)
                .Select(m => m.ComponentVersion)
                .Max();
            Logger.TraceMsgNoSrc("Broker Service Version: {0}", maxBrokerSvcVersion);
            if (maxBrokerSvcVersion == null)
            {
                // With no Broker Service found, the rule set comes only from an exact string match
                // on ltsrVersion. Any other value returns without assigning anything, so
                // mRuleSetVersion keeps the value from the previous scan, or null.
                if (!string.IsNullOrEmpty(ltsrVersion))
                {
                    //LTSR version 7.6
                    if (String.Compare(ltsrVersion, "7.6") == 0)
                    {
                        mRuleSetVersion = "1.2";
                    }
                    //LTSR version 7.15
                    else if (string.Compare(ltsrVersion, "7.15") == 0)
                    {
                        mRuleSetVersion = "1.4";
                    }
                    else if(string.Compare(ltsrVersion, "1912.0") == 0)
                    {
                        mRuleSetVersion = "1.6";
                    }
                    else if (string.Compare(ltsrVersion, "2203.0") == 0)
                    {
                        mRuleSetVersion = "1.8";
                    }
                    else if (string.Compare(ltsrVersion, "2402.0") == 0)
                    {
                        mRuleSetVersion = "2.0";
                    }
                    return;
                }
                else
                {
                    throw new AggregateException(Message.Exception_ObrotroBrokerServiceNotFound);
                }
            }
            else if (maxBrokerSvcVersion.CompareTo(versionCR12) < 0)
            {
                //Broker Service Version is below 7.7.0
                mRuleSetVersion = "1.2";

            }
            else if (maxBrokerSvcVersion.CompareTo(versionCR12) >= 0 && maxBrokerSvcVersion.CompareTo(versionCR14) < 0)
            {

                // 7.7.x <= BSVersion < 7.16.0
                mRuleSetVersion = "1.4";
            }
            else if (maxBrokerSvcVersion.CompareTo(versionCR14) >= 0 && maxBrokerSvcVersion.CompareTo(versionCR16) < 0)
            {
                //7.16.x <= BSVersion < 7.25.0
                // LTSR version is 1912
                mRuleSetVersion = "1.6";
            }
            else if (maxBrokerSvcVersion.CompareTo(versionCR16) >= 0 && maxBrokerSvcVersion.CompareTo(versionCR18) < 0)
            {
                //7.25.x <= BSVersion < 7.33.0
                mRuleSetVersion = "1.8";
            }
            else
            {
                mRuleSetVersion = "2.0";
            }
            Logger.TraceMsgNoSrc("RuleSetVersion: {0}", mRuleSetVersion);
        }

        /// NOTE:
        /// This function modifies the Site scan result based on the detected version
        //CR12 do not have Ws10 machine role, only Ws machine role
        // CR14
        // Due to CR16/LTSR 1912 is the deprecated machine role machines introduced in CR14
        // Only rename the deprecated roles to new roles for migration purpose, do not remove the detected deprecated machine roles during matching
        //CR16 don't have ObrotroCommonCommands machine role
        public void UpdateSiteScanResults(CtxEnvironment environment)
        {
            // This must run after GetRuleSetVersion, because it reads mRuleSetVersion. For every
            // rule set except 1.2, CommonCommands instances are dropped and WS10 agents are
            // renamed to WS before the rules are matched.
            if (String.Compare(mRuleSetVersion, "1.2") != 0)
            {
                // Do not have ObrotroCommonCommands machine group in CR14, CR16
                environment.InstanceList.RemoveAll(x => x.HostComponent.ComponentID == ComponentType.ObrotroCommonCommands);

                //For BrokerAgentWS machine group , WS 1 changed the name from WS10 to WS
                foreach (var instance in environment.InstanceList.FindAll(x => x.HostComponent.ComponentID == ComponentType.BrokerAgentWS10))
                {
                    instance.HostComponent.ComponentID = ComponentType.BrokerAgentWS;
                }
            }
        }

        /// <summary>
        /// The rule set version is a static field that is set as a side effect of this method.
        /// Validation and report generation both read it, so report generation must follow this
        /// call within the same scan.
        /// </summary>
        private EnvironmentValidationResult PerformComplianceValidation(CtxEnvironment environment, string ltsrVersion = null)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            // GetRuleSetVersion must run before UpdateSiteScanResults, and both must run before
            // the rules are loaded, because each step reads what the previous one set.
            GetRuleSetVersion(environment, ltsrVersion);
            UpdateSiteScanResults(environment);
            using (XmlReader complianceRuleXmlSchemaReader = ComplianceRuleXmlSchemaReaderFactory.Create())
            {
                // Verify the compliance rule xml against its schema.
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas.Add(null, complianceRuleXmlSchemaReader);
                using (XmlReader xmlReader = ComplianceRuleXmlReaderFactory.Create())
                {
                    using (XmlReader rulesReader = XmlReader.Create(xmlReader, settings))
                    {
                        var engineFactory = ValidationEngineFactory.Load(rulesReader, mRuleSetVersion);
                        ValidationEngine engine = engineFactory.CreateValidationEngine();
                        if (engine == null)
                        {
                            throw new IOException(string.Format(Message.Exception_ValidationEngineCreationFailed));
                        }

                        EnvironmentValidationResult result = engine.Validate(environment);
                        Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
                        return result;
                    }
                }
            }
        }

        private void GenerateComplianceReport(EnvironmentValidationResult environmentValidationResult, string reportHtmlFile, string reportXmlFile, Encoding encoding, bool overwrite)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            mReportCsvFiles = new List<string>();
            // The temporary CIS copies of the XML and CSV are new files on every report.
            // ClearState deletes only the most recent pair.
            mReportXmlForCISFile = FileUtilities.CreateTemporaryFile(".xml");
            mReportCsvForCISFile = FileUtilities.CreateTemporaryFile(".csv");
            using (XmlReader cumulativeUpdateMatrixXmlSchemaReader = CUMatrixXmlSchemaReaderFactory.Create())
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.Schemas.Add(null, cumulativeUpdateMatrixXmlSchemaReader);
                FileMode fileMode = overwrite ? FileMode.Create : FileMode.CreateNew;
                using (XmlReader cumulativeUpdateMatrixXmlReader = CUMatrixXmlReaderFactory.Create())
                {
                    using (XmlReader matrixReader = XmlReader.Create(cumulativeUpdateMatrixXmlReader, settings))
                    {
                        var reportGenFactory = ComplianceReportGenerator.Load(matrixReader, mRuleSetVersion);
                        EnvironmentComplianceReport complianceReport =
                            reportGenFactory.GenerateComplianceReport(environmentValidationResult);

                        IReportRenderer rendererForEmbededXml = new XmlReportRendererFactory(complianceReport, false).Create();
                        // This second renderer writes the XML without the CrResult attributes, and
                        // only the CIS package uses it. The user-facing XML keeps the full data.
                        IReportRenderer rendererForCIS = new XmlReportRendererFactory(complianceReport, true).Create(); //Remove CrResult attributes
                        // The user's XML report is opened ReadWrite, not Write, because the same
                        // stream is read back afterward for CSV and HTML generation.
                        using (FileStream xmlReportFile = new FileStream(reportXmlFile, fileMode, FileAccess.ReadWrite, FileShare.Read))
                        {
                            using (FileStream xmlReportForCISFile = new FileStream(mReportXmlForCISFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                            {
                                rendererForEmbededXml.Render(xmlReportFile, encoding);
                                rendererForCIS.Render(xmlReportForCISFile, encoding);

                                FileInfo info = new FileInfo(reportHtmlFile);
                                string outputDir = info.DirectoryName;
                                // This will convert the xml file to csv file.
                                GenerateCsvComplianceReports(complianceReport, xmlReportFile, xmlReportForCISFile,outputDir, encoding, overwrite);

                                // The CSV generation left the stream position at some other point,
                                // so it has to rewind before the HTML renderer reads the XML from
                                // the start.
                                xmlReportFile.Seek(0, SeekOrigin.Begin);
                                using (XmlReader xmlComplianceReportReader = XmlReader.Create(xmlReportFile))
                                {
                                    IReportRenderer renderer = new HtmlReportRendererFactory(xmlComplianceReportReader).Create();
                                    using (FileStream complianceReportFile = new FileStream(reportHtmlFile, fileMode, FileAccess.Write, FileShare.Read))
                                    {
                                        renderer.Render(complianceReportFile, encoding);
                                    }

                                }
                            }
                        }
                    }
                }
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
        }

        private void GenerateCsvComplianceReports(EnvironmentComplianceReport complianceReport, Stream crXmlStream,Stream crXmlSteamStripped ,string outputDir, Encoding encoding, bool overwrite)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            FileMode fileMode = overwrite ? FileMode.Create : FileMode.CreateNew;

            try
            {
                // Generate the compliance report csv
                crXmlStream.Seek(0, SeekOrigin.Begin);
                using (XmlReader xmlComplianceReportReader = XmlReader.Create(crXmlStream))
                {
                    IReportRenderer renderer = new CsvReportRendererFactory(xmlComplianceReportReader, null).Create();

                    string complianceReportFilePath = Path.Combine(outputDir, "ComplianceReport.csv");
                    using (FileStream complianceReportFile = new FileStream(complianceReportFilePath, fileMode, FileAccess.Write))
                    {
                        renderer.Render(complianceReportFile, encoding);
                        mReportCsvFiles.Add(complianceReportFilePath);
                    }
                }

                // This is for generated CIS package. It doesn't contain the 'data' attributes.
                crXmlSteamStripped.Seek(0, SeekOrigin.Begin);
                using (XmlReader xmlComplianceReportReader = XmlReader.Create(crXmlSteamStripped))
                {
                    IReportRenderer renderer = new CsvReportRendererFactory(xmlComplianceReportReader, null).Create();

                    using (FileStream complianceReportFile = new FileStream(mReportCsvForCISFile, fileMode, FileAccess.Write))
                    {
                        renderer.Render(complianceReportFile, encoding);
                    }
                }
                // One CSV is written per product that has at least one machine. ProductType.Any is
                // skipped. VDA is split into its client and server components, so each gets its
                // own file named after the lower-cased component.
                foreach (ProductType product in Enum.GetValues(typeof(ProductType)))
                {
                    if (product != ProductType.Any)
                    {
                        if (product == ProductType.Vda)
                        {
                            // VDA is split into 2 products, WindowsClient and WindowsServer
                            var converter = new ComponentToProductTypeConverter();
                            foreach (var component in converter.GetComponents(product))
                            {
                                if (complianceReport.GetTotalMachinesCount(component) > 0)
                                {
                                    string productName = component.ToString().ToLower();
                                    GenerateSingleCsvComplianceReport(crXmlStream, productName, outputDir, encoding, fileMode);
                                }
                            }
                        }
                        else
                        {
                            if (complianceReport.GetTotalMachinesCount(product) > 0)
                            {
                                string productName = product.ToString().ToLower();
                                GenerateSingleCsvComplianceReport(crXmlStream, productName, outputDir, encoding, fileMode);
                            }
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                // IO failures are rethrown as InvalidOperationException so that the scan thread's
                // catch writes an error HTML report for them.
                throw new InvalidOperationException(string.Format(Message.Exception_GenerateCsvComplianceReportsError, ex.Message), ex);
            }

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");
        }

        private void GenerateSingleCsvComplianceReport(Stream crXmlStream, string productName, string outputDir, Encoding encoding, FileMode fileMode)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            if (string.IsNullOrEmpty(productName))
            {
                throw new ArgumentNullException("productName");
            }

            // Every per-product CSV reads the full report XML from the beginning. That means the
            // rewind is needed on each call.
            crXmlStream.Seek(0, SeekOrigin.Begin);
            using (XmlReader xmlComplianceReportReader = XmlReader.Create(crXmlStream))
            {
                //Because component name might be different with what csv need (WinInstallMachine.csv), we added a product arg.
                //ex: vda_D_WindowsClient.csv, vda_R_WindowsServer.csv
                var product = new Dictionary<string, string>(1)
                {
                    { "product", productName}
                };

                IReportRenderer renderer = new CsvReportRendererFactory(xmlComplianceReportReader, product).Create();

                string complianceReportFilePath;
                // With no output directory, the path is relative and resolves against the
                // process's current directory.
                if (string.IsNullOrEmpty(outputDir))
                {
                    complianceReportFilePath = productName + ".csv";
                }
                else
                {
                    complianceReportFilePath = Path.Combine(outputDir, productName + ".csv");
                }
                using (FileStream complianceReportFile = new FileStream(complianceReportFilePath, fileMode, FileAccess.Write))
                {
                    renderer.Render(complianceReportFile, encoding);
                    mReportCsvFiles.Add(complianceReportFilePath);
                }
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");
        }
        #endregion Compliance report generation

        #region Helper functions for Analysis.

        /// <summary>
        /// Queries the Delivery Controller for its VDA registration and SDK admin addresses
        /// and stores them in <see cref="VDARegisterAddress"/> and <see cref="SDKAdminAddress"/>.
        /// </summary>
        /// <returns>The VDA registration address.</returns>
        public string SetDeliveryControllerConfiguredPort(string address)
        {
            Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "entered");

            var vdaRegisterAddress = "";
            var sdkAdminAddress = "";

            // The two ref outputs come back in order: first the VDA registration address, then the
            // SDK admin address. Both are stored before they are checked, so the properties can
            // hold one empty value even when this method throws.
            DDCConnectionTester.QueryDDCAddressWithPort(address, ref vdaRegisterAddress, ref sdkAdminAddress);

            VDARegisterAddress = vdaRegisterAddress;
            SDKAdminAddress = sdkAdminAddress;

            Logger.TraceVerbose("HostAddress", address);
            Logger.TraceMsgNoSrc("VDARegisterAddress: {0}", vdaRegisterAddress);
            Logger.TraceMsgNoSrc("SDKAdminAddress: {0}", sdkAdminAddress);
            if (string.IsNullOrEmpty(VDARegisterAddress) || string.IsNullOrEmpty(SDKAdminAddress))
            {
                throw new GenericLTSRAssistantException("SDK or VDA Port can not be retrieved");
            }

            Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "exiting, returning {0}", vdaRegisterAddress);
            return vdaRegisterAddress;
        }

        /// <summary>
        /// Retrieves the Delivery Controller's configured addresses and tests the connection to it.
        /// </summary>
        /// <returns>True if the connection test succeeded, otherwise false.</returns>
        public bool TestDeliveryControllerConnection(string address, out string errorMessage)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");

            // The connection test targets the VDA registration address returned by the query, not
            // the address passed in. This method throws instead of returning false when that
            // address cannot be retrieved.
            bool success = DDCConnectionTester.TestAddress(SetDeliveryControllerConfiguredPort(address), out errorMessage);

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting, returning {0}", success);
            return success;
        }

        /// <summary>
        /// Deletes the csv report files.
        /// </summary>
        public void DeleteCsvReports()
        {
            if (mReportCsvFiles != null)
            {
                foreach (string file in mReportCsvFiles)
                {
                    FileUtilities.SafeDelete(file);
                }
                mReportCsvFiles = null;
            }
        }

        #endregion Helper functions for Analysis

        #region Shutdown helper functions.

        /// <summary>
        /// Closes any pending operation and frees its resources.
        /// This may be used to reset the LTSRAssistantService for a new scan.
        /// If a scan is currently in progress, this function will give it a chance to cancel gracefully.  If there is no
        /// pending operation, then this function will do nothing.
        /// </summary>
        public void ClearState()
        {
            lock (mInstanceLock)
            {
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");

                // Make an attempt to kill PowerShell scanners deliberately, it's uglier and more messy this way.
                if (mUIScanThread != null)
                {
                    // The thread gets one second to finish, and after that it is interrupted and
                    // aborted.
                    mUIScanThread.Join(1000);   // Sleep until it's ready to be killed.

                    if (mUIScanThread.IsAlive)
                    {
                        mUIScanThread.Interrupt();
                        mUIScanThread.Abort();
                    }

                    mUIScanThread = null;
                }

                // InternalEndScan waits for any pending operation, so ClearState can block until
                // the scan signals or is cancelled.
                InternalEndScan();

                if (mUIScanTask != null)
                {
                    mUIScanTask.Dispose();
                    DeleteCsvReports();
                    mUIScanTask = null;
                }

                // The package and the temporary CIS files are deleted, which means
                // UploadCISPackage fails after this until a new scan runs.
                if (!string.IsNullOrEmpty(mCISPackagePath))
                {
                    FileUtilities.SafeDelete(mCISPackagePath);
                    mCISPackagePath = null;
                }

                if (!string.IsNullOrEmpty(mReportXmlForCISFile))
                {
                    FileUtilities.SafeDelete(mReportXmlForCISFile);
                    mReportXmlForCISFile = null;
                }
                if (!string.IsNullOrEmpty(mReportCsvForCISFile))
                {
                    FileUtilities.SafeDelete(mReportCsvForCISFile);
                    mReportCsvForCISFile = null;
                }
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            }
        }

        /// <summary>
        /// Frees all resources.
        /// </summary>
        public void Shutdown()
        {
            lock (mInstanceLock)
            {
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
                // ClearState takes the same lock again, which is allowed because Monitor locks are
                // reentrant.
                ClearState();
                if (mCryptoConfig != null)
                {
                    mCryptoConfig.RemoteCertificateValidationCallback -= RemoteCertificateValidationCallback;
                    mCryptoConfig.RemoveServerCertificateValidationCallback();
                    mCryptoConfig = null;
                }
                mInitialized = false;
                Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting");
            }
        }
        public object DeserializeComplianceReportXmlFile(string reportXmlFile)
        {
            // Validate XML
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            using (FileStream fs = new FileStream(reportXmlFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                XmlStringReaderFactory xmlStringReaderFactory = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.XmlComplianceReportSchema);

                // Create the Xml reader
                using (XmlReader schemaReader = xmlStringReaderFactory.Create())
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ValidationType = ValidationType.Schema;
                    settings.Schemas.Add(null, schemaReader);
                    using (XmlReader xmlComplianceReportReader = XmlReader.Create(fs, settings))
                    {
                        XmlSerializer complianceReportXmlSerializer = new XmlSerializer(typeof(SerializedObjects.ComplianceReport));
                        // The file is first checked against the embedded report schema while being
                        // read, and CanDeserialize then checks the root element before
                        // deserializing.
                        if (!complianceReportXmlSerializer.CanDeserialize(xmlComplianceReportReader))
                        {
                            throw new XmlException(string.Format(Message.Exception_CannotParseComplianceReportXmlFile, reportXmlFile));
                        }
                        object complianceXmlReport = complianceReportXmlSerializer.Deserialize(xmlComplianceReportReader);
                        Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting, returning {0}", complianceXmlReport);
                        return complianceXmlReport;
                    }
                }
            }
        }

        public void CancelScan()
        {
            // This runs without the lock and only sets the cancel flag. The worker notices it at
            // its next check.
            if (mPendingOperation != null)
            {
                mPendingOperation.Cancel();
            }
        }
        public void SaveComplianceReportPackage(string packageFullPath)
        {
            if (string.IsNullOrEmpty(packageFullPath))
            {
                throw new ArgumentNullException("packageFullPath");
            }
            using (ZipArchive archive = new ZipArchive(packageFullPath, FileMode.Create))
            {
                // The HTML path comes from the pending operation, or from the cache after EndScan.
                // This is called after a scan, so a cache that was never filled gives a null path
                // and this throws.
                if (string.IsNullOrEmpty(ReportHtmlFile))
                {
                    throw new ArgumentNullException("ReportHtmlFile");
                }
                archive.AddFileWithRename(ReportHtmlFile, "ComplianceReport.html", string.Empty);
                archive.AddFileWithRename(ReportXmlFile, "ComplianceReport.xml", string.Empty);
                if (mReportCsvFiles != null)
                {
                    // All per-product CSVs and ComplianceReport.csv are added at the archive root.
                    archive.AddFiles(mReportCsvFiles, string.Empty);
                }
            }
        }
        
        // Inititate the Package Zip file stored in CISPackagePath which is then sent to case management to upload.
        private void GenerateCISPackage(string reportHtmlFile, string reportXmlFile)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            if (string.IsNullOrEmpty(reportHtmlFile))
            {
                throw new ArgumentNullException("reportHtmlFile");
            }
            if (string.IsNullOrEmpty(reportXmlFile))
            {
                throw new ArgumentNullException("reportXmlFile");
            }
            // The package file name comes from the assembly name. The same file is overwritten by
            // FileMode.Create on each scan.
            var cisPackageName = StaticMethods.GenerateCISPackageName(mAssemblyName);

            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "CIS Upload Package: {0}", cisPackageName);
            using (ZipArchive archive = new ZipArchive(cisPackageName, FileMode.Create))
            {
                archive.AddFileWithRename(reportHtmlFile, "ComplianceReport.html", "Reports");
                archive.AddFileWithRename(mReportXmlForCISFile, "ComplianceReport.xml", "Reports");
                archive.AddFileWithRename(mReportCsvForCISFile, "ComplianceReport.csv", "Reports");
                // The log file is included only when file logging was enabled. Otherwise
                // mLogFilePath is empty.
                archive.AddFile(mLogFilePath, string.Empty);
                var manifest = CISHelper.CreateManifestXml(
                       mAssemblyName,
                       mAssemblyFileVersion,
                       mAssemblyVersion, // this is actually TAF version 
                       "RTTF",
                       mAssemblyCreationTime);
                archive.AddFileFromString("Manifest.xml", manifest, string.Empty);
            }
            // The path is recorded only after the archive has been disposed, so an exception part
            // way through leaves the earlier path in place.
            mCISPackagePath = cisPackageName;
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");
        }

        private void GenerateErrorHtmlReport(string filePath, string errorText)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html>");
            sb.AppendLine("<head>");
            sb.AppendLine("<style type=\"text/css\">");
            sb.AppendLine("div.wordwrap {");
            sb.AppendLine("white-space: pre-wrap;");
            sb.AppendLine("white-space: -moz-pre-wrap;");
            sb.AppendLine("white-space: -o-pre-wrap;");
            sb.AppendLine("word-wrap: break-word;");
            sb.AppendLine("margin: 0 auto;");
            sb.AppendLine("padding: 5px;");
            sb.AppendLine("display: inline - block;");
            sb.AppendLine("ext - align: left;");
            sb.AppendLine("font - size: 12px;");
            sb.AppendLine("}");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"wordwrap\">");
            sb.Append(errorText);
            sb.AppendLine("</div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            File.WriteAllText(filePath, sb.ToString());
        }

        public bool PingMachine(string hostNameOrAddress, out string errorMessage, int timeout = ICMP_ECHO_TIMEOUT)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "entered");
            bool result = false;
            errorMessage = string.Empty;

            using (Ping pingSender = new Ping())
            {
                try
                {
                    // Send can throw PingException, for example when the name cannot be resolved.
                    // That exception is mapped to an error message in place of a status.
                    PingReply pingReply = pingSender.Send(hostNameOrAddress, timeout);

                    switch (pingReply.Status)
                    {
                        case IPStatus.BadDestination:
                            errorMessage = Message.PingErrorBadDestination;
                            break;
                        case IPStatus.BadHeader:
                            errorMessage = Message.PingErrorBadHeader;
                            break;
                        case IPStatus.BadOption:
                            errorMessage = Message.PingErrorBadOption;
                            break;
                        case IPStatus.BadRoute:
                            errorMessage = Message.PingErrorBadRoute;
                            break;
                        case IPStatus.DestinationHostUnreachable:
                            errorMessage = Message.PingErrorDestinationHostUnreachable;
                            break;
                        case IPStatus.DestinationNetworkUnreachable:
                            errorMessage = Message.PingErrorDestinationNetworkUnreachable;
                            break;
                        case IPStatus.DestinationPortUnreachable:
                            errorMessage = Message.PingErrorDestinationPortUnreachable;
                            break;
                        case IPStatus.DestinationProtocolUnreachable:
                            // For IPv6 this status is reported as a prohibited destination, and
                            // only IPv4 gets the protocol-unreachable text.
                            if (pingReply.Address != null)
                            {
                                if (pingReply.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                {
                                    errorMessage = Message.PingErrorDestinationProhibited;
                                }
                                else
                                {
                                    if (pingReply.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        errorMessage = Message.PingErrorDestinationProtocolUnreachable;
                                    }
                                    else
                                    {
                                        errorMessage = Message.PingErrorUnknown;
                                    }
                                }
                            }
                            else
                            {
                                errorMessage = Message.PingErrorUnknown;
                            }
                            break;
                        case IPStatus.DestinationScopeMismatch:
                            errorMessage = Message.PingErrorDestinationScopeMismatch;
                            break;
                        case IPStatus.DestinationUnreachable:
                            errorMessage = Message.PingErrorDestinationUnreachable;
                            break;
                        case IPStatus.HardwareError:
                            errorMessage = Message.PingErrorHardwareError;
                            break;
                        case IPStatus.IcmpError:
                            errorMessage = Message.PingErrorIcmpError;
                            break;
                        case IPStatus.NoResources:
                            errorMessage = Message.PingErrorNoResources;
                            break;
                        case IPStatus.PacketTooBig:
                            errorMessage = Message.PingErrorPacketTooBig;
                            break;
                        case IPStatus.ParameterProblem:
                            errorMessage = Message.PingErrorParameterProblem;
                            break;
                        case IPStatus.SourceQuench:
                            errorMessage = Message.PingErrorSourceQuench;
                            break;
                        case IPStatus.Success:
                            errorMessage = string.Empty;
                            result = true;
                            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Ping succeeded {0} RTT={1} ms", pingReply.Address, pingReply.RoundtripTime);
                            break;
                        case IPStatus.TimedOut:
                            errorMessage = Message.PingErrorTimedOut;
                            break;
                        case IPStatus.TimeExceeded:
                            errorMessage = Message.PingErrorTimeExceeded;
                            break;
                        case IPStatus.TtlExpired:
                            errorMessage = Message.PingErrorTtlExpired;
                            break;
                        case IPStatus.TtlReassemblyTimeExceeded:
                            errorMessage = Message.PingErrorTtlReassemblyTimeExceeded;
                            break;
                        case IPStatus.UnrecognizedNextHeader:
                            errorMessage = Message.PingErrorUnrecognizedNextHeader;
                            break;
                        default:
                            errorMessage = Message.PingErrorUnknown;
                            break;
                    }
                    return result;
                }
                catch (PingException ex)
                {
                    // A SocketException inside the PingException usually means that name
                    // resolution or the socket failed, and it is shown as "machine unreachable".
                    if (ex.InnerException != null && ex.InnerException is System.Net.Sockets.SocketException)
                    {
                        errorMessage = Message.PingErrorMachineUnreachable;
                    }
                    else
                    {
                        errorMessage = Message.PingErrorUnknown;
                    }
                    result = false;
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, true);
                    return result;
                }
                catch (Exception ex)
                {
                    errorMessage = Message.PingErrorUnknown;
                    result = false;
                    Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex, true, true);
                    return result;
                }
                finally
                {
                    Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "exiting, returning {0}, errorMessage={1}", result, errorMessage);
                }
            }
        }

        /// <summary>
        /// This function is used for the UI to perform a scan is the background of LTSRAssistantService
        /// </summary>
        /// <param name="controllerAddress"></param>
        /// <param name="machinesToScan"></param>
        /// <param name="xenServerMachines"></param>
        public void UIBeginScan(string controllerAddress, Dictionary<MachineType, List<string>> machinesToScan, List<KeyValuePair<string, PSCredential>> xenServerMachines)
        {
            if (controllerAddress == null)
            {
                throw new ArgumentNullException("controllerAddress");
            }
            if (machinesToScan == null)
            {
                throw new ArgumentNullException("machinesToScan");
            }
            // A UI scan is refused while an earlier one is still tracked. ClearState clears both
            // fields.
            if (mUIScanTask != null || mUIScanThread != null)
            {
                throw new InvalidOperationException(Message.Exception_TooManyComplianceScanOperations);
            }
            mUIScanTask = new ComplianceScanTask(controllerAddress, machinesToScan, xenServerMachines, null, null);
            mUIScanTask.Run();
        }

        /// <summary>
        /// Called by the UI after IsCompleted has returned true to tell the LTSRAssistantService this action is done.
        /// </summary>
        public void UIEndScan()
        {
            // UIEndScan does nothing if the task never produced an async result.
            if (mUIScanTask != null && mUIScanTask.AsyncResult != null)
            {
                EndScan(mUIScanTask.AsyncResult);
            }
        }

        #endregion
        /// <summary>
        /// This struct holds a snapshot of the last finished operation's state. Until the first
        /// EndScan it is all defaults: false, zeros and null strings.
        /// </summary>
        private struct CachedProperties
        {
            private bool mCompleted;
            private int mProgressMinimum;
            private int mProgressMaximum;
            private int mProgressValue;
            private string mReportHtmlFile;
            private string mReportXmlFile;
            private string mCISPackagePath;
            private string mProgressMessage;

            public bool IsCompleted { get { return mCompleted; } }
            public int ProgressMinimum { get { return mProgressMinimum; } }
            public int ProgressMaximum { get { return mProgressMaximum; } }
            public int ProgressValue { get { return mProgressValue; } }
            public string ReportHtmlFile { get { return mReportHtmlFile; } }
            public string ReportXmlFile { get { return mReportXmlFile; } }
            public string CISPackagePath { get { return mCISPackagePath; } }
            public string ProgressMessage { get { return mProgressMessage; } }

            public CachedProperties(bool completed, int progressMinimum, int progressMaximum, int progressValue, string reportHtmlFile, string reportXmlFile, string cisPackagePath, string progressMessage)
            {
                mCompleted = completed;
                mProgressMinimum = progressMinimum;
                mProgressMaximum = progressMaximum;
                mProgressValue = progressValue;
                mReportHtmlFile = reportHtmlFile;
                mReportXmlFile = reportXmlFile;
                mCISPackagePath = cisPackagePath;
                mProgressMessage = progressMessage;
            }
        }
    }
}
