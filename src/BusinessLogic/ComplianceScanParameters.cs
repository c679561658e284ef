using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    /// <summary>
    /// Handlers set AbortConnection to true to refuse the connection. It starts false, so the
    /// connection goes ahead unless a handler objects.
    /// </summary>
    public class CertificatePinningEventArgs
    {
        public Uri RequestUri { get; private set; }
        public X509Certificate Certificate { get; private set; }
        /// <summary>
        /// Settable by handlers, unlike the other two properties, which are fixed at construction.
        /// </summary>
        public bool AbortConnection { get; set; }

        public CertificatePinningEventArgs(Uri requestUri, X509Certificate certificate)
        {
            this.RequestUri = requestUri;
            this.Certificate = certificate;
            this.AbortConnection = false;
        }
    }
    /// <summary>
    /// Thrown when none of ScanSite, ScanMachine, ReportOnly or MachinesFile is selected.
    /// </summary>
    public class MissingTopLevelComplianceScanParameterException : InvalidComplianceScanParametersException
    {
        public MissingTopLevelComplianceScanParameterException()
            : base(Messages.Message.Exception_MissingTopLevelComplianceScanParameter)
        {
        }

        public MissingTopLevelComplianceScanParameterException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// ConditionalParameter names the option that made MissingParameter required. It stays null
    /// when the parameter is required in every mode, for example ReportXmlFile.
    /// </summary>
    public class MissingComplianceScanParameterException : InvalidComplianceScanParametersException
    {
        private string mMissingParameter;
        private string mConditionalParameter;

        /// <summary>
        /// Example: ("DeliveryController", "ScanSite") reports that ScanSite needs a Delivery
        /// Controller.
        /// </summary>
        public MissingComplianceScanParameterException(string missingParameter, string conditionalParameter)
            : base(String.Format(Messages.Message.Exception_MissingComplianceScanParameterWithConditionalParameter, missingParameter, conditionalParameter))
        {
            this.mMissingParameter = missingParameter;
            this.mConditionalParameter = conditionalParameter;
        }

        public MissingComplianceScanParameterException(string missingParameter)
            : base(String.Format(Messages.Message.Exception_MissingComplianceScanParameter, missingParameter))
        {
            this.mMissingParameter = missingParameter;
        }

        public String MissingParameter
        {
            get { return this.mMissingParameter; }
        }

        public string ConditionalParameter
        {
            get { return this.mConditionalParameter; }
        }
    }

    /// <summary>
    /// Base of the specific parameter exceptions. Catching this type catches missing, top-level and
    /// combination errors together, but not the address, filename or duplicate errors, which derive
    /// directly from Exception.
    /// </summary>
    public class InvalidComplianceScanParameterCombinationException : InvalidComplianceScanParametersException
    {
        public InvalidComplianceScanParameterCombinationException()
            : base()
        {
        }

        public InvalidComplianceScanParameterCombinationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The first argument is the option that was set; the second is the option it cannot be
        /// combined with.
        /// </summary>
        public InvalidComplianceScanParameterCombinationException(string combinedParameter, string conditionalParameter)
            : base(String.Format(Messages.Message.Exception_InvalidComplianceScanParameterCombination, combinedParameter, conditionalParameter))
        { }
    }

    public class InvalidComplianceScanParametersException : Exception
    {
        public InvalidComplianceScanParametersException()
            : base()
        {
        }

        public InvalidComplianceScanParametersException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Error carries the parse failure so callers can tell why the address was rejected, apart from
    /// the message text.
    /// </summary>
    public class InvalidDeliveryControllerAddressException : Exception
    {
        private string mControllerAddress;
        private Utilities.HostnameValidationError mError;

        public InvalidDeliveryControllerAddressException(string controllerAddress, Utilities.HostnameValidationError error)
            : this(String.Format(Messages.Message.Exception_InvalidDeliveryControllerAddress, controllerAddress), controllerAddress, error)
        { }

        public InvalidDeliveryControllerAddressException(string message, string controllerAddress, Utilities.HostnameValidationError error)
            : base(message)
        {
            this.mControllerAddress = controllerAddress;
            this.mError = error;
        }

        public string ControllerAddress
        {
            get { return this.mControllerAddress; }
        }

        public Utilities.HostnameValidationError Error
        {
            get { return this.mError; }
        }
    }

    /// <summary>
    /// ParameterName records which path option failed, since ScanXmlFile, MachinesFile,
    /// ReportXmlFile and ReportHtmlFile all raise this exception.
    /// </summary>
    public class InvalidFilenameException : Exception
    {
        private string mFilename;
        private string mParameterName;

        public InvalidFilenameException(string filename, string parameterName)
            : this(String.Format(Messages.Message.Exception_InvalidFilenameComplianceScanParameter, parameterName, filename), filename, parameterName)
        { }

        public InvalidFilenameException(string message, string filename, string parameterName)
            : base(message)
        {
            this.mFilename = filename;
            this.mParameterName = parameterName;
        }

        public string Filename
        {
            get { return this.mFilename; }
        }

        public string ParameterName
        {
            get { return this.mParameterName; }
        }
    }

    /// <summary>
    /// MachineAddress holds the address as the caller gave it, not the normalized form used for the
    /// comparison.
    /// </summary>
    public class DuplicateMachineException : Exception
    {
        private MachineType mType;
        private string mAddress;

        public DuplicateMachineException(MachineType type, string address)
            : this(String.Format(Messages.Message.Exception_DuplicateMachine, address, type), type, address)
        { }

        public DuplicateMachineException(string message, MachineType type, string address)
            : base(message)
        {
            this.mType = type;
            this.mAddress = address;
        }

        public MachineType MachineType
        {
            get { return this.mType; }
        }

        public string MachineAddress
        {
            get { return this.mAddress; }
        }
    }

    /// <summary>
    /// Error is the reason reported by TryParseLTSRComponentMachineName.
    /// </summary>
    public class InvalidMachineAddressException : Exception
    {
        private string mAddress;
        private Utilities.HostnameValidationError mError;

        public InvalidMachineAddressException(string address, Utilities.HostnameValidationError error)
            : this(String.Format(Messages.Message.Exception_InvalidLTSRComponentMachineName, address), address, error)
        { }

        public InvalidMachineAddressException(string message, string address, Utilities.HostnameValidationError error)
            : base(message)
        {
            this.mAddress = address;
            this.mError = error;
        }

        public string MachineAddress
        {
            get { return this.mAddress; }
        }

        public Utilities.HostnameValidationError Error
        {
            get { return this.mError; }
        }
    }

    /// <summary>
    /// Only MachineType is recorded, because there is no address to report.
    /// </summary>
    public class NullOrEmptyMachineAddressException : Exception
    {
        private MachineType mType;

        /// <summary>
        /// Uses the base Exception message, because no message text is supplied.
        /// </summary>
        public NullOrEmptyMachineAddressException(MachineType type)
        {
            this.mType = type;
        }

        public NullOrEmptyMachineAddressException(string message, MachineType type)
            : base(message)
        {
            this.mType = type;
        }

        public MachineType MachineType
        {
            get { return this.mType; }
        }
    }

    /// <summary>
    /// Stores one the Scan Parameter provided by the User
    /// </summary>
    public class ComplianceScanParameters
    {
        /// <summary>
        /// Keyed by machine type; each list keeps the addresses in insertion order, unnormalized
        /// and possibly duplicated until GetNormalizedMachineCollection runs.
        /// </summary>
        private Dictionary<MachineType, List<String>> mMachines;
        private List<KeyValuePair<String, PSCredential>> mXenServerMachines;

        /// <summary>
        /// Defaults select site mode (ScanSite true) with every path empty. Callers must change
        /// ScanSite when they pick another mode, or Validate sees two top-level options set.
        /// </summary>
        protected internal ComplianceScanParameters(string version, string assemblyName, string assemblyFileVersion)
        {
            LTSRVersion = string.Empty;
            DeliveryController = String.Empty;
            ScanMachine = false;
            ScanOnly = false;
            ReportOnly = false;
            ScanSite = true;
            UploadReportToCIS = false;
            UseSSL = false;

            MachinesFile = String.Empty;
            ReportHtmlFile = String.Empty;
            ReportXmlFile = String.Empty;
            ScanXmlFile = String.Empty;
            SupportCase = String.Empty;

            // Initialize Machines dictionary;
            this.mMachines = new Dictionary<MachineType, List<string>>();
            // Metadata is built from the constructor arguments only; no values are read elsewhere
            // here.
            Metadata = new BusinessLogic.Configuration.Metadata
            {
                Version = version,
                Creator = new BusinessLogic.Configuration.Creator
                {
                    Assembly = new BusinessLogic.Configuration.Assembly
                    {
                        Name = assemblyName,
                        FileVersion = assemblyFileVersion
                    }
                }
            };

            // Always true at this point in the constructor, so the list is always created.
            if (this.mXenServerMachines == null)
            {
                this.mXenServerMachines = new List<KeyValuePair<string, PSCredential>>();
            }

            // Null means no upload credential. Validate relies on null here, because ScanOnly
            // rejects any non-null credential.
            this.CISCredential = null;
        }

        /// <summary>
        /// Metadata
        /// </summary>
        public BusinessLogic.Configuration.Metadata Metadata
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether to perform a compliance scan of a single machine instead of the
        /// VDA machines found on the Delivery Controller.
        /// </summary>
        public Boolean ScanMachine
        {
            get;
            set;
        }
        
        /// <summary>
        /// Indicates whether to perform compliance scan of the provided Delivery Controller.
        /// </summary>
        public Boolean ScanSite
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether to only perform a scan without generating a report afterwards.
        /// </summary>
        public Boolean ScanOnly
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether to only generate a report, using scan results within an XML file
        /// provided by the user and not perform a scan of any sort.
        /// </summary>
        public Boolean ReportOnly
        {
            get;
            set;
        }

        /// <summary>
        /// Delivery Controller address that contains the Obrotro Virtual Apps and Desktops
        /// environment to scan. If this is <b>null</b>, only single-machine mode and report-only
        /// mode are available.
        /// </summary>
        public String DeliveryController
        {
            get;
            set;
        }

        /// <summary>
        /// Specific Long Term Service Release Version to test against. If a Delivery Controller
        /// is provided and this value is null, then the scan will assume to use the most up-to-date
        /// version on the Delivery Controller. If the Delivery Controller is not provided, then
        /// this parameter is required. Possible values are 1912.0, 2203.0, 2402.0, 7.6, or 7.15.
        /// </summary>
        public String LTSRVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies a Dictionary containing a list of machines addresses (hostnames), and the
        /// corresponding type of machine. This is used in both single-machine mode and report-only
        /// mode.
        /// </summary>
        public Dictionary<MachineType, List<string>> Machines
        {
            get { return this.mMachines; }
        }

        /// <summary>
        /// XenServerMachines are not normalized or checked for duplicates, and only ScanMachine and
        /// ReportOnly reject a non-empty list.
        /// </summary>
        public List<KeyValuePair<String, PSCredential>> XenServerMachines
        {
            get { return this.mXenServerMachines; }
        }

        /// <summary>
        /// Adds the given address to the Machines list with the indicated type.
        /// </summary>
        /// <param name="type">Type of the machine being added.</param>
        /// <param name="address">Address for the machine being added.</param>
        public void AddMachine(MachineType type, string address)
        {
            // AddMachine does not check or normalize the address, so null, blank or duplicate
            // entries are accepted here and fail only in Validate or
            // GetNormalizedMachineCollection.
            if (this.Machines.ContainsKey(type))
            {
                this.Machines[type].Add(address);
            }
            else
            {
                // Capacity 1, because most types receive a single address through this path.
                this.Machines.Add(type, new List<string>(1)
                {
                    address
                });
            }
        }

        public void AddXenServerMachine(KeyValuePair<string, PSCredential> credential)
        {
            this.mXenServerMachines.Add(credential);
        }

        /// <summary>
        /// Adds the given addresses to the Machines List with the indicated type.
        /// </summary>
        /// <param name="type">Type of the machine being added.</param>
        /// <param name="addresses">IEnumerable of strings containing addresses of machines to add.</param>
        public void AddMachines(MachineType type, IEnumerable<string> addresses)
        {
            // A null addresses argument throws ArgumentNullException from AddRange or the List
            // constructor.
            if (this.Machines.ContainsKey(type))
            {
                this.Machines[type].AddRange(addresses);
            }
            else
            {
                // Copies the sequence, so later changes to the caller's collection do not affect
                // Machines.
                this.Machines.Add(type, new List<string>(addresses));
            }
        }

        /// <summary>
        /// Adds the given params array of addresses to the Machines list with the indicated type.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="addresses"></param>
        public void AddMachines(MachineType type, params string[] addresses)
        {
            // Called with no addresses, this still adds an empty list for a new type.
            // GetMachineCount then stays 0, but Machines.Count becomes nonzero and Validate
            // rejects it in ScanMachine, ReportOnly and MachinesFile modes.
            if (this.Machines.ContainsKey(type))
            {
                this.Machines[type].AddRange(addresses);
            }
            else
            {
                this.Machines.Add(type, new List<string>(addresses));
            }
        }


        /// <summary>
        /// Path to a file that contains a list of computer names, with each name on
        /// a single line. Each line represents an address of a machine to scan. Blank
        /// lines are ignored.
        /// </summary>
        public String MachinesFile
        {
            get;
            set;
        }

        /// <summary>
        /// Path for to the file where the final compliance test report HTML output will be
        /// written to.
        /// </summary>
        public String ReportHtmlFile
        {
            get;
            set;
        }

        /// <summary>
        /// Path for to the file where the final compliance test report XML output will be
        /// written to.
        /// </summary>
        public String ReportXmlFile
        {
            get;
            set;
        }

        /// <summary>
        /// Path for the file where the user-provided or program-generated Scan XML results
        /// are read in from for generation of report files of the Report XML format. This can
        /// be an existing file path or the path to a file that doesnt exist yet.
        /// </summary>
        public String ScanXmlFile
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether to upload the report to CIS or not. If this is true,
        /// CISCredential must be provided.
        /// </summary>
        public Boolean UploadReportToCIS
        {
            get;
            set;
        }

        /// <summary>
        /// Credential used to upload the report to CIS. If UploadReportToCIS is true,
        /// this must be provided(not null).
        /// </summary>
        public PSCredential CISCredential
        {
            get;
            set;
        }

        /// <summary>
        /// Specifies the target SR Service Request number to upload reports to. This is optional
        /// to set or provide. If not provided, a new Support Case will be created for this report
        /// upload.
        /// </summary>
        public String SupportCase
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates whether to use SSL/HTTPS when communicating with a Delivery Controller to scan.
        /// This means all web requests to query the Delivery Controller for machine(s) that exist
        /// within the Delivery Controller's site, and to then query each machine(s) are sent
        /// specifically over HTTPS instead of HTTP.
        /// </summary>
        public bool UseSSL
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the number of total machines to scan added to this parameter object.
        /// </summary>
        /// <returns>The number of total machines to scan added to this parameter object.</returns>
        public Int32 GetMachineCount()
        {
            // Counts raw entries, including duplicates and empty addresses. Example: two types
            // holding three and two addresses give 5, even if two of the five are the same host.
            int totalMachines = 0;

            foreach (KeyValuePair<MachineType, List<String>> pair in this.mMachines)
            {
                totalMachines += pair.Value.Count;
            }

            return totalMachines;
        }

        /// <summary>
        /// Performs all validation based on the given parameters.
        /// </summary>
        /// <exception cref="MissingTopLevelComplianceScanParameterException">The provided set of parameters may be incomplete.</exception>
        /// <exception cref="InvalidComplianceScanParameterCombinationException">The provided set of parameters may be invalid due to combination issues.</exception>
        /// <exception cref="InvalidDeliveryControllerAddressException">The Delivery Controller Address provided is invalid.</exception>
        /// <exception cref="MissingComplianceScanParameterException">The provided set of parameters may be missing certain parameters.</exception>
        /// <exception cref="DuplicateMachineException">The Machines list contains a duplicate machine.</exception>
        /// <exception cref="InvalidMachineAddressException">A machine's address is invalid.</exception>
        /// <exception cref="InvalidFilenameException">A filename contains invalid character.</exception>
        public void Validate()
        {
            // At least one top-level option is required. A non-empty MachinesFile counts as one.
            if (!ScanSite && !ScanMachine && !ReportOnly && String.IsNullOrEmpty(MachinesFile))
            {
                throw new MissingTopLevelComplianceScanParameterException();
            }

            // Top-level parameters are mutually exclusive: exactly one is set
            if (new[] { ScanSite, ScanMachine, ReportOnly, !String.IsNullOrEmpty(MachinesFile) }.Count(set => set) != 1)
            {
                throw new InvalidComplianceScanParameterCombinationException(Messages.Message.Exception_MutuallyExclusiveComplianceScanParameters);
            }

            // The mode branches are checked in the order ScanSite, ScanMachine, ReportOnly, then
            // MachinesFile. The first flag that is true decides which rules apply.
            if (ScanSite)
            {
                if (String.IsNullOrEmpty(this.DeliveryController))
                {
                    throw new MissingComplianceScanParameterException("DeliveryController", "ScanSite");
                }

                String host;
                Int32? port;
                Utilities.HostnameValidationError? error = null;
                String port_str = String.Empty;
                // error is set only on failure, so the cast below is reached only when a value is
                // present.
                if (!Utilities.HostnameUtilities.TryParseDeliveryControllerAdminAddress(this.DeliveryController, out host, out port, out error, out port_str))
                {
                    // A port overflow is reported under the same error as any other disallowed
                    // address form, so callers see one reason for these rejections.
                    if (error == Utilities.HostnameValidationError.PortNumberOverflowException)
                        error = Utilities.HostnameValidationError.UnknownUriHostNameTypeNotAllowed;
                    throw new InvalidDeliveryControllerAddressException(this.DeliveryController, (Utilities.HostnameValidationError)error);
                }

                // The parse may succeed and still return a port. Any explicit port in the address
                // is rejected.
                if (port != null)
                {
                    error = Utilities.HostnameValidationError.UnknownUriHostNameTypeNotAllowed; ;
                    throw new InvalidDeliveryControllerAddressException(this.DeliveryController, (Utilities.HostnameValidationError)error);
                }
                // Runs only after the address has parsed without a port, so an invalid address
                // never reaches the service.
                LTSRAssistantService.Instance.SetDeliveryControllerConfiguredPort(this.DeliveryController);
                // In site mode the Machines list is validated for empty, invalid or duplicate
                // addresses, but it is not rejected.
                ValidateMachinesCollection();
            }
            else if (ScanMachine)
            {
                if (String.IsNullOrEmpty(this.LTSRVersion))
                {
                    throw new MissingComplianceScanParameterException("LTSRVersion", "ScanMachine");
                }

                // The version must match exactly, including the ".0" suffix. For example, "1912"
                // is rejected and "1912.0" is accepted.
                if (string.Compare(this.LTSRVersion, "7.6") != 0
                    && string.Compare(this.LTSRVersion, "7.15") != 0
                    && string.Compare(this.LTSRVersion, "1912.0") != 0
                    && string.Compare(this.LTSRVersion, "2203.0") != 0
                    && string.Compare(this.LTSRVersion, "2402.0") != 0)
                {
                    throw new InvalidComplianceScanParametersException("Value of LTSRVersion should be 7.6, 7.15, 1912.0, 2203.0 or 2402.0.");
                } 

                // In ScanMachine mode the Delivery Controller, the Machines list and the XenServer
                // list must all be empty.
                if (!String.IsNullOrEmpty(DeliveryController))
                {
                    throw new InvalidComplianceScanParameterCombinationException("DeliveryController", "ScanMachine");
                }

                if (this.mMachines != null && this.mMachines.Count > 0)
                {
                    throw new InvalidComplianceScanParameterCombinationException("Machines", "ScanMachine");
                }

                if (this.mXenServerMachines != null && this.mXenServerMachines.Count > 0)
                {
                    throw new InvalidComplianceScanParameterCombinationException("XenServerMachines", "ScanMachine");
                }
            }
            else if (ReportOnly)
            {
                if (!String.IsNullOrEmpty(DeliveryController))
                {
                    throw new InvalidComplianceScanParameterCombinationException("DeliveryController", "ReportOnly");
                }

                // In ReportOnly mode LTSRVersion is optional, but when it is given it must be one
                // of the same five values as in ScanMachine mode.
                if (!String.IsNullOrEmpty(this.LTSRVersion)
                    && string.Compare(this.LTSRVersion, "7.6") != 0
                    && string.Compare(this.LTSRVersion, "7.15") != 0
                    && string.Compare(this.LTSRVersion, "1912.0") != 0
                    && string.Compare(this.LTSRVersion, "2203.0") != 0
                    && string.Compare(this.LTSRVersion, "2402.0") != 0)
                {
                    throw new InvalidComplianceScanParametersException("Value of LTSRVersion should be 7.6, 7.15, 1912.0, 2203.0 or 2402.0.");
                }


                if (this.mMachines != null && this.mMachines.Count > 0)
                {
                    throw new InvalidComplianceScanParameterCombinationException("Machines", "ReportOnly");
                }

                if (this.mXenServerMachines != null && this.mXenServerMachines.Count > 0)
                {
                    throw new InvalidComplianceScanParameterCombinationException("XenServerMachines", "ReportOnly");
                }

                // ReportOnly reads an existing scan, so it cannot be combined with ScanOnly or
                // UseSSL.
                if (ScanOnly)
                {
                    throw new InvalidComplianceScanParameterCombinationException("ScanOnly", "ReportOnly");

                }

                if (UseSSL)
                {
                    throw new InvalidComplianceScanParameterCombinationException("UseSSL", "ReportOnly");
                }

                // In ReportOnly mode ScanXmlFile is the input, so it is required and checked here.
                // The shared ScanOnly block below is skipped, because ScanOnly was already
                // rejected.
                if (String.IsNullOrEmpty(ScanXmlFile))
                {
                    throw new MissingComplianceScanParameterException("ScanXmlFile", "ReportOnly");
                }

                if (!Utilities.PathUtilities.IsPathNameValid(ScanXmlFile))
                {
                    throw new InvalidFilenameException(ScanXmlFile, "ScanXmlFile");
                }
            }
            else
            {
                // Reached only when MachinesFile is the selected option. The path must be valid,
                // and MachinesFile excludes both a Delivery Controller and an in-memory Machines
                // list.
                if (!String.IsNullOrEmpty(this.MachinesFile))
                {
                    if (!Utilities.PathUtilities.IsPathNameValid(MachinesFile))
                    {
                        throw new InvalidFilenameException(MachinesFile, "MachinesFile");
                    }

                    if (!String.IsNullOrEmpty(DeliveryController))
                    {
                        throw new InvalidComplianceScanParameterCombinationException("DeliveryController", "MachinesFile");
                    }

                    if (this.mMachines != null && this.mMachines.Count > 0)
                    {
                        throw new InvalidComplianceScanParameterCombinationException("Machines", "MachinesFile");
                    }
                }
            }

            // Applies in every mode. ScanOnly writes only the scan XML, so every upload and report
            // option must be absent.
            if (this.ScanOnly)
            {
                if (String.IsNullOrEmpty(ScanXmlFile))
                {
                    throw new MissingComplianceScanParameterException("ScanXmlFile", "ScanOnly");
                }

                if (!Utilities.PathUtilities.IsPathNameValid(ScanXmlFile))
                {
                    throw new InvalidFilenameException(ScanXmlFile, "ScanXmlFile");
                }

                if (this.UploadReportToCIS)
                {
                    throw new InvalidComplianceScanParameterCombinationException("UploadReportToCIS", "ScanOnly");
                }

                if (this.CISCredential != null)
                {
                    throw new InvalidComplianceScanParameterCombinationException("CISCredential", "ScanOnly");
                }

                if (!String.IsNullOrEmpty(ReportXmlFile))
                {
                    throw new InvalidComplianceScanParameterCombinationException("ReportXmlFile", "ScanOnly");
                }

                if (!String.IsNullOrEmpty(ReportHtmlFile))
                {
                    throw new InvalidComplianceScanParameterCombinationException("ReportHtmlFile", "ScanOnly");
                }
            }
            else
            {
                if (UploadReportToCIS && this.CISCredential == null)
                {
                    throw new MissingComplianceScanParameterException("CISCredential", "UploadReportToCIS");
                }

                if (String.IsNullOrEmpty(ReportXmlFile))
                {
                    throw new MissingComplianceScanParameterException("ReportXmlFile");
                }

                if (!Utilities.PathUtilities.IsPathNameValid(ReportXmlFile))
                {
                    throw new InvalidFilenameException(ReportXmlFile, "ReportXmlFile");
                }

                if (String.IsNullOrEmpty(ReportHtmlFile))
                {
                    throw new MissingComplianceScanParameterException("ReportHtmlFile");
                }

                if (!Utilities.PathUtilities.IsPathNameValid(ReportHtmlFile))
                {
                    throw new InvalidFilenameException(ReportHtmlFile, "ReportHtmlFile");
                }
            }
        }

        /// <summary>
        /// Run only for its exceptions. The normalized copy is built and then discarded; Machines
        /// itself is left unchanged.
        /// </summary>
        private void ValidateMachinesCollection()
        {
            // false makes duplicates throw DuplicateMachineException instead of being dropped
            // silently.
            Dictionary<MachineType, List<String>> normMachines = GetNormalizedMachineCollection(false);
            foreach (KeyValuePair<MachineType, List<String>> pair in normMachines)
            {
                pair.Value.Clear();
            }

            normMachines.Clear();
            normMachines = null;
        }

        /// <summary>
        /// Normalize the given machine address
        /// </summary>
        /// <param name="machineAddress"></param>
        /// <returns></returns>
        public string NormalizedMachineAddress(string machineAddress)
        {
            // Only null and empty pass through unchanged. Whitespace-only input trims to an empty
            // string.
            if (!string.IsNullOrEmpty(machineAddress))
                machineAddress = machineAddress.Trim().ToLowerInvariant();

            return machineAddress;
        }


        /// <summary>
        /// Returns a cloned Dictionary of all the validated and normalized machines added.
        /// </summary>
        /// <param name="removeDuplicates"></param>
        /// <returns></returns>
        public Dictionary<MachineType, List<string>> GetNormalizedMachineCollection(bool removeDuplicates)
        {
            // Uniqueness is per type plus normalized address. The same host under two different
            // types is not a duplicate.
            HashSet<KeyValuePair<MachineType, String>> uniqueMachines = new HashSet<KeyValuePair<MachineType, String>>();
            Dictionary<MachineType, List<String>> normMachines = new Dictionary<MachineType, List<string>>();

            foreach (KeyValuePair<MachineType, List<String>> pair in this.mMachines)
            {
                //Validated each machine address
                foreach (string machineAddress in pair.Value)
                {
                    // Checked before normalization, so a whitespace-only address passes this check
                    // and must fail the name validation below.
                    if (string.IsNullOrEmpty(machineAddress))
                    {
                        throw new NullOrEmptyMachineAddressException(pair.Key);
                    }

                    string normMachineAddr = NormalizedMachineAddress(machineAddress);

                    Utilities.HostnameValidationError? error = null;
                    String failureReason = String.Empty;

                    IPAddress tempIP;
                    // A XenServer entry that parses as an IP address skips the name check. Every
                    // other entry, including a XenServer host name, must pass
                    // TryParseLTSRComponentMachineName.
                    if (!(pair.Key.Equals(MachineType.XenServer)) || (pair.Key.Equals(MachineType.XenServer) && !Utilities.HostnameUtilities.TryParseIPAddress(machineAddress, out tempIP)))
                    {
                        if (!Utilities.HostnameUtilities.TryParseLTSRComponentMachineName(normMachineAddr, out error, out failureReason)){
                            throw new InvalidMachineAddressException(machineAddress, (Utilities.HostnameValidationError)error);
                        }
                    }

                    //if machine address is unique then add else through error
                    if (!uniqueMachines.Add(new KeyValuePair<MachineType, string>(pair.Key, normMachineAddr)))
                    {
                        //if support for removing DuplicateMachines is not enabled then through exception
                        //else skip the duplicate machine address
                        if (!removeDuplicates)
                        {
                            // Reports the address as the caller wrote it, so the message matches
                            // the user's input.
                            throw new DuplicateMachineException(pair.Key, machineAddress);
                        }
                    }
                    else
                    {
                        // Only the first occurrence is kept, in its normalized form, and the
                        // original order is preserved.
                        if (normMachines.ContainsKey(pair.Key))
                        {
                            normMachines[pair.Key].Add(normMachineAddr);
                        }
                        else
                        {
                            List<string> newList = new List<string>(1);
                            newList.Add(normMachineAddr);
                            normMachines.Add(pair.Key, newList);
                        }
                    }
                }
            }

            uniqueMachines.Clear();
            uniqueMachines = null;
            // A new dictionary and new lists are returned, so changes to the result do not affect
            // Machines.
            return normMachines;
        }
    }
}
