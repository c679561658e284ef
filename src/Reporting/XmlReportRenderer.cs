/*
 * Serialises an EnvironmentComplianceReport into the compliance report XML through an indented
 * XmlWriter. Both Render overloads only create the writer and hand it to WriteReport. WriteReport
 * builds the instance report list once and writes these sections in order: the summary, product
 * summaries, component definitions, report links, three machine lists grouped by status, and
 * packages. Helpers receive filtered sublists of that list for their counts and updates. Null or
 * empty string values leave their attribute or element out.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using Obrotro.LTSRAssistant.ComplianceValidation;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Reporting.SerializedObjects;
using Obrotro.LTSRAssistant.Utilities;
using Names = Obrotro.LTSRAssistant.Utilities.LibConstants.ComplianceReportXml;
#endregion

namespace Obrotro.LTSRAssistant.Reporting
{
    /// <summary>
    /// Writes the compliance report XML, the document that SerializedObjects read back and the
    /// report XSLTs transform. Products and components are named by their lower-case enum names;
    /// VDA is split into its components, as for the per-product CSV files. The stripped copy for
    /// the upload package leaves out the machines' ltsrProductVersion attributes, the only data
    /// written for the transforms alone.
    /// </summary>
    public class XmlReportRenderer : IReportRenderer
    {
        #region Private Members

        private EnvironmentComplianceReport mComplianceReport;
        /// <summary>
        /// True for the upload-package copy.
        /// </summary>
        private bool mIsStripped;
        /// <summary>
        /// Maps products to their components and components back to their product, for the product
        /// and component sections.
        /// </summary>
        private ComponentToProductTypeConverter mConverter = new ComponentToProductTypeConverter();

        #endregion

        #region Constructor

        public XmlReportRenderer(EnvironmentComplianceReport complianceReport, bool isStripped)
        {
            if (complianceReport == null)
            {
                // A renderer cannot be built without a report; isStripped selects the
                // upload-package form.
                throw new ArgumentNullException("complianceReport");
            }
            mComplianceReport = complianceReport;
            mIsStripped = isStripped;
        }

        #endregion

        #region IReportRenderer Members

        /// <summary>
        /// Leaves the stream open and positioned after the document.
        /// </summary>
        public void Render(Stream stream, Encoding encoding)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            // A null encoding falls back to UTF-8. CloseOutput keeps its default of false, so
            // disposing the writer flushes the stream without closing it.
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = encoding ?? Encoding.UTF8 };
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                WriteReport(writer);
            }
        }

        public void Render(TextWriter output)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            // With a TextWriter, the XML declaration takes its encoding from the writer's
            // Encoding; a Utf8StringWriter, for example, gives utf-8.
            using (XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Indent = true }))
            {
                WriteReport(writer);
            }
        }

        #endregion

        #region Private Methods

        private void WriteReport(XmlWriter writer)
        {
            // Materialised once so that every section filters the same list rather than
            // enumerating the report again.
            List<InstanceComplianceReport> reports = mComplianceReport.GetInstanceComplianceReports().ToList();

            writer.WriteStartDocument();
            writer.WriteStartElement(Names.ComplianceReportXmlElement);

            writer.WriteStartElement(Names.SummaryElement);
            WriteAttribute(writer, Names.LTSRVersionAttribute, mComplianceReport.LTSRVersion);
            // A fixed 24-hour format with the invariant culture keeps the attribute independent of
            // the machine's culture settings.
            WriteAttribute(writer, Names.CreationTimeAttribute, mComplianceReport.CreationTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            WriteAttribute(writer, Names.CreatedByAttribute, mComplianceReport.RequestedBy);
            WriteAttribute(writer, Names.SiteNameAttribute, mComplianceReport.SiteName);
            // ComplianceStatus has the same names as the serialized ComplianceStatusType.
            WriteAttribute(writer, Names.ComplianceStatusAttribute, mComplianceReport.ComplianceStatus.ToString());
            WriteCounts(writer, reports);
            writer.WriteEndElement();

            writer.WriteStartElement(Names.ProductsSummaryElement);
            // Walks ProductType in declaration order. Vda gives one entry per component, Any gives
            // none, and every other product gives one entry covering all its components.
            foreach (ProductType product in Enum.GetValues(typeof(ProductType)))
            {
                if (product == ProductType.Vda)
                {
                    foreach (ComponentType component in mConverter.GetComponents(product))
                    {
                        // VDA entries match reports by ComponentID; the other products match by
                        // ProductID below.
                        WriteProductSummary(writer, GetName(component), Component.GetComponentDescription(component),
                            reports.Where(r => r.Instance.HostComponent.ComponentID == component).ToList(), new[] { component });
                    }
                }
                else if (product != ProductType.Any)
                {
                    WriteProductSummary(writer, GetName(product), Component.GetProductDescription(product),
                        reports.Where(r => r.Instance.HostComponent.ProductID == product).ToList(), mConverter.GetComponents(product));
                }
            }
            writer.WriteEndElement();

            writer.WriteStartElement(Names.ComponentDefinitionsElement);
            foreach (ComponentType component in Enum.GetValues(typeof(ComponentType)))
            {
                List<InstanceComplianceReport> componentReports = reports.Where(r => r.Instance.HostComponent.ComponentID == component).ToList();
                string name = GetName(component);
                // A component is written only when it has at least one machine and
                // ComponentDefinitions has a field with its lower-case name.
                if (componentReports.Count > 0 && IsReportElement(typeof(ComponentDefinitions), name))
                {
                    writer.WriteStartElement(name);
                    WriteAttribute(writer, Names.DescriptionAttribute, Component.GetComponentDescription(component));
                    WriteAttribute(writer, Names.ProductNameAttribute, GetName(mConverter.ComponentTypeToProduct(component)));
                    WriteCounts(writer, componentReports);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();

            writer.WriteStartElement(Names.ReportLinksElement);
            WriteElement(writer, Names.FeedbackElement, mComplianceReport.FeedbackUrl);
            // The CSV link is always written, unlike feedback, which WriteElement leaves out when
            // the URL is null or empty.
            writer.WriteElementString(Names.CsvComplianceReportElement, LibConstants.ComplianceReportCsvFileName);
            writer.WriteEndElement();

            // Each list element is written even when no machine has that status, so all three
            // containers are always present.
            WriteMachines(writer, reports, ComplianceStatus.NonCompliant, Names.NonCompliantMachinesElement, Names.NonCompliantMachineElement);
            WriteMachines(writer, reports, ComplianceStatus.Compliant, Names.CompliantMachinesElement, Names.CompliantMachineElement);
            WriteMachines(writer, reports, ComplianceStatus.Unknown, Names.UnvalidatedMachinesElement, Names.UnvalidatedMachineElement);

            writer.WriteStartElement(Names.PackagesElement);
            foreach (PackageInfo package in mComplianceReport.PackageList)
            {
                writer.WriteStartElement(Names.PackageElement);
                WriteAttribute(writer, Names.IdAttribute, package.PackageID);
                WriteAttribute(writer, Names.NameAttribute, package.Name);
                // A null version leaves the attribute out, because the string overload skips null
                // values.
                WriteAttribute(writer, Names.VersionAttribute, package.Version?.ToString());
                WriteAttribute(writer, Names.TypeAttribute, package.PackageType);
                WriteAttribute(writer, Names.DescriptionAttribute, package.Description);
                WriteAttribute(writer, Names.DownloadUrlAttribute, package.DownloadUrl);
                WriteAttribute(writer, Names.ArticleIdAttribute, package.ArticleID);
                WriteAttribute(writer, Names.ArticleUrlAttribute, package.ArticleUrl);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        /// <summary>
        /// One entry per product with machines; csvReport names the per-product CSV file that the
        /// service writes beside the HTML report.
        /// </summary>
        private void WriteProductSummary(XmlWriter writer, string name, string description, List<InstanceComplianceReport> reports, ComponentType[] components)
        {
            // Writes nothing at all when the entry has no machines or ProductsSummary has no field
            // of that name.
            if (reports.Count == 0 || !IsReportElement(typeof(ProductsSummary), name))
            {
                return;
            }
            writer.WriteStartElement(name);
            WriteAttribute(writer, Names.DescriptionAttribute, description);
            // Takes the first non-null required version across the entry's components. For
            // example, if the first component has none and the second maps to "7.15", the
            // attribute is "7.15"; if none has a version, the attribute is left out.
            WriteAttribute(writer, Names.LTSRProductVersionAttribute, components.Select(GetRequiredLtsrVersion).FirstOrDefault(v => v != null));
            WriteCounts(writer, reports);
            // The CSV file name is the entry name plus ".csv", so an entry named "x" links to
            // "x.csv".
            writer.WriteElementString(Names.CsvReportElement, name + ".csv");
            // Distinct lists an update once even when several machines need it, keeping first-seen
            // order; the updates element is written only if at least one exists.
            List<string> updates = reports.SelectMany(GetUpdates).Distinct().ToList();
            if (updates.Count > 0)
            {
                writer.WriteStartElement(Names.UpdatesElement);
                foreach (string update in updates)
                {
                    writer.WriteElementString(Names.UpdateElement, update);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Compliant and non-compliant machines list their updates, non-compliant and unvalidated
        /// ones their error, as the serialized machine types do.
        /// </summary>
        private void WriteMachines(XmlWriter writer, List<InstanceComplianceReport> reports, ComplianceStatus status, string listElement, string machineElement)
        {
            writer.WriteStartElement(listElement);
            // Machines keep the order of the report list within each status.
            foreach (InstanceComplianceReport report in reports.Where(r => r.Status == status))
            {
                Instance instance = report.Instance;
                writer.WriteStartElement(machineElement);
                WriteAttribute(writer, Names.HostNameAttribute, instance.HostMachine.HostName);
                WriteAttribute(writer, Names.Ipv4AddressAttribute, instance.HostMachine.Ipv4Address);
                WriteAttribute(writer, Names.ComponentNameAttribute, GetName(instance.HostComponent.ComponentID));
                WriteAttribute(writer, Names.ProductNameAttribute, GetName(instance.HostComponent.ProductID));
                WriteAttribute(writer, Names.VersionAttribute, instance.ComponentVersion?.ToString());
                WriteAttribute(writer, Names.OSNameAttribute, instance.HostMachine.OSName);
                WriteAttribute(writer, Names.OSVersionAttribute, instance.HostMachine.OSVersion);
                if (!mIsStripped)
                {
                    WriteAttribute(writer, Names.LTSRProductVersionAttribute, GetRequiredLtsrVersion(instance.HostComponent.ComponentID));
                }
                if (status != ComplianceStatus.Unknown)
                {
                    foreach (string update in GetUpdates(report))
                    {
                        writer.WriteElementString(Names.UpdateElement, update);
                    }
                }
                if (status != ComplianceStatus.Compliant)
                {
                    WriteElement(writer, Names.ErrorMessageElement, report.ErrorMessage);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private void WriteCounts(XmlWriter writer, List<InstanceComplianceReport> reports)
        {
            // Counts are always written, zeros included, through the int overload.
            WriteAttribute(writer, Names.TotalMachinesAttribute, reports.Count);
            WriteAttribute(writer, Names.NonCompliantMachinesAttribute, reports.Count(r => r.Status == ComplianceStatus.NonCompliant));
            WriteAttribute(writer, Names.CompliantMachinesAttribute, reports.Count(r => r.Status == ComplianceStatus.Compliant));
            WriteAttribute(writer, Names.UnvalidatedMachinesAttribute, reports.Count(r => r.Status == ComplianceStatus.Unknown));
        }

        private string GetRequiredLtsrVersion(ComponentType component)
        {
            string version = null;
            // A null dictionary or a missing key gives null, which WriteAttribute then leaves out.
            if (mComplianceReport.ComponentsRequiredLtsrVersionDictionary != null)
            {
                mComplianceReport.ComponentsRequiredLtsrVersionDictionary.TryGetValue(component, out version);
            }
            return version;
        }

        /// <summary>
        /// Required updates first, then the recommended ones not already listed.
        /// </summary>
        private static IEnumerable<string> GetUpdates(InstanceComplianceReport report)
        {
            // Null lists count as empty, and Distinct keeps first occurrences. For example,
            // required [A, B] and recommended [B, C] give A, B, C.
            return (report.RequiredPackages ?? new List<string>()).Concat(report.RecommendedPackages ?? new List<string>()).Distinct();
        }

        /// <summary>
        /// Products and components are written only where the serialized type has a field of that
        /// name, so that every entry is read back.
        /// </summary>
        private static bool IsReportElement(Type serializedType, string name)
        {
            // GetField with no binding flags finds only public fields and matches the name
            // case-sensitively, so the lower-case enum name must equal the field name exactly.
            return serializedType.GetField(name) != null;
        }

        /// <summary>
        /// The same lower-case names as the scan result file.
        /// </summary>
        private static string GetName(Enum value)
        {
            // For example, ProductType.Vda becomes "vda".
            return value.ToString().ToLowerInvariant();
        }

        private static void WriteAttribute(XmlWriter writer, string name, int value)
        {
            // Written with the invariant culture so that counts never take culture-specific
            // formatting.
            writer.WriteAttributeString(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Null or empty values are left out.
        /// </summary>
        private static void WriteAttribute(XmlWriter writer, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                writer.WriteAttributeString(name, value);
            }
        }

        private static void WriteElement(XmlWriter writer, string name, string value)
        {
            // The whole element is left out, not written empty, when the value is null or empty.
            if (!string.IsNullOrEmpty(value))
            {
                writer.WriteElementString(name, value);
            }
        }

        #endregion
    }
}
