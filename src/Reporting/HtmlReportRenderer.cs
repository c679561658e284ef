/*
 * Applies the embedded HtmlComplianceReport stylesheet to a compliance report XML, checking the
 * report against the compliance report schema as the transform reads it. The steps match the CSV
 * renderer, except that no XSLT parameters are kept. The stylesheet therefore always runs with its
 * own parameter defaults. Output goes either to a byte stream in a chosen encoding or to a text
 * writer.
 */
#region Imports

using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Reflection;
using Obrotro.LTSRAssistant.Utilities;
#endregion

namespace Obrotro.LTSRAssistant.Reporting
{
    public class HtmlReportRenderer : IReportRenderer
    {
        #region Private Members

        /// <summary>
        /// Read forward only and shared by both Render overloads, so only the first Render call
        /// sees the report from its start.
        /// </summary>
        private XmlReader mReportXmlReader;
        private XmlStringReaderFactory mXmlComplianceReportSchemaReaderFactory;

        #endregion


        #region Constructor

        public HtmlReportRenderer(XmlReader reportXmlReader)
        {
            mReportXmlReader = reportXmlReader;
            mXmlComplianceReportSchemaReaderFactory = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.XmlComplianceReportSchema);
        }

        #endregion

        #region IReportRenderer Members
        /// <summary>
        /// The encoding argument, UTF-8 when null, replaces the stylesheet's output encoding.
        /// </summary>
        public void Render(Stream outputStream, Encoding encoding = null)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            if (encoding == null)
            {
                encoding = System.Text.Encoding.UTF8;
            }

            // Loaded from another assembly's embedded resources and compiled again on each call; a
            // missing resource yields a null stream, and reader creation then fails.
            using (Stream xsltstream = Assembly.Load("Obrotro.LTSRAssistant.ReportXslt").GetManifestResourceStream("Obrotro.LTSRAssistant.ReportXslt.HtmlComplianceReport.xslt"))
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
                    // Without a ValidationEventHandler, a schema error throws
                    // XmlSchemaValidationException from within Transform, which can leave partial
                    // HTML in the output.
                    settings.ValidationType = ValidationType.Schema;

                    // Use the XmlReaderSettings to create a validating XmlReader                
                    using (XmlReader validatingReader = XmlReader.Create(mReportXmlReader, settings))
                    {
                        // The transform's own output settings are read-only, so only a clone can
                        // take the new encoding.
                        XmlWriterSettings outputSettings = xslt.OutputSettings.Clone();
                        outputSettings.Encoding = encoding;
                        using (XmlWriter writer = XmlWriter.Create(outputStream, outputSettings))
                        {
                            // The overload without an argument list runs the stylesheet with no
                            // external parameters.
                            xslt.Transform(validatingReader, writer);
                        }
                    }
                }
            }
        }

        public void Render(TextWriter output)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            using (Stream xsltstream = Assembly.Load("Obrotro.LTSRAssistant.ReportXslt").GetManifestResourceStream("Obrotro.LTSRAssistant.ReportXslt.HtmlComplianceReport.xslt"))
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
                        // The null argument list matches the stream overload's parameterless call;
                        // the text writer's encoding governs the bytes.
                        xslt.Transform(validatingReader, null, output);
                    }
                }
            }
        }
        #endregion
    }
}
