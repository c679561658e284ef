/*
 * Picks the concrete Scanner from the address and the product type. A null or empty address always
 * yields a local-machine scanner, whatever the product type, including Any. With an address,
 * delivery controller, VDA and SCOMMPXAXD products get dedicated scanners, Any is rejected with an
 * ArgumentException, and every other type gets a remote-machine scanner.
 */
namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    using System;
    using System.Reflection;
    using Obrotro.LTSRAssistant.Utilities;

    public class ScannerFactory
    {
        /// <summary>
        /// Create Scanner.
        /// </summary>
        /// <param name="productType">Type of the product.</param>
        /// <param name="machineAddress">The machine address.</param>
        /// <param name="useSSL">if set to <c>true</c> [use SSL].</param>
        /// <returns>Scanner.</returns>
        public Scanner Create(ProductType productType, string machineAddress, bool useSSL)
        {
            Scanner scanner = null;

            if (!string.IsNullOrEmpty(machineAddress))
            {
                switch (productType)
                {
                    case ProductType.DeliveryController:
                        {
                            scanner = new ControllerScanner(machineAddress, useSSL);
                            break;
                        }

                    case ProductType.Vda:
                        {
                            // useSSL is not passed on; this scanner is built from the address
                            // alone.
                            scanner = new VDAScanner(machineAddress);
                            break;
                        }

                    case ProductType.SCOMMPXAXD:
                        {
                            scanner = new SCOMMPServerScanner(productType, machineAddress, useSSL);
                            break;
                        }

                    default:
                        {
                            // Any is accepted only for local scans. For example, Create(Any, null,
                            // true) returns a local scanner, while Create(Any, "host", true)
                            // traces an error and throws.
                            if (productType == ProductType.Any)
                            {
                                string error = string.Format("No Scanner found of Type {0}", productType);
                                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, error);
                                throw new ArgumentException(error);
                            }

                            scanner = new RemoteMachineScanner(productType, machineAddress, useSSL);
                            break;
                        }
                }
            }
            else
            {
                // Both null and "" reach this branch, and the product type is passed through
                // unchanged.
                scanner = new LocalMachineScanner(productType, useSSL);
            }

            return scanner;
        }
    }
}
