/*
 * Runs a PowerShell component-inventory script against one machine and turns each object the
 * script emits into an Instance in the environment model. Scan starts a background delegate that
 * initializes the PowerShell helper, writes the embedded script resource to a temporary .ps1 file,
 * and hands that file to Invoke-Command for the target host with Kerberos authentication and,
 * optionally, SSL. Output objects reach OnDataAdded, which maps the reported component name
 * through a fixed string-to-Component table, and errors reach OnError; both handlers take the same
 * lock. The temporary file is deleted by whichever of the completion handler, the background
 * finally block or Dispose runs first, and each clears the field so the others skip it.
 */
namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Management.Automation;
    using System.Reflection;
    using Obrotro.LTSRAssistant.Messages;
    using Obrotro.LTSRAssistant.Properties;
    using Obrotro.LTSRAssistant.Utilities;

    /// <summary>
    /// Base class for other scanners, contains common definitions to be extended
    /// </summary>
    public class MachineScanner : Scanner
    {
        /// <summary>
        /// Serializes the PowerShell callbacks: OnDataAdded holds it while appending to
        /// mEnvironment.InstanceList, and OnError holds it while logging and recording an error, so
        /// two callbacks never interleave those updates.
        /// </summary>
        protected readonly object mResultLock = new object();

        // Helper for Powershell Scripts
        protected CtxPSCommand mPSCommand;

        // Filename of temporary PS script file being executed
        protected string mTempScriptFileName;

        /// <summary>
        /// Set once by the constructor; when true, the pipeline built in Scan adds the UseSSL
        /// switch to Invoke-Command, and when false that parameter is left off entirely.
        /// </summary>
        protected bool mUseSSL;

        /// <summary>
        /// Maps each LTSRComponent string the script can report to the Component recorded for it.
        /// Lookups use the default comparer, so keys must match exactly, including case.
        /// Architecture-suffixed pairs such as "BrokerService_X64" and "BrokerService_X86" are
        /// built from the same component and product types, so either bitness yields an equal
        /// Component. A name missing from this table makes OnDataAdded throw. Each value is one
        /// object per scanner, so every Instance created from the same key references that same
        /// Component.
        /// </summary>
        private Dictionary<string, Component> mStringToComponentMap = new Dictionary<string, Component> { 
        { "ObrotroStudio", new Component(ComponentType.ObrotroStudio, ProductType.ObrotroStudio) },
        { "ObrotroDirector", new Component(ComponentType.ObrotroDirector, ProductType.ObrotroDirector) },
        { "UPS", new Component(ComponentType.UPS, ProductType.UPS) },
        { "StoreFront", new Component(ComponentType.StoreFront, ProductType.Storefront) },
        { "PVS_Console", new Component(ComponentType.PVS_Console, ProductType.PVS) },
        { "PVS_TargetDevice", new Component(ComponentType.PVS_TargetDevice, ProductType.PVS) },
        { "PVS_Server", new Component(ComponentType.PVS_Server, ProductType.PVS) },
        { "XenServer", new Component(ComponentType.XenServer, ProductType.XenServer) },
        { "SessionRecording_Admin", new Component(ComponentType.SessionRecording_Admin, ProductType.SessionRecording) },
        { "SessionRecording_Agent", new Component(ComponentType.SessionRecording_Agent, ProductType.SessionRecording) },
        { "SessionRecording_Player", new Component(ComponentType.SessionRecording_Player, ProductType.SessionRecording) },
        { "BrokerService_X64", new Component(ComponentType.BrokerService, ProductType.DeliveryController) },
        { "BrokerService_X86", new Component(ComponentType.BrokerService, ProductType.DeliveryController) },
        { "VDA_Workstation", new Component(ComponentType.BrokerAgentWS, ProductType.Vda) },
        { "VDA_Win10_Workstation", new Component(ComponentType.BrokerAgentWS10, ProductType.Vda) },
        { "VDA_Server", new Component(ComponentType.BrokerAgentTS, ProductType.Vda) },
        { "ProfileManagement", new Component(ComponentType.ProfileManagement, ProductType.ProfileManagement) },
        { "AppDNA", new Component(ComponentType.AppDNA, ProductType.AppDNA) },
        { "LicenseServer", new Component(ComponentType.LicenseServer, ProductType.LicenseServer) },
        { "HDXRealTimeOptimizationPack", new Component(ComponentType.HDXRealTimeOptimizationPack, ProductType.HDXRealTimeOptimizationPack) },
        { "GPMX_X64", new Component(ComponentType.GPMX, ProductType.GPMX) },
        { "GPMX_X86", new Component(ComponentType.GPMX, ProductType.GPMX) },
        { "BrowserContentRedirection", new Component(ComponentType.BrowserContentRedirection, ProductType.BrowserContentRedirection) },

        // DDC
        { "ObrotroADIdentityService_X64", new Component(ComponentType.ObrotroADIdentityService, ProductType.DeliveryController) },
        { "ObrotroADIdentityServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroADIdentityServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroAnalytics_X64", new Component(ComponentType.ObrotroAnalytics, ProductType.DeliveryController) },
        { "ObrotroAnalyticsPowerShellSnapIn_X64", new Component(ComponentType.ObrotroAnalyticsPowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroBrokerPowerShellSnapIn_X64", new Component(ComponentType.ObrotroBrokerPowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroCommonCommands_X64", new Component(ComponentType.ObrotroCommonCommands, ProductType.DeliveryController) },
        { "ObrotroConfigMgrWOL_X64", new Component(ComponentType.ObrotroConfigMgrWOL, ProductType.DeliveryController) },
        { "ObrotroConfigurationLoggingService_X64", new Component(ComponentType.ObrotroConfigurationLoggingService, ProductType.DeliveryController) },
        { "ObrotroConfigurationLoggingServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroConfigurationLoggingServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroConfigurationService_X64", new Component(ComponentType.ObrotroConfigurationService, ProductType.DeliveryController) },
        { "ObrotroConfigurationServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroConfigurationServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroDelegatedAdministrationService_X64", new Component(ComponentType.ObrotroDelegatedAdministrationService, ProductType.DeliveryController) },
        { "ObrotroDelegatedAdministrationServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroDelegatedAdministrationServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroEnvironmentTestService_X64", new Component(ComponentType.ObrotroEnvironmentTestService, ProductType.DeliveryController) },
        { "ObrotroEnvironmentTestServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroEnvironmentTestServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroHostService_X64", new Component(ComponentType.ObrotroHostService, ProductType.DeliveryController) },
        { "ObrotroHostServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroHostServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroMachineCreationService_X64", new Component(ComponentType.ObrotroMachineCreationService, ProductType.DeliveryController) },
        { "ObrotroMachineCreationServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroMachineCreationServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroMonitorService_X64", new Component(ComponentType.ObrotroMonitorService, ProductType.DeliveryController) },
        { "ObrotroMonitorServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroMonitorServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroScout", new Component(ComponentType.ObrotroScout, ProductType.DeliveryController) },
        { "ObrotroStorefrontService_X64", new Component(ComponentType.ObrotroStoreFrontService, ProductType.DeliveryController) },
        { "ObrotroStorefrontServicePowerShellSnapIn_X64", new Component(ComponentType.ObrotroStoreFrontServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroStoreFrontPrivilegeService_X64", new Component(ComponentType.ObrotroStoreFrontPrivilegeService, ProductType.DeliveryController) },
        { "ObrotroXenDesktopPowerShellModule_X64", new Component(ComponentType.ObrotroXenDesktopPowerShellModule, ProductType.DeliveryController) },
        { "UserProfileManagerSDKSnapIn_X64", new Component(ComponentType.UserProfileManagerSDKSnapIn, ProductType.DeliveryController) },
        { "ObrotroADIdentityService_X86", new Component(ComponentType.ObrotroADIdentityService, ProductType.DeliveryController) },
        { "ObrotroADIdentityServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroADIdentityServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroAnalytics_X86", new Component(ComponentType.ObrotroAnalytics, ProductType.DeliveryController) },
        { "ObrotroAnalyticsPowerShellSnapIn_X86", new Component(ComponentType.ObrotroAnalyticsPowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroBrokerPowerShellSnapIn_X86", new Component(ComponentType.ObrotroBrokerPowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroCommonCommands_X86", new Component(ComponentType.ObrotroCommonCommands, ProductType.DeliveryController) },
        { "ObrotroConfigMgrWOL_X86", new Component(ComponentType.ObrotroConfigMgrWOL, ProductType.DeliveryController) },
        { "ObrotroConfigurationLoggingService_X86", new Component(ComponentType.ObrotroConfigurationLoggingService, ProductType.DeliveryController) },
        { "ObrotroConfigurationLoggingServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroConfigurationLoggingServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroConfigurationService_X86", new Component(ComponentType.ObrotroConfigurationService, ProductType.DeliveryController) },
        { "ObrotroConfigurationServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroConfigurationServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroDelegatedAdministrationService_X86", new Component(ComponentType.ObrotroDelegatedAdministrationService, ProductType.DeliveryController) },
        { "ObrotroDelegatedAdministrationServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroDelegatedAdministrationServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroEnvironmentTestService_X86", new Component(ComponentType.ObrotroEnvironmentTestService, ProductType.DeliveryController) },
        { "ObrotroEnvironmentTestServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroEnvironmentTestServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroHostService_X86", new Component(ComponentType.ObrotroHostService, ProductType.DeliveryController) },
        { "ObrotroHostServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroHostServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroMachineCreationService_X86", new Component(ComponentType.ObrotroMachineCreationService, ProductType.DeliveryController) },
        { "ObrotroMachineCreationServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroMachineCreationServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroMonitorService_X86", new Component(ComponentType.ObrotroMonitorService, ProductType.DeliveryController) },
        { "ObrotroMonitorServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroMonitorServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroStorefrontService_X86", new Component(ComponentType.ObrotroStoreFrontService, ProductType.DeliveryController) },
        { "ObrotroStorefrontServicePowerShellSnapIn_X86", new Component(ComponentType.ObrotroStoreFrontServicePowerShellSnapIn, ProductType.DeliveryController) },
        { "ObrotroXenDesktopPowerShellModule_X86", new Component(ComponentType.ObrotroXenDesktopPowerShellModule, ProductType.DeliveryController) },
        { "UserProfileManagerSDKSnapIn_X86", new Component(ComponentType.UserProfileManagerSDKSnapIn, ProductType.DeliveryController) },
        };

        /// <summary>
        /// The base constructor receives the product type and address. The PowerShell helper is
        /// only constructed here; it is initialized later, by Init on the background thread.
        /// </summary>
        public MachineScanner(ProductType product, string machineAddress, bool useSSL)
            : base(product, machineAddress)
        {
            this.mPSCommand = new CtxPSCommand();
            this.mUseSSL = useSSL;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        protected void Init()
        {
            // Must run before any pipeline is started. A false return from Initialize becomes an
            // InvalidOperationException carrying a localized message, which Scan's first catch
            // block records as a scan error.
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Initializing");

            // Initialize the powershell environment
            if (!this.mPSCommand.Initialize())
            {
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Could not initialize runspace configuration");
                throw new InvalidOperationException(Message.Exception_PowerShellRunspaceInitializationFailed);
            }
        }

        /// <summary>
        /// Creates a temporary PowerShell script file.
        /// </summary>
        /// <param name="scriptContent">Content of the script.</param>
        /// <returns>The filename of the created temporary PowerShell script file.</returns>
        protected string CreateTemporaryPowerShellScriptFile(string scriptContent)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Creating .ps1 file");

            // The helper supplies the path; the FileStream below then creates or overwrites the
            // file at that path.
            string psScriptFile = FileUtilities.CreateTemporaryFile(".ps1");

            // FileMode.Create truncates anything already at the path. FileShare.Delete lets
            // another handle delete the file while this stream is still open.
            using (Stream fileStream = new FileStream(psScriptFile, FileMode.Create, FileAccess.Write, FileShare.Delete))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    // Writes the whole script in one call; a StreamWriter built on a stream
                    // without an encoding argument writes UTF-8 without a byte-order mark.
                    streamWriter.Write(scriptContent);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }

            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Created .ps1 file {0}", psScriptFile);
            return psScriptFile;
        }

        /// <summary>
        /// Returns as soon as the background delegate is queued. State is Running before the
        /// delegate starts, and the finally block sets Completed however the run ends.
        /// </summary>
        public override IAsyncResult Scan()
        {
            this.State = ScannerState.Running;

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Starting machine scan of {0}", this.HostNameOrIpv4Address);

            Action action = () =>
                {
                    try
                    {
                        this.Init();

                        // The script text comes from the embedded resource. Its path is kept in
                        // the field so the completion handler, the finally block or Dispose can
                        // delete it.
                        this.mTempScriptFileName = this.CreateTemporaryPowerShellScriptFile(Resources.LTSRComponentScanner);

                        // The parameters travel as one hashtable. Wrapping it in a one-element
                        // object array makes ArgumentList pass it as a single positional argument
                        // to the remote script instead of spreading it out.
                        Hashtable scriptParameters = new Hashtable();
                        scriptParameters.Add("CallerComputerName", this.HostNameOrIpv4Address);
                        scriptParameters.Add("CallerProductID", this.ProductType);
                        object[] arguments = { scriptParameters };

                        // Builds the equivalent of Invoke-Command -ComputerName host -FilePath
                        // temp.ps1 -Authentication Kerberos [-UseSSL] -ArgumentList @(params). The
                        // content of the local file is run on the remote host, which is why the
                        // script is written to disk first.
                        Action<PowerShell> func = ps =>
                        {
                            ps.AddCommand("Invoke-Command");
                            ps.AddParameter("ComputerName", this.HostNameOrIpv4Address);
                            ps.AddParameter("FilePath", this.mTempScriptFileName);
                            ps.AddParameter("Authentication", "Kerberos");
                            if (this.mUseSSL)
                            {
                                // AddParameter with only a name marks a switch parameter as
                                // present.
                                ps.AddParameter("UseSSL");
                            }

                            ps.AddParameter("ArgumentList", arguments);
                        };

                        // The handlers are attached before the run begins, so no output object or
                        // error raised early in the pipeline is missed.
                        this.mPSCommand.OnDataAdded += this.OnDataAdded;
                        this.mPSCommand.OnCompletion += this.OnCompletion;
                        this.mPSCommand.OnError += this.OnError;

                        // Start Powershell execution
                        this.PSAsyncResult = this.mPSCommand.BeginRunAsync(func);
                        // Runs on the same background thread as BeginRunAsync, so the caller of
                        // Scan never waits here. Any exception thrown while starting or ending the
                        // run falls into the catch blocks below.
                        this.mPSCommand.EndRunAsync(this.PSAsyncResult);
                    }
                    catch (InvalidOperationException e)
                    {
                        // Initialization failures and other InvalidOperationExceptions are
                        // recorded using only their message, without a trace entry.
                        this.AddError(new ScanErrorRecord(e.Message));
                    }
                    catch (Exception e)
                    {
                        // Any other exception is recorded the same way and is also traced together
                        // with the exception object.
                        this.AddError(new ScanErrorRecord(e.Message));
                        Logger.TraceException(MethodBase.GetCurrentMethod().Name, "Caught exception during machine scan.", e);
                    }
                    finally
                    {
                        // Mark the scanner as completed
                        this.State = ScannerState.Completed;

                        // The field can already be null here, either because OnCompletion deleted
                        // the file or because an exception was thrown before the file was created.
                        if (this.mTempScriptFileName != null)
                        {
                            FileUtilities.SafeDelete(this.mTempScriptFileName);
                            this.mTempScriptFileName = null;
                        }
                    }
                };

            // Passing this as the async state lets a caller holding only the IAsyncResult get back
            // to the scanner through AsyncState.
            return action.BeginInvoke(null, this);
        }

        /// <summary>
        /// Called when Remote machine scan is completed.
        /// </summary>
        protected void OnCompletion()
        {
            // Raised by the helper when the script run ends. It marks the scan complete and
            // removes the temporary file early; clearing the field keeps the finally block and
            // Dispose from deleting it again.
            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Remote Machine Scanner PowerShell script execution is completed.");

            // Change the Scanner state
            this.State = ScannerState.Completed;

            // Clean up the temporary files created for Powershell scripts
            if (null != this.mTempScriptFileName)
            {
                FileUtilities.SafeDelete(this.mTempScriptFileName);
                this.mTempScriptFileName = null;
            }
        }

        /// <summary>
        /// Strings to component.
        /// </summary>
        /// <param name="componentName">Name of the component.</param>
        /// <param name="component">The component.</param>
        /// <returns>Whether it's successfully converted from string to Component enum value.</returns>
        private bool StringToComponent(string componentName, ref Component component)
        {
            // Compare component name to enum value and assign product type
            if (this.mStringToComponentMap.ContainsKey(componentName))
            {
                // On a miss the method returns false and leaves component unchanged, so
                // OnDataAdded still holds null. A null componentName makes ContainsKey throw
                // ArgumentNullException.
                component = this.mStringToComponentMap[componentName];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called when data added by remote machine scanner.
        /// This method handles data added to the output pipe of the PowerShell execution of
        /// the remote machine scanner. At this point, we get back the powershell object for
        /// a specific component instance. This needs to be added to the instance list
        /// of the environment. This is asynchronous, so we need to lock access to that list.
        /// </summary>
        /// <param name="psObject">The PowerShell object.</param>
        private void OnDataAdded(PSObject psObject)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Event Handler entry for Remote Machine Scan results.");

            // Output is dropped without any record when the object is null or no environment is
            // attached.
            if (null != psObject && null != this.mEnvironment)
            {
                lock (this.mResultLock)
                {
                    Version version;
                    // The parse result is ignored. An unparsable or missing VersionString still
                    // produces an Instance, carrying whatever value TryParse left in version.
                    CtxVersion.TryParse(PSHelper.GetSingleValue(psObject, "VersionString"), out version);
                    string rmComputerName = PSHelper.GetSingleValue(psObject, "ComputerName");
                    string rmComputerDomain = PSHelper.GetSingleValue(psObject, "ComputerDomain");
                    string[] rmComputerIPv4Address = PSHelper.GetValueAsStringArray(psObject, "ComputerIPAddress");
                    string rmOsName = PSHelper.GetSingleValue(psObject, "OSName");
                    string rmOSVersion = PSHelper.GetSingleValue(psObject, "OSVersion");
                    string componentName = PSHelper.GetSingleValue(psObject, "LTSRComponent");

                    Machine machine = new Machine();
                    // Joins name and domain with a dot only when a domain is present. For example,
                    // "HOST01" with "corp.local" gives "HOST01.corp.local", while "HOST01" with an
                    // empty or null domain stays "HOST01".
                    machine.HostName = rmComputerName + (string.IsNullOrEmpty(rmComputerDomain) ? string.Empty : "." + rmComputerDomain);
                    machine.Ipv4Address = (rmComputerIPv4Address != null ? (rmComputerIPv4Address.Length > 0 ? rmComputerIPv4Address[0] : "") : "");
                    machine.OSName = rmOsName;
                    machine.OSVersion = rmOSVersion;

                    Component component = null;
                    // An unknown component name throws out of the handler. The lock is released as
                    // the exception leaves, and the Machine built above is discarded, so nothing
                    // is added for this object.
                    if (!this.StringToComponent(componentName, ref component))
                    {
                        throw new InvalidOperationException(Message.Exception_InvalidLTSRComponentName);
                    }

                    Instance instance = new Instance();
                    instance.HostMachine = machine;
                    instance.HostComponent = component;
                    instance.ComponentVersion = version;
                    // One Instance is added for each output object, with no check for duplicates.
                    // If the same component on the same host is reported twice, it appears twice
                    // in the list.
                    this.mEnvironment.InstanceList.Add(instance);

                    Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "{0} - {1} : {2}, OS - {3}", component.ComponentID, machine.HostName, version, machine.OSVersion);
                }
            }
        }

        /// <summary>
        /// Called when error is reported by the powershell process while performing remote host scan.
        /// The additional handling for now is to add it to the current error list for the host.
        /// </summary>
        /// <param name="errorRecord">The error record.</param>
        protected void OnError(ErrorRecord errorRecord)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Event Handler entry for Remote Machine Scan errors.");

            // Null records are ignored. Each non-null record is traced field by field for
            // diagnosis and is then added to the scanner's error list.
            if (null != errorRecord)
            {
                lock (this.mResultLock)
                {
                    Logger.TraceErr(
                        MethodBase.GetCurrentMethod().Name,
                        "CategoryInfo: {0} ErrorDetails: {1} Exception: {2} FullyQualifiedErrorId: {3} InvocationInfo: {4} PipelineIterationInfo: {5} TargetObject: {6}",
                        errorRecord.CategoryInfo,
                        errorRecord.ErrorDetails,
                        errorRecord.Exception,
                        errorRecord.FullyQualifiedErrorId,
                        errorRecord.InvocationInfo,
                        errorRecord.PipelineIterationInfo,
                        errorRecord.TargetObject);

                    // The error is added while mResultLock is held, so it never interleaves with
                    // an instance being appended in OnDataAdded.
                    this.AddError(new ScanErrorRecord(errorRecord));
                    Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Remote Machine: Error - {0}", errorRecord);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first. Then the PowerShell helper and any leftover
            // temporary file are released, and each field is set to null so a second Dispose call
            // skips them.
            base.Dispose(disposing);
            if (disposing)
            {
                // Dispose the PowerShell command helper
                if (null != this.mPSCommand)
                {
                    this.mPSCommand.Dispose();
                    this.mPSCommand = null;
                }

                // Cleanup temporary file if it still exists
                if (null != this.mTempScriptFileName)
                {
                    FileUtilities.SafeDelete(this.mTempScriptFileName);
                    this.mTempScriptFileName = null;
                }
            }
        }
    }
}
