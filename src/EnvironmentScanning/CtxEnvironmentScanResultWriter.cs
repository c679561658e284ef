/*
 * Serializes an environment's scan results as XML onto a writer supplied by the caller. Write
 * builds one XElement tree: a ctxEnvironment root with createdOn and requestedBy attributes, then
 * an element chosen by the environment's runtime type, then an instances element holding one
 * instance per entry with machine, component and extraInfo children. Every helper turns null
 * strings into empty ones, and the finished tree is saved in a single step at the end.
 */
using System;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Obrotro.LTSRAssistant.Utilities;
using Obrotro.LTSRAssistant.Messages;

namespace Obrotro.LTSRAssistant.EnvironmentScanning
{
    public class CtxEnvironmentScanResultWriter
    {
        /// <summary>
        /// Keeps the writer that Write saves the finished document to.
        /// </summary>
        public CtxEnvironmentScanResultWriter(XmlWriter xmlWriter)
        {
            mXmlWriter = xmlWriter;
        }

        public void Write(CtxEnvironment ctxEnvironment, Encoding encoding = null)
        {
            // A null environment is rejected before any XML is built or written.
            _ = ctxEnvironment ?? throw new ArgumentNullException(nameof(ctxEnvironment));
            _ = encoding ?? (encoding = Encoding.UTF8);

            // Local time of the call, formatted in the current culture's long date-time style.
            var createdOn = DateTimeUtils.GetLongDateTimeString(DateTime.Now, CultureInfo.CurrentCulture);
            var requestedBy = CommonUtils.GetCurrentUser();

            var xmlws = new XmlWriterSettings();
            xmlws.Encoding = Encoding.UTF8;
            using (var xw = XmlWriter.Create(mXmlWriter, xmlws))
            {
                var root = new XElement("ctxEnvironment",
                    new XAttribute("createdOn", createdOn),
                    new XAttribute("requestedBy", requestedBy));

                // The environment element always comes before the instances element in the
                // document.
                root.Add(GetEnvironmentElement(ctxEnvironment));
                root.Add(GetInstancesElement(ctxEnvironment));

                // We specified the writer in the constructor so we can't use root.Save(fileFullPath) to create the document object.
                root.Save(mXmlWriter);
            }
        }

        /// <summary>
        /// A site gives a siteEnvironment element and a single machine a singleMachineEnvironment
        /// element, the two that the reader tells apart.
        /// </summary>
        private XElement GetEnvironmentElement(CtxEnvironment ctxEnvironment)
        {
            XElement element = null;

            // The two supported subclasses are told apart by runtime type; a null site name,
            // controller address or host address becomes an empty child element.
            if (ctxEnvironment is SiteEnvironment se)
            {
                element = new XElement("siteEnvironment",
                        new XElement("sitename", se.SiteName ?? string.Empty),
                        new XElement("hostNameOrIpv4Address", se.ControllerAddress ?? string.Empty)
                    );
            }
            else if (ctxEnvironment is SingleMachineEnvironment sme)
            {
                element = new XElement("singleMachineEnvironment",
                        new XElement("hostNameOrIpv4Address", sme.HostNameOrIpv4Address ?? string.Empty)
                    );
            }
            else
            {
                // Any other environment type ends the write here, before anything is saved.
                throw new XmlException(Message.Exception_EnvironmentMissingScanResultXML);
            }

            return element;
        }

        private XElement GetInstancesElement(CtxEnvironment ctxEnvironment)
        {
            XElement element = new XElement("instances");
            // An empty list still gives an empty instances element.
            foreach (var instance in ctxEnvironment.InstanceList)
            {
                element.Add(GetInstanceElement(instance));
            }

            return element;
        }

        private XElement GetInstanceElement(Instance instance)
        {
            _ = instance ?? throw new ArgumentNullException(nameof(instance));
   
            // Machine comes before component inside each instance; a null HostMachine or
            // HostComponent throws ArgumentNullException from the helpers.
            var instanceElement = new XElement("instance",
                        GetMachineElement(instance.HostMachine),
                        GetComponentElement(instance.HostComponent, instance.ComponentVersion)
                    );

            // ExtraInfo stays null until a first AddExtraInfo call; each pair becomes its own
            // extraInfo child after the component, in dictionary enumeration order.
            if (instance.ExtraInfo != null)
            {
                foreach (var extraInfo in instance.ExtraInfo)
                {
                    instanceElement.Add(GetExtraInfoElement(extraInfo));
                }
            }

            return instanceElement;
        }

        private XElement GetMachineElement(Machine machine)
        {
            _ = machine ?? throw new ArgumentNullException(nameof(machine));

            // Nulls are replaced because the XAttribute constructor throws on a null value.
            var hostname = machine.HostName ?? string.Empty;
            var ipv4 = machine.Ipv4Address ?? string.Empty;
            var OSName = machine.OSName ?? string.Empty;
            var OSVersion = machine.OSVersion ?? string.Empty;

            return new XElement("machine",
                new XAttribute("hostName", hostname),
                new XAttribute("ipv4Address", ipv4),
                new XAttribute("osName", OSName),
                new XAttribute("osVersion", OSVersion)
                );
        }

        private XElement GetComponentElement(Component component, Version version)
        {
            _ = component ?? throw new ArgumentNullException(nameof(component));

            // Names are lowercased enum names, e.g. PVS_TargetDevice becomes "pvs_targetdevice"; a
            // null version gives an empty version attribute, otherwise Version.ToString such as
            // "7.15.2000.5".
            return new XElement("component",
                new XAttribute("componentName", GetComponentName(component.ComponentID)),
                new XAttribute("productName", GetProductName(component.ProductID)),
                new XAttribute("version", version?.ToString() ?? string.Empty)
                );
        }

        private XElement GetExtraInfoElement(KeyValuePair<string, string> extraInfo)
        {
            // The key needs no null check because dictionary keys cannot be null; a null value
            // becomes empty.
            return new XElement("extraInfo",
                new XAttribute("key", extraInfo.Key),
                new XAttribute("value", extraInfo.Value ?? string.Empty));
        }

        /// <summary>
        /// Component and product names share the same lowercase conversion, so the two stay
        /// consistent.
        /// </summary>
        private string GetComponentName(ComponentType componentType) => componentType.ToString().ToLowerInvariant();

        private string GetProductName(ProductType productType) => productType.ToString().ToLowerInvariant();

        private XmlWriter mXmlWriter;
    }
}
