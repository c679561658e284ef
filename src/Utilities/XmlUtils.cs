using System;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

namespace Obrotro.LTSRAssistant.Utilities
{
    public class XmlUtils
    {
        /// <summary>
        /// Given an input Xml and an Xsd that verifies the Xml's contains, logs
        /// and throws if any errors/warnings were produced during verification
        /// </summary>
        public static void ValidateXml(XmlReader xmlReader, XmlReader xsdReader)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            XmlReaderSettings settings = new XmlReaderSettings();

            // Verify that all schema validation exceptions are reported back
            settings.Schemas.Add(null, xsdReader);
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            // With a handler attached the reader no longer throws by itself, so the callback must
            // rethrow to stop on a problem.
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallback);

            using (XmlReader reader = XmlReader.Create(xmlReader, settings))
            {
                while (reader.Read()) ;
            }
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");
        }

        private static void ValidationCallback(object sender, ValidationEventArgs args)
        {
            if (args.Severity == XmlSeverityType.Warning)
            {
                Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Xml Validation warning: {0}", args.Message);
                // Abort XmlReader
                throw args.Exception;
            }
            else if (args.Severity == XmlSeverityType.Error)
            {
                Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Xml Validation error: {0}", args.Message);
                // Abort XmlReader
                throw args.Exception;
            }
        }
    }
}
