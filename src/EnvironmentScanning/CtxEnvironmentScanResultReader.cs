/*
 * Reads a scan-result XML document from the supplied XmlReader and builds an environment object
 * from it. Read loads the whole document and requires a ctxEnvironment root. It builds a site
 * environment when a siteEnvironment child exists, and otherwise a single-machine environment. It
 * then turns every instance element below the root into an Instance through ReadInstance, which
 * calls ReadMachine and ReadComponent. The reader is only stored at construction and is consumed
 * when Read loads it.
 */
namespace Obrotro.LTSRAssistant.EnvironmentScanning {
    /// <summary>
    /// Reads and parses CtxEnvironmentScanResult.xml and returns a created CtxEnvironment object
    /// </summary>
    public class CtxEnvironmentScanResultReader {
        /// <summary>
        /// Constructor init
        /// </summary>
        /// <param name="xmlReader"></param>
        public CtxEnvironmentScanResultReader(System.Xml.XmlReader xmlReader) {
            mXmlReader = xmlReader;
        }

        /// <summary>
        /// Reads and parses ctxEnvironmentScanResult.xml and returns a created CtxEnvironment object
        /// </summary>
        public CtxEnvironment Read() {
            Utilities.Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "Entry");

            CtxEnvironment environment = null;

            // On an XDocument, Element checks only the root, so a root with any other name gives
            // null and leads to the XmlException below.
            System.Xml.Linq.XElement scanResultElement = System.Xml.Linq.XDocument.Load(mXmlReader).Element("ctxEnvironment");
            if (scanResultElement != null) {
                // construct either a site environment or a single machine environment
                System.Xml.Linq.XElement siteEnvironmentElement = scanResultElement.Element("siteEnvironment");
                // siteEnvironment wins: if both environment children are present,
                // singleMachineEnvironment is ignored. A missing sitename or hostNameOrIpv4Address
                // child makes .Value throw NullReferenceException.
                if (siteEnvironmentElement != null) {
                    environment = new SiteEnvironment {
                        SiteName = siteEnvironmentElement.Element("sitename").Value,
                        ControllerAddress = siteEnvironmentElement.Element("hostNameOrIpv4Address").Value
                    };
                } else {
                    // see if there's a single machine/component environment
                    System.Xml.Linq.XElement singleMachineEnvironmentElement = scanResultElement.Element("singleMachineEnvironment");
                    // A valid root with neither environment child raises ArgumentException, which
                    // is distinct from the XmlException raised for a wrong root.
                    if (singleMachineEnvironmentElement == null) {
                        // nothing to scan so throw an exception
                        throw new System.ArgumentException(Messages.Message.Exception_EnvironmentMissingScanResultXML);
                    }

                    environment = new SingleMachineEnvironment {
                        HostNameOrIpv4Address = singleMachineEnvironmentElement.Element("hostNameOrIpv4Address").Value
                    };
                }

                // Descendants searches at any depth, so instance elements are collected wherever
                // they sit under the root, in document order. A document with none adds nothing to
                // InstanceList.
                foreach (System.Xml.Linq.XElement instanceElement in scanResultElement.Descendants("instance")) {
                    Instance instance = ReadInstance(instanceElement);
                    environment.InstanceList.Add(instance);
                }
            } else {
                throw new System.Xml.XmlException(Messages.Message.Exception_EnvironmentScanResultXMLInvalid);
            }

            Utilities.Logger.TraceEntryExit(System.Reflection.MethodBase.GetCurrentMethod().Name, "Entry");

            return environment;
        }

        private Instance ReadInstance(System.Xml.Linq.XElement instanceElement) {
            if (instanceElement == null) {
                throw new System.ArgumentNullException("instanceElement");
            }

            System.Xml.Linq.XElement machineElement = instanceElement.Element("machine");
            System.Xml.Linq.XElement componentElement = instanceElement.Element("component");
            // The version text is passed through ParseVersionString first. A null or empty result
            // leaves ComponentVersion null, and any other result must suit the System.Version
            // constructor, for example "7.6.1000", or construction throws.
            string componentVersionString = Obrotro.LTSRAssistant.Utilities.CtxVersion.ParseVersionString(componentElement.Attribute("version").Value);

            Instance instance = new Instance {
                HostMachine = ReadMachine(machineElement),
                HostComponent = ReadComponent(componentElement),
                ComponentVersion = string.IsNullOrEmpty(componentVersionString) ? null : new System.Version(componentVersionString)
            };
            // Only direct extraInfo children are read, each needing both key and value attributes.
            // Pairs are handed to AddExtraInfo in document order, and duplicate keys are left to
            // that method.
            foreach (System.Xml.Linq.XElement extraInfoElement in instanceElement.Elements("extraInfo")) {
                string extraInfoKey = extraInfoElement.Attribute("key").Value;
                string extraInfoValue = extraInfoElement.Attribute("value").Value;
                instance.AddExtraInfo(extraInfoKey, extraInfoValue);
            }

            return instance;
        }

        private Machine ReadMachine(System.Xml.Linq.XElement machineElement) {
            if (machineElement == null) {
                throw new System.ArgumentNullException("machineElement");
            }

            // All four attributes are required: any missing one makes .Value throw
            // NullReferenceException.
            string hostName = machineElement.Attribute("hostName").Value;
            string ipv4Address = machineElement.Attribute("ipv4Address").Value;
            string osName = machineElement.Attribute("osName").Value;
            string osVersion = machineElement.Attribute("osVersion").Value;

            return new Machine {
                HostName = hostName,
                Ipv4Address = ipv4Address,
                OSName = osName,
                OSVersion = osVersion
            };
        }

        private Component ReadComponent(System.Xml.Linq.XElement componentElement) {
            if (componentElement == null) {
                throw new System.ArgumentNullException("componentElement");
            }

            string componentName = componentElement.Attribute("componentName").Value;
            string productName = componentElement.Attribute("productName").Value;
            string versionString = Utilities.CtxVersion.ParseVersionString(componentElement.Attribute("version").Value);

            // The Component carries only the two names, while the parsed version is kept on the
            // Instance by ReadInstance.
            return new Component(componentName, productName);
        }

        private readonly System.Xml.XmlReader mXmlReader;
    }
}
