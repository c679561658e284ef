using System.ComponentModel;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    /// <summary>
    /// Valid types of machine that we can recognize the machine inventory for. 
    /// Each value is a localized description of what the MachineType is.
    /// </summary>
    [TypeConverter("Obrotro.LTSRAssistant.Utilities.EnumDescriptionTypeConverter")]
    public enum MachineType
    {
        /// <summary>
        /// Machines running the Storefront product.
        /// </summary>
        [Description("MachineType_Storefront")]
        Storefront,

        /// <summary>
        /// Machines running the Obrotro Studio product.
        /// </summary>
        [Description("MachineType_ObrotroStudio")]
        ObrotroStudio,

        /// <summary>
        /// Machines running the Obrotro Director product.
        /// </summary>
        [Description("MachineType_ObrotroDirector")]
        ObrotroDirector,

        /// <summary>
        /// Machines running the Group Policy Management console.
        /// </summary>
        [Description("MachineType_GPMX")]
        GPMX,

        /// <summary>
        /// Machines running the Universal Print Server product.
        /// </summary>
        [Description("MachineType_UniversalPrintServer")]
        UPS,

        /// <summary>
        /// Machines running the Provisioning Server / Provisioning Services product.
        /// </summary>
        [Description("MachineType_PVS")]
        PVS,

        /// <summary>
        /// Machines running the Session Recording product
        /// </summary>
        [Description("MachineType_SessionRecording")]
        SessionRecording,

        /// <summary>
        /// Machines running the User Profile Manager product
        /// </summary>
        [Description("MachineType_ProfileManagement")]
        ProfileManagement,

        /// <summary>
        /// Machine types running any profile management product like UPM, Folder Redirection, Offline Profile
        /// </summary>
        [Description("MachineType_ProfileManagement_Baseline")]
        ProfileManagementBaseline,

        /// <summary>
        /// Machines running the Obrotro XenServer product.
        /// </summary>
        [Description("MachineType_XenServer")]
        XenServer,

        /// <summary>
        /// Machines running the AppDNA product.
        /// </summary>
        [Description("MachineType_AppDNA")]
        AppDNA,

        /// <summary>
        /// Machines running the Obrotro License Server product.
        /// </summary>
        [Description("MachineType_LicenseServer")]
        LicenseServer,

        /// <summary>
        /// Machines running the HDX Real Time Optimization Pack product.
        /// </summary>
        [Description("MachineType_HDXRealTimeOptimizationPack")]
        HDXRealTimeOptimizationPack,
        /// <summary>
        /// SCOMMPServer maps to ProductType.SCOMMPXAXD in MachineToProductTypeConverter, not to a
        /// product of its own name.
        /// </summary>
        [Description("MachineType_SCOMMPServer")]
        SCOMMPServer,

        /// <summary>
        /// Each value here needs an entry in MachineToProductTypeConverter, or converting it throws
        /// ArgumentException.
        /// </summary>
        [Description("MachineType_BrowserContentRedirection")]
        BrowserContentRedirection
    }
}
