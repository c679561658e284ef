/*
 * Reads compliance scan settings from an XML document into a ComplianceScanParameters object
 * through one forward-only XmlReader that every method shares and advances. Read first fills the
 * nested metadata, then walks the root's remaining nodes. It hands each known element's text to a
 * regex-based Parse method and passes <machines> to ReadMachinesList, which uses
 * ReadMachineNamesList. Each PositionedAt helper tests the current node before moving, so an
 * element the reader already sits on is not skipped. Bad values surface as ArgumentException,
 * which Read logs and rethrows as IOException; XML and schema errors are rethrown under the same
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using Obrotro.LTSRAssistant.BusinessLogic.Configuration;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    public class ComplianceScanParametersReader
    {
        /// <summary>
        /// Each call advances this reader, so a second Read call continues from wherever the first
        /// one stopped.
        /// </summary>
        private XmlReader mXmlReader;
        private Regex mBooleanRegex;
        private Regex mSupportCaseRegex;
        private Regex mFileVersionRegex;
        private Regex mWordRegex;
        private Regex mFilenameRegex;

        public ComplianceScanParametersReader(XmlReader xmlReader)
        {
            mXmlReader = xmlReader;
            // Accepts true, false, 1 or 0 in any letter case, with optional surrounding
            // whitespace; group 1 is the token itself.
            mBooleanRegex = new Regex("^\\s*(true|false|[01])\\s*$", RegexOptions.IgnoreCase);
            // Allows digits only, possibly none, so a blank value passes and yields an empty case
            // number.
            mSupportCaseRegex = new Regex("^\\s*([0-9]*)\\s*$");
            mFileVersionRegex = new Regex("^\\s*([0-9]+(?:\\.[0-9]+){1,3})\\s*$");
            mWordRegex = new Regex("^\\s*(\\S+)\\s*$");
            // Without RegexOptions.Multiline, a value with an inner line break cannot match, while
            // $ may match just before one trailing newline, which then stays outside the match.
            mFilenameRegex = new Regex("^(.*)$");
        }

        public void Read(ComplianceScanParameters scanParameters)
        {
            // Metadata, Creator and Assembly are built before parsing so ReadMetadata can assign
            // nested fields even when the file has no metadata. Settings parsed before an
            // exception stay on scanParameters.
            Metadata metadata = new Metadata();
            metadata.Creator = new Creator();
            metadata.Creator.Assembly = new Configuration.Assembly();
            scanParameters.Metadata = metadata;

            try
            {
                mXmlReader.ReadToFollowing("complianceScanParameters");
                // ReadToDescendant passes over any sibling that comes before <metadata>. If
                // <metadata> is missing, it leaves the reader on the root's end tag, so the
                // settings are only read when metadata comes first, as the writer emits it.
                if (mXmlReader.ReadToDescendant("metadata"))
                {
                    ReadMetadata(metadata);
                }

                // Each pass moves one node. The checks are separate ifs, not else-ifs, because
                // ReadElementContentAsString leaves the reader on the node after the end tag, so a
                // later check in the same pass can match a following element.
                while (mXmlReader.Read())
                {
                    // Self-closing elements such as <scanOnly/> are skipped, and the property
                    // keeps its prior value.
                    if (PositionedAtNonEmptyElement("deliveryController"))
                    {
                        scanParameters.DeliveryController = ParseWord(mXmlReader.ReadElementContentAsString(), Message.Exception_InvalidConfigurationFileTokenDeliveryControllerAddress);
                    }
                    if (PositionedAtNonEmptyElement("scanMachine"))
                    {
                        scanParameters.ScanMachine = ParseBooleanString(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("scanOnly"))
                    {
                        scanParameters.ScanOnly = ParseBooleanString(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("reportOnly"))
                    {
                        scanParameters.ReportOnly = ParseBooleanString(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("scanSite"))
                    {
                        scanParameters.ScanSite = ParseBooleanString(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("uploadReportToCIS"))
                    {
                        scanParameters.UploadReportToCIS = ParseBooleanString(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("useSSL"))
                    {
                        scanParameters.UseSSL = ParseBooleanString(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("machinesFile"))
                    {
                        scanParameters.MachinesFile = ParseFilename(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("reportHtmlFile"))
                    {
                        scanParameters.ReportHtmlFile = ParseFilename(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("reportXmlFile"))
                    {
                        scanParameters.ReportXmlFile = ParseFilename(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("scanXmlFile"))
                    {
                        scanParameters.ScanXmlFile = ParseFilename(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("supportCase"))
                    {
                        scanParameters.SupportCase = ParseSupportCase(mXmlReader.ReadElementContentAsString());
                    }
                    if (PositionedAtNonEmptyElement("machines"))
                    {
                        ReadMachinesList(scanParameters);
                    }
                }
            }
            catch (XmlException e)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, Message.Exception_FailedToParseConfigurationXMLFile, e, true, false);
                throw new XmlException(Message.Exception_FailedToParseConfigurationXMLFile, e);
            }
            catch (XmlSchemaValidationException e)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, Message.Exception_FailedToParseConfigurationXMLFile, e, true, false);
                throw new XmlSchemaValidationException(Message.Exception_FailedToParseConfigurationXMLFile, e);
            }
            catch (ArgumentException e)
            {
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, Message.Exception_FailedToParseConfigurationXMLFile, e, true, false);
                // Value errors from the Parse methods and from Enum.Parse arrive here as
                // ArgumentException, so callers receive them as IOException.
                throw new IOException(Message.Exception_FailedToParseConfigurationXMLFile, e);
            }
        }

        /// <summary>
        /// &lt;x/&gt; reports IsEmptyElement, but &lt;x&gt;&lt;/x&gt; does not and is read as an
        /// empty string.
        /// </summary>
        private bool PositionedAtNonEmptyElement(string element)
        {
            return PositionedAtElement(element) && !mXmlReader.IsEmptyElement;
        }

        private bool PositionedAtElement(string element)
        {
            return mXmlReader.NodeType == XmlNodeType.Element && mXmlReader.Name == element;
        }

        private bool PositionedAtFollowing(string element)
        {
            return PositionedAtElement(element) || mXmlReader.ReadToFollowing(element);
        }

        /// <summary>
        /// The current node is tested first because ReadToDescendant and ReadToNextSibling only
        /// search past the current element. An element the reader already rests on, as after
        /// ReadElementContentAsString, would otherwise be missed.
        /// </summary>
        private bool PositionedAtDescendant(string element)
        {
            return PositionedAtElement(element) || mXmlReader.ReadToDescendant(element);
        }

        private bool PositionedAtNextSibling(string element)
        {
            return PositionedAtElement(element) || mXmlReader.ReadToNextSibling(element);
        }

        private bool PositionedAtEndElement(string element)
        {
            return mXmlReader.NodeType == XmlNodeType.EndElement && mXmlReader.Name == element;
        }

        /// <summary>
        /// Expects the reader on &lt;metadata&gt;; version is stored without validation. The
        /// assembly loop reads &lt;name&gt; and &lt;fileVersion&gt; in any order and stops on
        /// &lt;/metadata&gt;, so Read's next Read moves past it. If &lt;version&gt; or
        /// &lt;creator&gt; is missing, the reader stops at an end tag and the remaining fields stay
        /// empty.
        /// </summary>
        private void ReadMetadata(Metadata metadata)
        {
            if (PositionedAtElement("metadata") && PositionedAtDescendant("version"))
            {
                metadata.Version = mXmlReader.ReadElementContentAsString();
                // The reader may already be on <creator> or on whitespace before it;
                // PositionedAtNextSibling handles both.
                if (PositionedAtNextSibling("creator") && PositionedAtDescendant("assembly"))
                {
                    while (mXmlReader.Read())
                    {
                        if (!PositionedAtEndElement("assembly") && !PositionedAtEndElement("creator"))
                        {
                            if (PositionedAtEndElement("metadata"))
                            {
                                break;
                            }

                            if (PositionedAtElement("name"))
                            {
                                metadata.Creator.Assembly.Name = mXmlReader.ReadElementContentAsString();
                            }
                            if (PositionedAtElement("fileVersion"))
                            {
                                metadata.Creator.Assembly.FileVersion = ParseFileVersion(mXmlReader.ReadElementContentAsString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects the reader on a non-empty &lt;machines&gt;. For each &lt;machine&gt; it parses
        /// &lt;type&gt;, collects the names that follow, and adds each pair to scanParameters,
        /// returning on &lt;/machines&gt;.
        /// </summary>
        private void ReadMachinesList(ComplianceScanParameters scanParameters)
        {
            if (PositionedAtElement("machines"))
            {
                while (mXmlReader.Read())
                {
                    if (!PositionedAtEndElement("names") && !PositionedAtEndElement("machine"))
                    {
                        if (PositionedAtEndElement("machines"))
                        {
                            break;
                        }

                        if (PositionedAtElement("machine") && PositionedAtDescendant("type"))
                        {
                            // Enum.Parse is called without ignoreCase, so the text must match a
                            // member name's case exactly or be a number; an unknown name throws
                            // ArgumentException.
                            MachineType machineType = (MachineType)Enum.Parse(typeof(MachineType), mXmlReader.ReadElementContentAsString());
                            // Without <names>, the reader stops on </machine> and the parsed type
                            // is dropped.
                            if (PositionedAtNextSibling("names"))
                            {
                                List<string> machineNames = new List<string>();
                                // This returns with the reader on </machine>, so this loop's next
                                // Read continues after the whole machine.
                                ReadMachineNamesList(machineNames);
                                if (machineNames.Count > 0)
                                {
                                    foreach (string machineName in machineNames)
                                    {
                                        scanParameters.AddMachine(machineType, machineName);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects the reader on &lt;names&gt;. It appends each trimmed name and returns on
        /// &lt;/machine&gt; rather than &lt;/names&gt;.
        /// </summary>
        private void ReadMachineNamesList(List<string> machineNames)
        {
            if (PositionedAtElement("names"))
            {
                while (mXmlReader.Read())
                {
                    if (!PositionedAtEndElement("name") && !PositionedAtEndElement("names"))
                    {
                        if (PositionedAtEndElement("machine"))
                        {
                            break;
                        }

                        // This is a loop because ReadElementContentAsString can land directly on
                        // the next <name> when no whitespace separates them.
                        while (PositionedAtElement("name"))
                        {
                            string machineName = ParseWord(mXmlReader.ReadElementContentAsString(), Message.Exception_InvalidConfigurationFileTokenMachineName);
                            machineNames.Add(machineName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns group 1, so " ddc01 " gives "ddc01" and "web 01" throws with the caller's
        /// message. The anchored pattern matches at most once, so zero matches means invalid text.
        /// </summary>
        private string ParseWord(string p, string errorMessage)
        {
            MatchCollection mc = mWordRegex.Matches(p);
            if (mc.Count == 1)
            {
                Match m = mc[0];
                // The inner group holds the word without the whitespace around it.
                if (m.Success && m.Captures.Count == 1)
                {
                    return m.Groups[1].Value;
                }
            }

            throw new ArgumentException(errorMessage, "p");
        }


        /// <summary>
        /// " 00123 " gives "00123", with leading zeros kept as text; a blank value gives "", and
        /// "12a" throws.
        /// </summary>
        private string ParseSupportCase(string p)
        {
            MatchCollection mc = mSupportCaseRegex.Matches(p);
            if (mc.Count == 1)
            {
                Match m = mc[0];
                if (m.Success && m.Captures.Count == 1)
                {
                    return m.Groups[1].Value;
                }
            }

            throw new ArgumentException(string.Format(Message.Exception_InvalidSupportCaseNumber, p));
        }

        /// <summary>
        /// Returns the whole match, not a trimmed group, so leading and trailing spaces in a path
        /// are kept.
        /// </summary>
        private string ParseFilename(string p)
        {
            MatchCollection mc = mFilenameRegex.Matches(p);
            if (mc.Count == 1)
            {
                Match m = mc[0];
                if (m.Success && m.Captures.Count == 1)
                {
                    return m.Captures[0].Value;
                }
            }

            throw new ArgumentException(string.Format(Message.Exception_InvalidFileName, p));
        }

        /// <summary>
        /// " TRUE " gives true and "0" gives false; "yes" matches nothing and throws.
        /// </summary>
        private bool ParseBooleanString(string p)
        {
            MatchCollection mc = mBooleanRegex.Matches(p);
            if (mc.Count == 1)
            {
                Match m = mc[0];
                if (m.Success && m.Captures.Count == 1)
                {
                    Capture capture = m.Groups[1];
                    // Only the first character of the value without its surrounding whitespace is
                    // checked, which the pattern has already limited to t, f, 1 or 0 in any case.
                    return capture.Length > 0 && (capture.Value[0] == 't' || capture.Value[0] == 'T' || capture.Value[0] == '1');
                }
            }

            throw new ArgumentException(string.Format(Message.Exception_InvalidBooleanString, p));
        }

        private string ParseFileVersion(string p)
        {
            MatchCollection mc = mFileVersionRegex.Matches(p);
            if (mc.Count == 1)
            {
                Match m = mc[0];
                if (m.Success && m.Captures.Count == 1)
                {
                    return m.Groups[1].Value;
                }
            }

            throw new ArgumentException(string.Format(Message.Exception_InvalidVersionString, p));
        }
    }
}
