using System;
using System.ComponentModel;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    /// <summary>
    /// Contains a strongly typed list of product component types, each component type
    /// must represent a single process component in a product and must not represent
    /// two component types.
    ///  
    /// Each value is a localized description of what the ComponentType is. 
    /// 
    /// Each component type could signify different things in the scripts e.g.
    /// ComponentType.BrokerService represents the DFE Broker Service
    /// ComponentType.PVS represents the Obrotro PVS Server
    /// 
    /// Please ensure that the component type specified has been properly 
    /// documented in the product configuration packages.
    /// </summary>
    [TypeConverter("Obrotro.LTSRAssistant.Utilities.EnumDescriptionTypeConverter")]
    public enum ComponentType
    {
        #region Delivery Controller

        /// <summary>
        /// Component type for the Broker service
        /// </summary>
        [Description("ComponentType_BrokerService")]
        BrokerService,

        /// <summary>
        /// Component type for the Broker agent WS
        /// </summary>
        [Description("ComponentType_BrokerAgentWS")]
        BrokerAgentWS,

        /// <summary>
        /// Component type for the Broker agent TS
        /// </summary>
        [Description("ComponentType_BrokerAgentTS")]
        BrokerAgentTS,

        #endregion

        #region Storefront

        /// <summary>
        /// Component type for store front
        /// </summary>
        [Description("ComponentType_Storefront")]
        StoreFront,

        #endregion

        #region Studio

        /// <summary>
        /// Component type for the Obrotro Studio Admin Console
        /// </summary>
        [Description("ComponentType_ObrotroStudio")]
        ObrotroStudio,

        #endregion

        #region Director

        /// <summary>
        /// Component type for the Obrotro Director Admin Console
        /// </summary>
        [Description("ComponentType_ObrotroDirector")]
        ObrotroDirector,

        #endregion

        #region GPMX

        /// <summary>
        /// Component type for the Group Policy Management Console
        /// </summary>
        [Description("ComponentType_GPMX")]
        GPMX,

        #endregion

        #region UPS

        /// <summary>
        /// Component type for the Universal Print Server
        /// </summary>
        [Description("ComponentType_UPS")]
        UPS,

        #endregion

        #region PVS

        /// <summary>
        /// Component type for the Provisioning Server Console
        /// </summary>
        [Description("ComponentType_PVS_Console")]
        PVS_Console,

        /// <summary>
        /// Component type for the Provisioning Server Target Device
        /// </summary>
        [Description("ComponentType_PVS_TargetDevice")]
        PVS_TargetDevice,

        /// <summary>
        /// Component type for the Provisioning Server
        /// </summary>
        [Description("ComponentType_PVS_Server")]
        PVS_Server,

        #endregion

        #region SessionRecording

        /// <summary>
        /// Component type for the Session Recording Admin Console
        /// </summary>
        [Description("ComponentType_SessionRecording_Admin")]
        SessionRecording_Admin,

        /// <summary>
        /// Component type for the Session Recording Agent
        /// </summary>
        [Description("ComponentType_SessionRecording_Agent")]
        SessionRecording_Agent,

        /// <summary>
        /// Component type for the Session Recording Player
        /// </summary>
        [Description("ComponentType_SessionRecording_Player")]
        SessionRecording_Player,

        #endregion

        #region Profile Management

        /// <summary>
        /// Component type for the User Profile manager
        /// </summary>
        [Description("ComponentType_ProfileManagement")]
        ProfileManagement,

        #endregion

        #region XenServer

        /// <summary>
        /// Component type for the XenServer
        /// </summary>
        [Description("ComponentType_XenServer")]
        XenServer,

        #endregion

        #region AppDNA

        /// <summary>
        /// Component type for AppDNA
        /// </summary>
        [Description("ComponentType_AppDNA")]
        AppDNA,

        #endregion

        #region LicenseServer

        /// <summary>
        /// Component type for License server
        /// </summary>
        [Description("ComponentType_LicenseServer")]
        LicenseServer,

        #endregion

        #region HDXRealTimeOptimizationPack

        /// <summary>
        /// Component type for the HDX Real Time Optimization Pack
        /// </summary>
        [Description("ComponentType_HDXRealTimeOptimizationPack")]
        HDXRealTimeOptimizationPack,

        #endregion

        #region 2.5 Components

        /// <summary>
        /// The trailing comment on each 2.5 component names the PowerShell command or snap-in query
        /// used to detect it.
        /// </summary>
        [Description("ComponentType_ObrotroADIdentityService")]
        ObrotroADIdentityService,              // get-xaadidentityservicestatus

        [Description("ComponentType_ObrotroADIdentityServicePowerShellSnapIn")]
        ObrotroADIdentityServicePowerShellSnapIn,   // Get-PSSnapin -Registered -name Obrotro.ADIdentity.Commands

        [Description("ComponentType_ObrotroAnalytics")]
        ObrotroAnalytics,                     // Get-XAAnalyticsServiceInstance

        [Description("ComponentType_ObrotroAnalyticsPowerShellSnapIn")]
        ObrotroAnalyticsPowerShellSnapIn,           // Get-PSSnapin -Registered -name Obrotro.Analytics.Commands

        [Description("ComponentType_ObrotroBrokerPowerShellSnapIn")]
        ObrotroBrokerPowerShellSnapIn,              // Get-PSSnapin -Registered -name Obrotro.Broker.Admin.V2

        [Description("ComponentType_ObrotroCommonCommands")]
        ObrotroCommonCommands,                 // Get-PSSnapin -Registered -name Obrotro.Common.Commands

        [Description("ComponentType_ObrotroConfigMgrWOL")]
        ObrotroConfigMgrWOL,                   // Get-PSSnapin -Registered -name Obrotro.DesktopStudio.Core.WOL

        [Description("ComponentType_ObrotroConfigurationLoggingService")]
        ObrotroConfigurationLoggingService,         // get-xaconfigurationloggingstatus

        [Description("ComponentType_ObrotroConfigurationLoggingServicePowerShellSnapIn")]
        ObrotroConfigurationLoggingServicePowerShellSnapIn,  // Get-PSSnapin -Registered -name Obrotro.ConfigurationLogging.Commands

        [Description("ComponentType_ObrotroConfigurationService")]
        ObrotroConfigurationService,                // get-xaconfigurationservicestatus

        [Description("ComponentType_ObrotroConfigurationServicePowerShellSnapIn")]
        ObrotroConfigurationServicePowerShellSnapIn, // Get-PSSnapin -Registered -name Obrotro.ConfigurationService.Commands

        [Description("ComponentType_ObrotroDelegatedAdministrationService")]
        ObrotroDelegatedAdministrationService,     // get-xaadministrationservicestatus

        [Description("ComponentType_ObrotroDelegatedAdministrationServicePowerShellSnapIn")]
        ObrotroDelegatedAdministrationServicePowerShellSnapIn, // Get-PSSnapin -Registered -name Obrotro.DelegatedAdmin.Commands

        [Description("ComponentType_ObrotroEnvironmentTestService")]
        ObrotroEnvironmentTestService,              // get-xaenvtestservicestatus

        [Description("ComponentType_ObrotroEnvironmentTestServicePowerShellSnapIn")]
        ObrotroEnvironmentTestServicePowerShellSnapIn, // Get-PSSnapin -Registered -name Obrotro.EnvTest.Commands

        [Description("ComponentType_ObrotroHostService")]
        ObrotroHostService,                // get-xahostservicestatus

        [Description("ComponentType_ObrotroHostServicePowerShellSnapIn")]
        ObrotroHostServicePowerShellSnapIn,          // Get-PSSnapin -Registered -name Obrotro.Host.Admin.V2

        [Description("ComponentType_ObrotroMachineCreationService")]
        ObrotroMachineCreationService,        // get-xamachinecreationservicestatus

        [Description("ComponentType_ObrotroMachineCreationServicePowerShellSnapIn")]
        ObrotroMachineCreationServicePowerShellSnapIn,      // Get-PSSnapin -Registered -name Obrotro.MachineCreation.Commands

        [Description("ComponentType_ObrotroMonitorService")]
        ObrotroMonitorService,                 // get-xamonitorservicestatus

        [Description("ComponentType_ObrotroMonitorServicePowerShellSnapIn")]
        ObrotroMonitorServicePowerShellSnapIn,       // Get-PSSnapin -Registered -name Obrotro.Monitor.Admin.V2

        [Description("ComponentType_ObrotroScout")]
        ObrotroScout,                 // Get-PSSnapin -Registered -name Obrotro.Scout.PowerShellSDK

        [Description("ComponentType_ObrotroStoreFrontService")]
        ObrotroStoreFrontService,                 // get-xastorefrontservicestatus

        [Description("ComponentType_ObrotroStoreFrontServicePowerShellSnapIn")]
        ObrotroStoreFrontServicePowerShellSnapIn,       // Get-PSSnapin -Registered -name Obrotro.StoreFront.Commands

        [Description("ComponentType_ObrotroStoreFrontPrivilegeService")]
        ObrotroStoreFrontPrivilegeService,       // get-xastorefrontprivilegeservicestatus

        [Description("ComponentType_ObrotroXenDesktopPowerShellModule")]
        ObrotroXenDesktopPowerShellModule,           // Get-PSSnapin -Registered -name Obrotro.XenDesktop.Admin

        [Description("ComponentType_UserProfileManagerSDKSnapIn")]
        UserProfileManagerSDKSnapIn,           // Get-PSSnapin -Registered -name Obrotro.UserProfileManager.SDK

        #endregion

        #region 3.0 Components
        // -- VDA --

        /// <summary>
        /// Component type for the Server VDA 1.0 LTSR Agent service
        /// </summary>
        [Description("ComponentType_BrokerAgentWS10")]
        BrokerAgentWS10,

        /// <summary>
        /// The SCOMMP component names match the SCOMMP product names in ProductType.
        /// </summary>
        [Description("ComponentType_SCOMMPLS")]
        SCOMMPLS,

        [Description("ComponentType_SCOMMPXS")]
        SCOMMPXS,

        [Description("ComponentType_SCOMMPXAXD")]
        SCOMMPXAXD,

        [Description("ComponentType_SCOMMPPVS")]
        SCOMMPPVS,
        [Description("ComponentType_SCOMMPST")]
        SCOMMPST,

        [Description("ComponentType_LinuxVDA")]
        LinuxVDA,

        [Description("ComponentType_BrowserContentRedirection")]
        BrowserContentRedirection,

        /// <summary>
        /// Any is kept last and has a matching ProductType.Any.
        /// </summary>
        [Description("ComponentType_Any")]
        Any,
            #endregion
    }

}
