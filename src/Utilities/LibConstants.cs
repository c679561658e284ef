/*
 * Holds constants shared across the assembly: logging limits and setting keys, configuration file
 * node names, and element and attribute names for the rule, update matrix, compliance report,
 * version check and environment scan XML documents. Each nested class scopes one document's names,
 * so a constant name such as ComponentElement can appear in several classes with the same text.
 * These are const fields, so every assembly that uses a public one compiles its value in, and
 * changing that value requires rebuilding those callers. The internal ones are visible only inside
 * this assembly.
 */
namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Static keyword class
    /// </summary>
    public class LibConstants
    {
        /// <summary>
        /// 5242880 is 5 × 1024 × 1024 bytes, so the limit is in binary megabytes rather than
        /// 5,000,000 bytes.
        /// </summary>
        internal const long MaxLogFileSize = 5242880; //5MB
        internal const int MAXGUID_LENGTH = 40;
        /// <summary>
        /// As a const true, any check against it is fixed at compile time; changing it means
        /// rebuilding, not editing configuration.
        /// </summary>
        internal const bool EnableCDF = true;
        internal const string CdfModuleName = "LTSRAssistant";
        /// <summary>
        /// The identifier is stored as a hyphenated string without braces, so code needing a Guid
        /// value has to parse it.
        /// </summary>
        internal const string LTSRAssistantCdfGuid = "2CA974C5-D54D-48F9-9344-16B28B26E146";

        /// <summary>
        /// These hold key names, not the settings' values, so changing the text changes which
        /// configuration entry is meant rather than the setting itself.
        /// </summary>
        internal const string AppSettingLogFileName = "LogFileName";
        internal const string AppSettingLogCDF = "LogToCDF";
        internal const string AppSettingLogToConsole = "LogToConsole";
        internal const string AppSettingLogToFile = "LogToFile";
        internal const string AppSettingLogToDebug = "LogToDebug";

        /// <summary>
        /// A bare file name with no directory part, so where the report lands depends on how
        /// callers combine or resolve it.
        /// </summary>
        public const string ComplianceReportCsvFileName = "ComplianceReport.csv";
        /// <summary>
        /// The verbatim string keeps single backslashes, giving a registry subkey path with no hive
        /// name included.
        /// </summary>
        public const string StrRegPS = @"SOFTWARE\Microsoft\PowerShell";
        public const string AppSettingDoNotShowUpdateDialog = "DoNotShowUpdateDialog";

        /// <summary>
        /// These are the element and attribute names of a .NET application configuration file,
        /// where each setting is an add element with key and value attributes inside appSettings
        /// under configuration.
        /// </summary>
        public const string AppSettings = "appSettings";
        public const string AppSettingConfiguration = "configuration";
        public const string AppSettingAdd = "add";
        public const string AppSettingKey = "key";
        public const string AppSettingValue = "value";

        /// <summary>
        /// Rules Xml Class
        /// </summary>
        public class RulesXml
        {
            /// <summary>
            /// XML names are case-sensitive, so each value must match the rules document's
            /// camelCase spelling exactly.
            /// </summary>
            public const string VersionAttribute = "version";
            public const string LTSRVersionAttribute = "ltsrVersion";
            public const string CreationTimeAttribute = "createdOn";
            public const string ModifiedTimeAttribute = "modifiedOn";
            public const string DescriptionAttribute = "description";
            /// <summary>
            /// The rule identifier attribute is spelled id, the same text that UpdateMatrixXml and
            /// ComplianceReportXml hold under the name IdAttribute.
            /// </summary>
            public const string RuleIDAttribute = "id";
            public const string NameAttribute = "name";
            public const string ComponentNameAttribute = "componentName";
            public const string ProductNameAttribute = "productName";

            public const string ComplianceRulesElement = "complianceRules";
            public const string RuleSetElement = "ruleSet";
            public const string RulesElement = "rules";
            public const string RuleElement = "rule";
            public const string ComponentsElement = "components";
            public const string ComponentElement = "component";
            public const string ComponentVersionRuleElement = "componentVersionRule";
            public const string ComponentVersionElement = "componentVersion";
            public const string OsVersionRuleElement = "osVersionRule";
            public const string CompositeRuleElement = "compositeRule";
            public const string OsVersionElement = "osVersion";
            /// <summary>
            /// The element names range, include, exclude, min and max have the same text in
            /// UpdateMatrixXml, even though the constants are declared separately.
            /// </summary>
            public const string RangeElement = "range";
            public const string IncludeElement = "include";
            public const string ExcludeElement = "exclude";
            public const string ReportElement = "report";
            public const string MinElement = "min";
            public const string MaxElement = "max";
        }

        /// <summary>
        /// Update Matrix Xml
        /// </summary>
        public class UpdateMatrixXml
        {
            /// <summary>
            /// The first seven attributes repeat the text of their RulesXml counterparts, so both
            /// documents share the same header attribute names.
            /// </summary>
            public const string VersionAttribute = "version";
            public const string LTSRVersionAttribute = "ltsrVersion";
            public const string CreationTimeAttribute = "createdOn";
            public const string ModifiedTimeAttribute = "modifiedOn";
            public const string DescriptionAttribute = "description";
            public const string ComponentNameAttribute = "componentName";
            public const string ProductNameAttribute = "productName";
            public const string IdAttribute = "id";
            public const string NameAttribute = "name";
            public const string PackageTypeAttribute = "type";
            public const string PackageDownloadUrlAttribute = "downloadUrl";
            public const string PackageArticleIdAttribute = "articleId";
            public const string PackageArticleUrlAttribute = "articleUrl";

            public const string CumulativeUpdateMatricesElement = "cumulativeUpdateMatrices";
            public const string MatrixSetElement = "matrixSet";
            public const string ComponentsElement = "components";
            public const string ComponentElement = "component";
            public const string UpdateMatrixElement = "updateMatrix";
            public const string ProductVersionElement = "productVersion";
            public const string RangeElement = "range";
            /// <summary>
            /// The constant names mention packages, but their values are requiredUpdates and
            /// recommendedUpdates, and documents use the values; PackagesElement and PackageElement
            /// hold the packages names.
            /// </summary>
            public const string RequiredPackagesElement = "requiredUpdates";
            public const string RecommendedPackagesElement = "recommendedUpdates";
            public const string UpdateElement = "update";
            public const string IncludeElement = "include";
            public const string ExcludeElement = "exclude";
            public const string MinElement = "min";
            public const string MaxElement = "max";
            public const string PackagesElement = "packages";
            public const string PackageElement = "package";
            public const string LinksElement = "links";
            public const string FeedbackUrlElement = "feedback";
        }

        /// <summary>
        /// Compliance Report Xml
        /// </summary>
        public class ComplianceReportXml
        {
            /// <summary>
            /// Several values here, such as createdOn, requestedBy, hostName, ipv4Address, osName
            /// and osVersion, have the same text in CtxEnvironmentScanXml.
            /// </summary>
            public const string SiteNameAttribute = "siteName";
            public const string ComplianceStatusAttribute = "complianceStatus";
            public const string LTSRVersionAttribute = "ltsrVersion";
            public const string CreationTimeAttribute = "createdOn";
            public const string CreatedByAttribute = "requestedBy";
            public const string TotalMachinesAttribute = "totalMachines";
            public const string NonCompliantMachinesAttribute = "nonCompliantMachines";
            public const string CompliantMachinesAttribute = "compliantMachines";
            public const string UnvalidatedMachinesAttribute = "unvalidatedMachines";

            public const string HostNameAttribute = "hostName";
            public const string Ipv4AddressAttribute = "ipv4Address";
            public const string ComponentNameAttribute = "componentName";
            public const string ProductNameAttribute = "productName";
            public const string LTSRProductVersionAttribute = "ltsrProductVersion";
            public const string OSNameAttribute = "osName";
            public const string OSVersionAttribute = "osVersion";

            public const string IdAttribute = "id";
            public const string NameAttribute = "name";
            public const string VersionAttribute = "version";
            public const string TypeAttribute = "type";
            public const string DescriptionAttribute = "description";
            public const string DownloadUrlAttribute = "downloadUrl";
            public const string ArticleIdAttribute = "articleId";
            public const string ArticleUrlAttribute = "articleUrl";

            /// <summary>
            /// Machine elements come in plural and singular pairs such as nonCompliantMachines and
            /// nonCompliantMachine. The plural names equal the text of the summary attributes
            /// nonCompliantMachines, compliantMachines and unvalidatedMachines.
            /// </summary>
            public const string ComplianceReportXmlElement = "complianceReportXml";
            public const string SummaryElement = "summary";
            public const string ProductsSummaryElement = "productsSummary";
            public const string ComponentDefinitionsElement = "componentDefinitions";
            public const string ComponentElement = "component";
            public const string ReportLinksElement = "reportLinks";
            public const string NonCompliantMachinesElement = "nonCompliantMachines";
            public const string NonCompliantMachineElement = "nonCompliantMachine";
            public const string CompliantMachinesElement = "compliantMachines";
            public const string CompliantMachineElement = "compliantMachine";
            public const string UnvalidatedMachinesElement = "unvalidatedMachines";
            public const string UnvalidatedMachineElement = "unvalidatedMachine";
            public const string RequiredUpdatesElement = "requiredUpdates";
            public const string RecommendedUpdatesElement = "recommendedUpdates";
            public const string ErrorMessageElement = "error";
            public const string CsvReportElement = "csvReport";
            public const string FeedbackElement = "feedback";
            public const string CsvComplianceReportElement = "csvComplianceReport";
            public const string UpdatesElement = "updates";
            public const string UpdateElement = "update";
            public const string PackagesElement = "packages";
            public const string PackageElement = "package";
        }

        /// <summary>
        /// Version Check Xml
        /// </summary>
        public class VersionCheckXml
        {
            /// <summary>
            /// ltsrassistant is written entirely in lowercase, unlike the camelCase element names
            /// elsewhere, and must be matched that way.
            /// </summary>
            public const string LTSRAssistantElement = "ltsrassistant";
            public const string VersionElement = "version";
            public const string UpdateUrlElement = "updateUrl";
            public const string DialogMessageElement = "dialogMessage";
            /// <summary>
            /// The constant is named DialogTileElement while its text is dialogTitle; code refers
            /// to it by the constant's name, and documents use the text.
            /// </summary>
            public const string DialogTileElement = "dialogTitle";
        }

        /// <summary>
        /// CtxEnvironmentScan Xml
        /// </summary>
        public class CtxEnvironmentScanXml
        {
            public const string CreationTimeAttribute = "createdOn";
            public const string CreatedByAttribute = "requestedBy";
            public const string HostNameAttribute = "hostName";
            public const string Ipv4AddressAttribute = "ipv4Address";
            public const string ComponentNameAttribute = "componentName";
            public const string ProductNameAttribute = "productName";
            public const string OSNameAttribute = "osName";
            public const string OSVersionAttribute = "osVersion";
            public const string VersionAttribute = "version";
            /// <summary>
            /// key and value here are attribute names with the same text as AppSettingKey and
            /// AppSettingValue at the top of this class.
            /// </summary>
            public const string KeyAttribute = "key";
            public const string ValueAttribute = "value";

            public const string CtxEnvironmentElement = "ctxEnvironment";
            public const string SiteEnvironmentElement = "siteEnvironment";
            public const string SingleMachineEnvironmentElement = "singleMachineEnvironment";
            /// <summary>
            /// sitename is entirely lowercase, unlike the camelCase names around it, so an element
            /// spelled siteName would not match; ComplianceReportXml uses siteName as an attribute.
            /// </summary>
            public const string SiteNameElement = "sitename";
            public const string HostNameOrIpv4AddressElement = "hostNameOrIpv4Address";
            public const string InstancesElement = "instances";
            public const string InstanceElement = "instance";
            public const string MachineElement = "machine";
            public const string ComponentElement = "component";
            public const string ExtraInfoElement = "extraInfo";
        }

        /// <summary>
        /// VDA instance
        /// </summary>
        public class VdaInstance
        {
            /// <summary>
            /// Each value has the same text as its constant's own name.
            /// </summary>
            public const string RegistrationState = "RegistrationState";
            public const string SessionSupport = "SessionSupport";
            public const string InMaintenanceMode = "InMaintenanceMode";
        }
    }
}
