using System;
using System.Collections.Generic;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    /// <summary>
    /// This class houses the required logic to be able to convert from the MachineType enum to the
    /// ProductType enum used in the LTSR Advisor Tool
    /// </summary>
    public class MachineToProductTypeConverter
    {
        #region Members

        /// <summary>
        /// List of enums declaring the Machine type and the corresponding Product type mapping.
        /// </summary>
        private readonly Dictionary<MachineType, ProductType> mMachineTypeToProduct =
            new Dictionary<MachineType, ProductType>
            {
                {MachineType.ObrotroDirector, ProductType.ObrotroDirector},
                {MachineType.ObrotroStudio, ProductType.ObrotroStudio},
                {MachineType.GPMX, ProductType.GPMX},
                {MachineType.PVS, ProductType.PVS},
                {MachineType.XenServer, ProductType.XenServer},
                {MachineType.SessionRecording, ProductType.SessionRecording},
                {MachineType.Storefront, ProductType.Storefront},
                {MachineType.UPS, ProductType.UPS},
                {MachineType.AppDNA, ProductType.AppDNA},
                {
                    MachineType.HDXRealTimeOptimizationPack,
                    ProductType.HDXRealTimeOptimizationPack
                },
                {MachineType.LicenseServer, ProductType.LicenseServer},
                {
                    MachineType.ProfileManagement,
                    ProductType.ProfileManagement
                },
                {
                    MachineType.ProfileManagementBaseline,
                    ProductType.ProfileManagement
                },
                {
                    MachineType.SCOMMPServer,
                    ProductType.SCOMMPXAXD
                },
                {
                    MachineType.BrowserContentRedirection,
                    ProductType.BrowserContentRedirection
                }
            };

        #endregion

        #region Methods

        /// <summary>
        /// Converts MachineType enums to ProductType enums based on the mapping 
        /// initialized when creating the converter.
        /// </summary>
        /// <param name="machineType"></param>
        /// <returns></returns>
        public ProductType MachineTypeToProduct(MachineType machineType)
        {
            // Only the listed machine types have a product. Any other MachineType, including a
            // numeric value cast into the enum, is rejected rather than mapped to a default
            // product.
            if (mMachineTypeToProduct.ContainsKey(machineType))
                return mMachineTypeToProduct[machineType];

            // The message names both the parameter and the rejected value, so a machine type added
            // to the enum but not to the map shows up here by name.
            throw new ArgumentException(
                string.Format(Message.Exception_BadArgument, "MachineType", machineType), "machineType");
        }
        #endregion
    }
}
