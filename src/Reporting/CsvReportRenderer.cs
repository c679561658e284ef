/*
 * Applies the embedded CsvComplianceReport stylesheet to a compliance report XML, validating the
 * report against the compliance report schema while the transform reads it. The constructor keeps
 * the report reader and turns the optional parameter dictionary into XSLT arguments. Each Render
 * call then compiles the stylesheet, wraps the report reader in a schema-validating reader and
 * streams the result to a byte stream or a text writer.
 */
#region Imports

using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Reflection;
using Obrotro.LTSRAssistant.Utilities;
#endregion

namespace Obrotro.LTSRAssistant.Reporting
{
    public class CsvReportRenderer : IReportRenderer
    {
        #region Private Members

        /// <summary>
        /// Shared by both Render overloads and read only forward, so a second Render call starts
        /// from wherever the first transform left it.
        /// </summary>
        private XmlReader mReportXmlReader;
        private XmlStringReaderFactory mXmlComplianceReportSchemaReaderFactory;
        /// <summary>
        /// Stays null when no parameter dictionary is given; Transform accepts a null argument
        /// list, and the stylesheet then uses its own parameter defaults.
        /// </summary>
        private XsltArgumentList mXsltArgs;

        #endregion

        #region Constructor

        public CsvReportRenderer(XmlReader reportXmlReader, Dictionary<string, string> parameters)
        {
            mReportXmlReader = reportXmlReader;
            mXmlComplianceReportSchemaReaderFactory = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.XmlComplianceReportSchema);
            CreateXsltArguments(parameters);
        }

        private void CreateXsltArguments(Dictionary<string, string> parameters)
        {
            if (parameters != null)
            {
                mXsltArgs = new XsltArgumentList();
                // Supply the params to the transform
                foreach (var param in parameters)
                {
                    // Each key becomes a top-level xsl:param with no namespace URI; dictionary
                    // keys are unique, so AddParam never sees a duplicate name.
                    mXsltArgs.AddParam(param.Key, string.Empty, param.Value);
                }
            }
        }
        #endregion

        #region IReportRenderer Members
        public void Render(Stream outputStream, Encoding encoding = null)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            // The encoding, UTF-8 when null, replaces the stylesheet's output encoding.
            if(encoding == null)
            {
                encoding = System.Text.Encoding.UTF8;
            }

            // The stylesheet is a resource of a separate assembly, loaded and compiled on every
            // call; a wrong resource name gives a null stream, and XmlReader.Create then throws.
            using (Stream xsltstream = Assembly.Load("Obrotro.LTSRAssistant.ReportXslt").GetManifestResourceStream("Obrotro.LTSRAssistant.ReportXslt.CsvComplianceReport.xslt"))
            {
                // Load the XSLT
                XslCompiledTransform xslt = new XslCompiledTransform();
                using (XmlReader xmlReader = XmlReader.Create(xsltstream))
                {
                    xslt.Load(xmlReader);
                }

                // Load up the XSD
                using (XmlReader xmlSchemaReader = mXmlComplianceReportSchemaReaderFactory.Create())
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // A null target namespace makes the schema set take the namespace from the
                    // schema's own targetNamespace.
                    settings.Schemas.Add(null, xmlSchemaReader);
                    // No ValidationEventHandler is attached, so a validation error throws
                    // XmlSchemaValidationException inside Transform, possibly after some output is
                    // already written.
                    settings.ValidationType = ValidationType.Schema;

                    // Use the XmlReaderSettings to create a validating XmlReader                
                    using (XmlReader validatingReader = XmlReader.Create(mReportXmlReader, settings))
                    {
                        // A compiled transform's OutputSettings is read-only, so it is cloned
                        // before the encoding changes; the clone keeps the other xsl:output
                        // choices.
                        XmlWriterSettings outputSettings = xslt.OutputSettings.Clone();
                        outputSettings.Encoding = encoding;
                        using (XmlWriter writer = XmlWriter.Create(outputStream, outputSettings))
                        {
                            xslt.Transform(validatingReader, mXsltArgs, writer);
                        }
                    }
                }
            }
        }

        public void Render(TextWriter output)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            using (Stream xsltstream = Assembly.Load("Obrotro.LTSRAssistant.ReportXslt").GetManifestResourceStream("Obrotro.LTSRAssistant.ReportXslt.CsvComplianceReport.xslt"))
            {
                // Load the XSLT
                XslCompiledTransform xslt = new XslCompiledTransform();
                using (XmlReader xmlReader = XmlReader.Create(xsltstream))
                {
                    xslt.Load(xmlReader);
                }

                // Load up the XSD
                using (XmlReader xmlSchemaReader = mXmlComplianceReportSchemaReaderFactory.Create())
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.Schemas.Add(null, xmlSchemaReader);
                    settings.ValidationType = ValidationType.Schema;

                    // Use the XmlReaderSettings to create a validating XmlReader                
                    using (XmlReader validatingReader = XmlReader.Create(mReportXmlReader, settings))
                    {
                        // The writer's own encoding decides the bytes here, since no encoding is
                        // set.
                        xslt.Transform(validatingReader, mXsltArgs, output);
                    }
                }
            }
        }
        #endregion
    }
}
