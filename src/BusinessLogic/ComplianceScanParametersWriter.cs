/*
 * Serializes ComplianceScanParameters to XML in the element order ComplianceScanParametersReader
 * expects, with <metadata> first so the reader's ReadToDescendant reaches it before the settings.
 * Write emits the whole document in one call through the caller's XmlWriter and does not flush or
 * close it.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    public class ComplianceScanParametersWriter
    {
        private XmlWriter mXmlWriter;

        public ComplianceScanParametersWriter(XmlWriter xmlWriter)
        {
            mXmlWriter = xmlWriter;
        }

        public void Write(ComplianceScanParameters scanParameters)
        {
            mXmlWriter.WriteStartDocument();
            mXmlWriter.WriteStartElement("complianceScanParameters");
            WriteMetadataElement(scanParameters);
            // XmlWriter writes a null or empty value as a self-closing element, which the reader
            // skips, so such a property keeps its default when read back.
            mXmlWriter.WriteElementString("deliveryController", scanParameters.DeliveryController);
            WriteBooleanElement("scanMachine", scanParameters.ScanMachine);
            WriteBooleanElement("scanOnly", scanParameters.ScanOnly);
            WriteBooleanElement("reportOnly", scanParameters.ReportOnly);
            WriteBooleanElement("scanSite", scanParameters.ScanSite);
            WriteBooleanElement("uploadReportToCIS", scanParameters.UploadReportToCIS);
            WriteBooleanElement("useSSL", scanParameters.UseSSL);
            mXmlWriter.WriteElementString("machinesFile", scanParameters.MachinesFile);
            mXmlWriter.WriteElementString("reportHtmlFile", scanParameters.ReportHtmlFile);
            mXmlWriter.WriteElementString("reportXmlFile", scanParameters.ReportXmlFile);
            mXmlWriter.WriteElementString("scanXmlFile", scanParameters.ScanXmlFile);
            mXmlWriter.WriteElementString("supportCase", scanParameters.SupportCase);
            WriteMachinesElement(scanParameters);
            mXmlWriter.WriteEndElement(); // complianceScanParameters
            mXmlWriter.WriteEndDocument();
        }

        /// <summary>
        /// Writes lowercase true or false, both of which the reader's boolean pattern accepts.
        /// </summary>
        private void WriteBooleanElement(string name, bool value)
        {
            mXmlWriter.WriteElementString(name, value ? "true" : "false");
        }

        /// <summary>
        /// Requires Metadata, Creator and Assembly to be non-null, as Read creates them. The three
        /// end calls close assembly, creator and metadata in that order.
        /// </summary>
        private void WriteMetadataElement(ComplianceScanParameters scanParameters)
        {
            mXmlWriter.WriteStartElement("metadata");
            mXmlWriter.WriteElementString("version", scanParameters.Metadata.Version);
            mXmlWriter.WriteStartElement("creator");
            mXmlWriter.WriteStartElement("assembly");
            mXmlWriter.WriteElementString("name", scanParameters.Metadata.Creator.Assembly.Name);
            mXmlWriter.WriteElementString("fileVersion", scanParameters.Metadata.Creator.Assembly.FileVersion);
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one &lt;machine&gt; per Machines entry, in the collection's enumeration order.
        /// The type is written by name, which the reader's Enum.Parse turns back into the value,
        /// and an entry with an empty list yields &lt;names /&gt;.
        /// </summary>
        private void WriteMachinesElement(ComplianceScanParameters scanParameters)
        {
            mXmlWriter.WriteStartElement("machines");
            foreach (KeyValuePair<MachineType, List<string>> valuePair in scanParameters.Machines)
            {
                mXmlWriter.WriteStartElement("machine");
                mXmlWriter.WriteElementString("type", valuePair.Key.ToString());
                mXmlWriter.WriteStartElement("names");
                foreach (string machineName in valuePair.Value)
                {
                    mXmlWriter.WriteElementString("name", machineName);
                }
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteEndElement();
            }
            mXmlWriter.WriteEndElement(); // machines
        }
    }
}
