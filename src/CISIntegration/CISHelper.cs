/*
 * Builds an XML manifest string that describes this product, the calling tool, the deploy time,
 * the operating system version and a per-machine site ID. The site ID is kept in Site.txt in the
 * temp folder. CreateManifestXml calls GetSiteID, which reads and parses that file. When the file
 * is absent, too large or unparsable, GetSiteID falls back to GetNewSiteID, which creates and
 * stores a fresh upper-case GUID. Later manifests reuse the same ID until the file is removed or
 * becomes unreadable.
 */
using System;
using System.IO;
using Obrotro.LTSRAssistant.Utilities;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace Obrotro.LTSRAssistant.CISIntegration
{
    public class CISHelper
    {
        /// <summary>
        /// Site.txt files of this many bytes or more are skipped, so GetSiteID creates a new ID and
        /// overwrites the file.
        /// </summary>
        private const int SITEID_MAXFILESIZE = 100;
        private static string GetSiteIDFilePath()
        {
            return Path.Combine(Path.GetTempPath(), "Site.txt");
        }
        /// <summary>
        /// The ID is assigned before the write, so if writing Site.txt fails the ID is still
        /// returned and the failure is only logged; the next call then generates a different ID.
        /// </summary>
        private static string GetNewSiteID()
        {
            string siteid = string.Empty;
            try
            {
                siteid = Guid.NewGuid().ToString().ToUpper();
                File.WriteAllText(GetSiteIDFilePath(), siteid, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex);
            }
            return siteid;
        }
        private static string GetSiteID()
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            string siteid = string.Empty;
            try
            {
                using (FileStream fs = File.OpenRead(Path.Combine(Path.GetTempPath(), "Site.txt")))
                {
                    if (fs.Length < SITEID_MAXFILESIZE)
                    {
                        string line = string.Empty;
                        const int BUFFER_SIZE = 80;
                        // The 80 bytes read cover a 36-character GUID written as UTF-16 (72 bytes)
                        // plus a line break.
                        byte[] buf = new byte[BUFFER_SIZE];

                        // don't expect any existing Site.txt to have encoding other than utf8
                        int bytesRead = fs.Read(buf, 0, BUFFER_SIZE);
                        if (bytesRead > 0)
                        {
                            line = Encoding.UTF8.GetString(buf, 0, bytesRead).TrimEnd(new char[] { '\r', '\n', '\0' });
                        }

                        // check if Site.txt was written with unicode encoding, will most likely be failed by the 40 character check if written with utf8 due to the extra \0s in between characters but will double check anyway
                        if (line.Length > 40)
                        {
                            // Example: a 72-byte UTF-16 GUID decodes as UTF-8 to about 71
                            // characters after trimming, which is over 40, so it is decoded again
                            // as UTF-16 and yields 36 characters.
                            line = Encoding.Unicode.GetString(buf, 0, bytesRead).TrimEnd(new char[] { '\r', '\n', '\0' });
                        }

                        // site id should be string with only guid
                        if (line.Length <= 40)
                        {
                            // Text that is still over 40 characters leaves siteid empty, and a new
                            // ID is made below.
                            siteid = CommonUtils.ParseGuidString(line);
                        }
                    }
                }
            }
            catch (FileNotFoundException )
            {
                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "SiteID file not found. Continue...");
            }
            catch (Exception ex)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, ex);
            }

            if (string.IsNullOrEmpty(siteid))
            {
                siteid = GetNewSiteID();
            }

            return siteid;
        }
        public static string CreateManifestXml(string clientTool, string clientToolVersion, string productVersion, string source, DateTime deployDate)
        {
            // Date uses local time. The other two dates use a pattern in which T and Z are literal
            // text, and deployDate is formatted as passed in.
            string date = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
            string utcDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string productDeployUTCDate = deployDate.ToString("yyyy-MM-ddTHH:mm:ssZ");

            StringBuilder sb = new StringBuilder();
            using (TextWriter writer = new Utf8StringWriter(sb))
            {
                // GetSiteID runs while the document is built, so each manifest call may create or
                // rewrite Site.txt.
                XDocument doc =
                    new XDocument(
                        new XElement("DataInfo",
                            new XElement("UTCDate", utcDate),
                            new XElement("Date", date),
                            new XElement("Product", "LTSRAssistant"),
                            new XElement("ProductVersion", productVersion),
                            new XElement("ClientTool", new XAttribute("Name", clientTool), new XAttribute("Version", clientToolVersion), new XAttribute("Source", source)),
                            new XElement("ProductDeployUTCDate", productDeployUTCDate),
                            new XElement("SiteID", GetSiteID()),
                            new XElement("Computer", new XAttribute("OSVersion", CommonUtils.GetOSVersion()))
                        )
                    );
                // The document is saved into sb through the writer, and sb is read only after the
                // writer is disposed.
                doc.Save(writer);
            }

            return sb.ToString();
        }
    }
}
