/*
 * Parses one matrixSet XML document into its version strings, timestamps, feedback URL, package
 * list and update matrices. Load requires the first node to be a matrixSet element and reads its
 * attributes. It then calls ReadUpdatePackagesNode and ReadComponentsUpdateMatrix, and each of
 * these demands exactly one packages or components element. Every updateMatrix element becomes an
 * UpdateMatrix that shares the Component built for its enclosing component element. XLinq's
 * Attribute and Element return null when a name is missing, so reading Value on a mandatory item
 * that is absent throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Obrotro.LTSRAssistant.Utilities;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Messages;
using System.Reflection;

namespace Obrotro.LTSRAssistant.Reporting
{
    public class CumulativeUpdateMatrixConfiguration
    {
        /// <summary>
        /// Regex to verify xml's format version
        /// </summary>
        Regex mXmlVersionRegex;

        /// <summary>
        /// Matrix set version
        /// </summary>
        public string MatrixSetVersion { get; private set; }

        /// <summary>
        /// LTSR version
        /// </summary>
        public string LTSRVersion { get; private set; }

        /// <summary>
        /// Time when this instance is created
        /// </summary>
        public DateTime CreationTime { get; private set; }

        /// <summary>
        /// Time when this instance has been modified
        /// </summary>
        public DateTime ModificationTime { get; private set; }

        /// <summary>
        /// Description of this instance
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Link to product page with feedback form
        /// </summary>
        public string FeedbackUrl { get; private set; }

        /// <summary>
        /// List of available packages in the system
        /// </summary>
        public List<PackageInfo> PackageList { get; private set; }

        /// <summary>
        /// List of all update metrices defined in the system
        /// </summary>
        public List<UpdateMatrix> UpdateMatrixList { get; private set; }

        private CumulativeUpdateMatrixConfiguration()
        {
            // Accepts exactly two dot-separated digit groups, with surrounding whitespace allowed,
            // and captures them without the whitespace. " 1.2 " yields "1.2", while "1.2.3" and
            // "1" do not match.
            mXmlVersionRegex = new Regex("^\\s*([0-9]+\\.[0-9]+)\\s*$");
        }

        /// <summary>
        /// To load the cumulative update matrix xml
        /// </summary>
        /// <returns><see cref="CumulativeUpdateMatrixConfiguration"/></returns>
        public static CumulativeUpdateMatrixConfiguration Load(XmlReader xmlReader)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            CumulativeUpdateMatrixConfiguration cuMatrixConfiguration = new CumulativeUpdateMatrixConfiguration();

            var xDocument = XDocument.Load(xmlReader);
            // The XML declaration is not a node, but a leading comment or processing instruction
            // is one, so the cast gives null and the document is rejected.
            var rootElement = xDocument.FirstNode as XElement;

            // The root name is compared case-insensitively, so "MatrixSet" is accepted as well.
            if (rootElement != null && string.Compare(rootElement.Name.ToString(), "matrixSet", true) == 0)
            {
                // Both version attributes must be in major.minor form, otherwise ParseXmlVersion
                // throws ArgumentException.
                cuMatrixConfiguration.MatrixSetVersion = cuMatrixConfiguration.ParseXmlVersion(rootElement.Attribute("version").Value);
                cuMatrixConfiguration.LTSRVersion = cuMatrixConfiguration.ParseXmlVersion(rootElement.Attribute("ltsrVersion").Value);
                cuMatrixConfiguration.Description = rootElement.Attribute("description").Value;

                // The links element and its feedback child are both mandatory.
                var linkElement = rootElement.Element("links");
                cuMatrixConfiguration.FeedbackUrl = CommonUtils.ParseUrlString(linkElement.Element("feedback").Value);

                cuMatrixConfiguration.CreationTime = DateTimeUtils.Parse(rootElement.Attribute("createdOn").Value);
                // modifiedOn is optional. Without it, ModificationTime stays at default(DateTime).
                if (rootElement.Attribute("modifiedOn") != null)
                {
                    cuMatrixConfiguration.ModificationTime = DateTimeUtils.Parse(rootElement.Attribute("modifiedOn").Value);
                }

                // Both readers search the whole document, so this order only decides that packages
                // errors are raised before components errors.
                cuMatrixConfiguration.ReadUpdatePackagesNode(xDocument);
                cuMatrixConfiguration.ReadComponentsUpdateMatrix(xDocument);
            }
            else
            {
                throw new ArgumentException(Message.Exception_CUXmlInvalid);
            }

            return cuMatrixConfiguration;
        }

        /// <summary>
        /// Read packages node from the xml
        /// </summary>
        /// <param name="xDocument">cumulative xml</param>
        private void ReadUpdatePackagesNode(XDocument xDocument)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            var packagesElements = xDocument.Descendants("packages");

            // Descendants finds packages elements at any depth. None throws one ArgumentException,
            // and more than one throws another.
            if (packagesElements == null || !packagesElements.Any())
            {
                throw new ArgumentException(Message.Exception_CUXmlMissingPackagesElement);
            }

            if (packagesElements.Count() > 1)
            {
                throw new ArgumentException(Message.Exception_CUXmlMultiplePackagesElementSet);
            }

            // Package elements nested at any depth under the single packages element are read.
            var packageElements = packagesElements.ElementAt(0).Descendants("package");

            // Each call replaces PackageList, so packages are never merged across calls.
            PackageList = new List<PackageInfo>();

            foreach (var packageElement in packageElements)
            {
                // All eight package attributes are mandatory, and a missing one throws.
                var packageID = packageElement.Attribute("id").Value;
                var packageName = packageElement.Attribute("name").Value;
                var packageVersion = CtxVersion.ParseVersionString(packageElement.Attribute("version").Value);
                var packageDescription = packageElement.Attribute("description").Value;
                var packageType = packageElement.Attribute("type").Value;
                var packageDownloadURL = packageElement.Attribute("downloadUrl").Value;
                var packageArticleID = packageElement.Attribute("articleId").Value;
                var packageArticleURL = packageElement.Attribute("articleUrl").Value;

                PackageList.Add(
                    new PackageInfo
                    {
                        PackageID = packageID,
                        Name = packageName,
                        Version = new Version(packageVersion),
                        Description = packageDescription,
                        PackageType = packageType,
                        DownloadUrl = packageDownloadURL,
                        ArticleID = packageArticleID,
                        ArticleUrl = packageArticleURL
                    });
            }
        }

        /// <summary>
        /// Read components node from the xml
        /// </summary>
        /// <param name="xDocument">cumulative xml</param>
        private void ReadComponentsUpdateMatrix(XDocument xDocument)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            var componentsElements = xDocument.Descendants("components");

            if (componentsElements == null || !componentsElements.Any())
            {
                throw new ArgumentException(Message.Exception_CUXmlMissingComponentsElement);
            }

            if (componentsElements.Count() > 1)
            {
                throw new ArgumentException(Message.Exception_CUXmlMultipleComponentsElementSet);
            }

            var componentElements = componentsElements.ElementAt(0).Descendants("component");

            // Rebuilt on each call. Document order is kept, and it matters because the report
            // generator takes the first matching matrix.
            UpdateMatrixList = new List<UpdateMatrix>();

            foreach (var componentElement in componentElements)
            {
                var componentName = componentElement.Attribute("componentName").Value;
                var productName = componentElement.Attribute("productName").Value;
                var description = componentElement.Attribute("description").Value;

                // One Component is built per component element and shared by all of its update
                // matrices.
                Component component = new Component(componentName, productName);

                var updateMatrixElements = componentElement.Descendants("updateMatrix");

                foreach (var updateMatrixElement in updateMatrixElements)
                {
                    var updateMatrixID = updateMatrixElement.Attribute("id").Value;
                    var productVersion = updateMatrixElement.Element("productVersion");

                    //rangeElement is mandatory based on the XSD
                    var rangeElement = productVersion.Element("range");
                    // range, with its min and max children, must exist inside productVersion.
                    var rangeMinVersion = CtxVersion.ParseVersionString(rangeElement.Element("min").Value);
                    var rangeMaxVersion = CtxVersion.ParseVersionString(rangeElement.Element("max").Value);

                    // VersionMatrix.Contains treats a version as covered when it is in this range
                    // or the include list and not in the exclude list. The exclude list wins over
                    // both.
                    VersionMatrix versionMatrix = new VersionMatrix()
                    {
                        VersionRange = new VersionRange(rangeMinVersion, rangeMaxVersion),
                        IncludeList = TransformUtils.TransformCollection<XElement, Version>(productVersion.Elements("include"),GetVersionFromElement),
                        ExcludeList = TransformUtils.TransformCollection<XElement, Version>(productVersion.Elements("exclude"), GetVersionFromElement)
                    };

                    // An absent requiredUpdates element leaves null rather than an empty list.
                    // Consumers such as AddPackageListFromCUMatrixConfiguration check for null
                    // before using it.
                    List<string> requiredUpdates = null;
                    var requiredUpdatesElement = updateMatrixElement.Element("requiredUpdates");
                    if(requiredUpdatesElement != null)
                    {
                        requiredUpdates = TransformUtils.TransformCollection<XElement, string>(requiredUpdatesElement.Elements("update"), GetStringFromElement);
                    }

                    List<string> recommendedUpdates = null;
                    var recommendedUpdatesElement = updateMatrixElement.Element("recommendedUpdates");
                    if (recommendedUpdatesElement != null)
                    {
                        recommendedUpdates = TransformUtils.TransformCollection<XElement, string>(recommendedUpdatesElement.Elements("update"), GetStringFromElement);
                    }

                    UpdateMatrixList.Add(new UpdateMatrix
                    {
                        Component = component,
                        ComponentDescription = description,
                        UpdateMatrixID = updateMatrixID,
                        VersionMatrix = versionMatrix,
                        RequiredUpdates = requiredUpdates,
                        RecommendedUpdates = recommendedUpdates
                    });
                }
            }
        }

        /// <summary>
        /// The pattern is anchored, so at most one match is possible, and group 1 holds the version
        /// without surrounding whitespace. "2.0" returns "2.0". "2" or "v2.0" fall through and
        /// throw ArgumentException with the offending text.
        /// </summary>
        private string ParseXmlVersion(string version)
        {
            var matches = mXmlVersionRegex.Matches(version);
            if (matches.Count == 1)
            {
                var match = matches[0];
                if (match.Success && match.Captures.Count == 1)
                {
                    return match.Groups[1].Value;
                }
            }

            throw new ArgumentException(String.Format(Message.Exception_BadArgument, "string", version));
        }

        /// <summary>
        /// Converts include or exclude element text into a System.Version through
        /// CtxVersion.ParseVersionString.
        /// </summary>
        private static Version GetVersionFromElement(XElement versionElement)
        {
            return new Version(CtxVersion.ParseVersionString(versionElement.Value));
        }

        /// <summary>
        /// A null element throws ArgumentNullException. Otherwise XElement.Value returns the
        /// element's concatenated text content.
        /// </summary>
        private static string GetStringFromElement(XElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            return element.Value;
        }              
    }
}
