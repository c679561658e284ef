/*
 * Maps each scan component type to the product it belongs to, using one fixed dictionary built
 * with every instance and never changed afterwards. ComponentTypeToProduct looks up one entry and
 * gives its product. GetComponents scans the whole table in reverse to collect every component of
 * one product. Several components can share one product, such as the three PVS parts or the many
 * controller services and snap-ins, but each component has exactly one product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.LTSRAssistant.Messages;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    public class ComponentToProductTypeConverter
    {
        /// <summary>
        /// Gives the product for a single component, e.g. PVS_TargetDevice gives PVS and LinuxVDA
        /// gives Vda; a value absent from the table, such as an integer cast to ComponentType, ends
        /// in an ArgumentException.
        /// </summary>
        public ProductType ComponentTypeToProduct(ComponentType componentType)
        {
            // The key is checked first because the dictionary indexer would throw
            // KeyNotFoundException on a missing key; this way the caller gets an ArgumentException
            // that names the parameter instead.
            if (mComponentTypeToProduct.ContainsKey(componentType))
            {
                return mComponentTypeToProduct[componentType];
            }

            // The message receives the text "ComponentType" and the value that was rejected.
            throw new ArgumentException(
                string.Format(Message.Exception_BadArgument, nameof(ComponentType), componentType),
                nameof(componentType));
        }

        /// <summary>
        /// Reverse lookup by a linear scan of all entries, in dictionary enumeration order and not
        /// sorted; e.g. Vda gives BrokerAgentTS, BrokerAgentWS, BrokerAgentWS10 and LinuxVDA, Any
        /// gives only ComponentType.Any, and a product that no entry uses gives an empty array
        /// rather than null.
        /// </summary>
        public ComponentType[] GetComponents(ProductType productType)
            => mComponentTypeToProduct.Where(c => c.Value == productType).Select(c => c.Key).ToArray();

        //Initialize the Map.
        private readonly Dictionary<ComponentType, ProductType> mComponentTypeToProduct = new Dictionary<ComponentType, ProductType>()
        {
            { ComponentType.BrokerService, ProductType.DeliveryController },
            { ComponentType.BrokerAgentTS, ProductType.Vda },
            { ComponentType.BrokerAgentWS, ProductType.Vda },
            { ComponentType.BrokerAgentWS10, ProductType.Vda },
            { ComponentType.StoreFront, ProductType.Storefront },
            { ComponentType.ObrotroStudio, ProductType.ObrotroStudio },
            { ComponentType.ObrotroDirector, ProductType.ObrotroDirector },
            { ComponentType.GPMX, ProductType.GPMX },
            { ComponentType.UPS, ProductType.UPS },
            { ComponentType.PVS_Console, ProductType.PVS },
            { ComponentType.PVS_TargetDevice, ProductType.PVS },
            { ComponentType.PVS_Server, ProductType.PVS },
            { ComponentType.XenServer, ProductType.XenServer },
            { ComponentType.SessionRecording_Admin, ProductType.SessionRecording },
            { ComponentType.SessionRecording_Agent, ProductType.SessionRecording },
            { ComponentType.SessionRecording_Player, ProductType.SessionRecording },
            { ComponentType.ProfileManagement, ProductType.ProfileManagement },
            { ComponentType.AppDNA, ProductType.AppDNA },
            { ComponentType.LicenseServer, ProductType.LicenseServer },
            { ComponentType.HDXRealTimeOptimizationPack, ProductType.HDXRealTimeOptimizationPack },
            { ComponentType.ObrotroADIdentityService, ProductType.DeliveryController},
            { ComponentType.ObrotroADIdentityServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroAnalytics, ProductType.DeliveryController},
            { ComponentType.ObrotroAnalyticsPowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroBrokerPowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroCommonCommands, ProductType.DeliveryController},
            { ComponentType.ObrotroConfigMgrWOL, ProductType.DeliveryController},
            { ComponentType.ObrotroConfigurationLoggingService, ProductType.DeliveryController},
            { ComponentType.ObrotroConfigurationLoggingServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroConfigurationService, ProductType.DeliveryController},
            { ComponentType.ObrotroConfigurationServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroDelegatedAdministrationService, ProductType.DeliveryController},
            { ComponentType.ObrotroDelegatedAdministrationServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroEnvironmentTestService, ProductType.DeliveryController},
            { ComponentType.ObrotroEnvironmentTestServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroHostService, ProductType.DeliveryController},
            { ComponentType.ObrotroHostServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroMachineCreationService, ProductType.DeliveryController},
            { ComponentType.ObrotroMachineCreationServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroMonitorService, ProductType.DeliveryController},
            { ComponentType.ObrotroMonitorServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroScout, ProductType.DeliveryController},
            { ComponentType.ObrotroStoreFrontService, ProductType.DeliveryController},
            { ComponentType.ObrotroStoreFrontServicePowerShellSnapIn, ProductType.DeliveryController},
            { ComponentType.ObrotroStoreFrontPrivilegeService, ProductType.DeliveryController},
            { ComponentType.ObrotroXenDesktopPowerShellModule, ProductType.DeliveryController },
            { ComponentType.UserProfileManagerSDKSnapIn, ProductType.DeliveryController },
            { ComponentType.SCOMMPLS, ProductType.SCOMMPLS },
            { ComponentType.SCOMMPPVS, ProductType.SCOMMPPVS },
            { ComponentType.SCOMMPST, ProductType.SCOMMPST },
            { ComponentType.SCOMMPXS, ProductType.SCOMMPXS },
            { ComponentType.SCOMMPXAXD, ProductType.SCOMMPXAXD },
            { ComponentType.LinuxVDA, ProductType.Vda },
            { ComponentType.BrowserContentRedirection, ProductType.BrowserContentRedirection},
            { ComponentType.Any, ProductType.Any },
        };
    }
}
