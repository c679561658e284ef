using System.ComponentModel;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    /// <summary>
    /// Contains a strongly typed list of product types, each product type must
    /// represent a single product and must not represent more than one product.
    /// 
    /// Each value is a localized description of what the ProductType is.
    /// Some of them have the same description since the are mapped to the same
    /// human readable text when shown in the UI.
    /// 
    /// Please ensure that the product type specified has been properly documented
    /// within the product configuration packages.
    /// </summary>
    [TypeConverter("Obrotro.LTSRAssistant.Utilities.EnumDescriptionTypeConverter")]
    public enum ProductType
    {
        /// <summary>
        /// Represents the Delivery Controller product.
        /// </summary>
        [Description("ProductType_DeliveryController")]
        DeliveryController,

        /// <summary>
        /// Represents the Vda product.
        /// </summary>
        [Description("ProductType_Vda")]
        Vda,

        /// <summary>
        /// Represents the Storefront product.
        /// </summary>
        [Description("ProductType_Storefront")]
        Storefront,

        /// <summary>
        /// Represents the Obrotro Studio product.
        /// </summary>
        [Description("ProductType_ObrotroStudio")]
        ObrotroStudio,

        /// <summary>
        /// Represents the Obrotro Director product.
        /// </summary>
        [Description("ProductType_ObrotroDirector")]
        ObrotroDirector,

        /// <summary>
        /// Represents the GPMX product.
        /// </summary>
        [Description("ProductType_GPMX")]
        GPMX,

        /// <summary>
        /// Represents the Universal Print Server product.
        /// </summary>
        [Description("ProductType_UPS")]
        UPS,

        /// <summary>
        /// Represents the Provisioning Server / Provisioning Services product.
        /// </summary>
        [Description("ProductType_PVS")]
        PVS,

        /// <summary>
        /// Represents the XenServer product.
        /// </summary>
        [Description("ProductType_XenServer")]
        XenServer,

        /// <summary>
        /// Represents the Session Recording product.
        /// </summary>
        [Description("ProductType_SessionRecording")]
        SessionRecording,

        /// <summary>
        /// Represents the Profile Management product.
        /// </summary>
        [Description("ProductType_ProfileManagement")]
        ProfileManagement,

        /// <summary>
        /// Represents the AppDNA product.
        /// </summary>
        [Description("ProductType_AppDNA")]
        AppDNA,

        /// <summary>
        /// Represents the Licence Server product.
        /// </summary>
        [Description("ProductType_LicenseServer")]
        LicenseServer,

        /// <summary>
        /// The SCOMMP products have no MachineType of their own, except SCOMMPXAXD, which
        /// SCOMMPServer maps to.
        /// </summary>
        [Description("ProductType_SCOMMPLS")]
        SCOMMPLS,
        [Description("ProductType_SCOMMPPVS")]
        SCOMMPPVS,
        [Description("ProductType_SCOMMPXS")]
        SCOMMPXS,
        [Description("ProductType_SCOMMPXAXD")]
        SCOMMPXAXD,
        [Description("ProductType_SCOMMPST")]
        SCOMMPST,

        /// <summary>
        /// Represents the HDX Real Time Optimization Pack product.
        /// </summary>
        [Description("ProductType_HDXRealTimeOptimizationPack")]
        HDXRealTimeOptimizationPack,

        [Description("ProductType_BrowserContentRedirection")]
        BrowserContentRedirection,

        /// <summary>
        /// Any is not the target of any MachineType mapping.
        /// </summary>
        [Description("ProductType_Any")]
        Any
    }
}
