/*
 * Checks whether a newer release exists. It downloads a version file from the tools configuration
 * service, validates it against an embedded schema and compares its version with the running
 * assembly's file version. When the remote version is higher, the update URL and dialog texts are
 * read from the same file. Any failure is logged and swallowed, so callers learn only true or
 * false from the result.
 */
#region Imports

using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Obrotro.LTSRAssistant.Common;
using CommonLib.ToolsConifgService;
using Obrotro.LTSRAssistant.Properties;
#endregion

namespace Obrotro.LTSRAssistant.Utilities
{
    public class SelfUpdateChecker
    {
        #region Properties
        public Version LatestVersion { get; private set; }
        public string UpdateUrl { get; private set; }
        public string DialogMessage { get; private set; }
        public string DialogTitle { get; private set; }
        public bool IsUpdateAvailable { get; private set; }
        #endregion

        #region Constructor
        public SelfUpdateChecker()
        {
            // Initialize to false
            IsUpdateAvailable = false;            
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns IsUpdateAvailable after the check; exceptions from download, validation or
        /// parsing go to the log rather than to the caller.
        /// </summary>
        public bool CheckForUpdate()
        {
            Logger.TraceWarning(MethodBase.GetCurrentMethod().Name, "Entry");
            try
            {
                // The proxy's tool name is static state and must be set before GetTextConfig,
                // which fetches the file for that tool.
                ToolsConfigServiceProxy.ToolName = "ltsrassistant";
                var versionXmlObj = ToolsConfigServiceProxy.GetTextConfig("LTSRAssistantVersionV2.xml");
                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "LTSRAssistantVersionV2.xml file Url Path: {0}", versionXmlObj.Url);
                // A failed download is only logged; execution continues, and any exception from
                // reading the content is caught below.
                if (!versionXmlObj.Success)
                {
                    Logger.TraceErr(MethodBase.GetCurrentMethod().Name, "Version XML File Download error: {0}", versionXmlObj.ErrorString);
                }

                // Get version file schema
                var versionFileAutoUpdateSchema = new XmlStringReaderFactory(Obrotro.LTSRAssistant.Properties.Resources.LTSRAssistantVersionFileSchema);

                using (XmlReader schemaReader = versionFileAutoUpdateSchema.Create())
                using (XmlReader xmlReader = XmlReader.Create(new StringReader(versionXmlObj.StringContent)))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.Schemas.Add(null, schemaReader);
                    settings.ValidationType = ValidationType.Schema;
                    // The schema reader must be added to the settings before this validating
                    // reader wraps the raw one.
                    using (XmlReader reader = XmlReader.Create(xmlReader, settings))
                    {
                        // This will throw an exception if Xml verification were to fail
                        XElement rootNode = XElement.Load(reader);

                        // The raw version text goes through CtxVersion.ParseVersionString first,
                        // and its result is given to the Version constructor.
                        var latestVersion = CtxVersion.ParseVersionString(rootNode.Element("version").Value);
                        this.LatestVersion = new Version(latestVersion);

                        Version currentVersion = new Version(StaticMethods.AssemblyFileVersion);
                        // Version compares component by component, so a current 7.15.9 against a
                        // latest 7.15.10 compares 9 with 10 and finds an update.
                        if (currentVersion < LatestVersion)
                        {
                            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Update found. Current Version: {0}, Latest Version: {1}", currentVersion, latestVersion);
                            IsUpdateAvailable = true;
                            UpdateUrl = CommonUtils.ParseUrlString(rootNode.Element("updateUrl").Value);
                            DialogMessage = rootNode.Element("dialogMessage").Value;
                            DialogTitle = rootNode.Element("dialogTitle").Value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, e);
            }

            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Exit");
            // Stays false when an exception occurred before the flag was set.
            return IsUpdateAvailable;
        }
        #endregion
    }
}
