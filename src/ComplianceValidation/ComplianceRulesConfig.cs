/*
 * Parses a compliance rule set XML document into typed rule objects. Load checks the ruleSet root
 * and its header attributes. ReadComplianceRules then turns each componentVersionRule,
 * osVersionRule and compositeRule in the single top-level rules block into ComplianceRule
 * subclasses, and records per component the LTSR version to report. ReadComponentRules maps each
 * component entry to rule IDs, which must already be in ComplianceRuleList, so the two readers
 * must run in that order. Problems the code checks for are raised as ArgumentException with a
 * message from the Messages resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Obrotro.LTSRAssistant.BusinessLogic;
using Obrotro.LTSRAssistant.EnvironmentScanning;
using Obrotro.LTSRAssistant.Utilities;
using System.Xml;
using System.Reflection;

namespace Obrotro.LTSRAssistant.ComplianceValidation
{
    /// <summary>
    /// Configuration parser class.
    /// </summary>
    public class ComplianceRulesConfiguration
    {
        // Property
        public string RuleSetVersion { get; private set; }
        /// <summary>
        /// Left at default(DateTime) when the root has no createdOn attribute;
        /// RuleSetModificationTime and modifiedOn behave the same way.
        /// </summary>
        public DateTime RuleSetCreationTime { get; private set; }
        public DateTime RuleSetModificationTime { get; private set; }
        public string RuleSetDescription { get; private set; }
        public string LTSRVersion { get; private set; }
        /// <summary>
        /// Filled while component version rules are read. It maps each component to the report or
        /// minimum version of the first such rule naming it, and later rules for the same component
        /// never overwrite that entry.
        /// </summary>
        public Dictionary<ComponentType, string> ComponentsRequiredLtsrVersionDictionary { get; private set; }
        /// <summary>
        /// Holds every top-level rule in document order, with IDs unique and starting with R. A
        /// composite's sub-rules are the list's own objects when defined earlier, and separately
        /// parsed copies when defined later.
        /// </summary>
        public List<ComplianceRule> ComplianceRuleList { get; private set; }

        // Property
        /// <summary>
        /// Gets a list of <see cref="ComponentRuleParams"/> containing the ID's and a dictionary of <see cref="ComponentType"/> and the corresponding
        /// rule ID's(as <seealso cref="Array"/>)
        /// </summary>
        /// <value>The list of component rule parameters.</value>
        public List<ComponentRuleParams> ComponentRuleParamsList { get; private set; }

        // Field
        private Regex mRuleSetVersionRegex;

        /// <summary>
        /// Private, so instances come only from Load; the regex is built once per configuration and
        /// used by ParseRuleSetVersion.
        /// </summary>
        private ComplianceRulesConfiguration()
        {
            mRuleSetVersionRegex = new Regex(@"^\s*([0-9]+\.[0-9]+)\s*$");
        }

        /// <summary>
        /// Load and parse the specified xml <see cref="XmlReader"/>
        /// </summary>
        /// <param name="xmlReader">The XML stream</param>
        /// <returns>A new <see cref="ComplianceRulesConfiguration"/> instance</returns>
        public static ComplianceRulesConfiguration Load(XmlReader xmlReader)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");
            ComplianceRulesConfiguration config = new ComplianceRulesConfiguration();

            // XDocument.Load consumes the reader, and malformed XML surfaces as the XmlException
            // it throws rather than as ArgumentException.
            XDocument xDocument = XDocument.Load(xmlReader);

            XElement root = xDocument.Root;
            // The root name comparison ignores case, so RuleSet or RULESET is accepted; any other
            // root name throws.
            if (root != null && string.Compare(root.Name.ToString(), "ruleSet", true) == 0)
            {
                // The version must be two dot-separated numbers (see ParseRuleSetVersion), while
                // ltsrVersion is passed through CtxVersion.ParseVersionString.
                config.RuleSetVersion = config.ParseRuleSetVersion(root.Attribute("version").Value);
                config.LTSRVersion = CtxVersion.ParseVersionString(root.Attribute("ltsrVersion").Value);
                config.RuleSetDescription = root.Attribute("description").Value;

                // optional fields
                if (root.Attribute("createdOn") != null)
                {
                    config.RuleSetCreationTime = DateTimeUtils.Parse(root.Attribute("createdOn").Value);
                }
                if (root.Attribute("modifiedOn") != null)
                {
                    config.RuleSetModificationTime = DateTimeUtils.Parse(root.Attribute("modifiedOn").Value);
                }

                // read the rules
                config.ReadComplianceRules(xDocument);
                // Must follow ReadComplianceRules, because it looks up each component's rule IDs
                // in ComplianceRuleList, which only that call creates.
                config.ReadComponentRules(xDocument);
            }
            else
            {
                throw new ArgumentException(LTSRAssistant.Messages.Message.Exception_ComplianceRulesXmlInvalid);
            }

            return config;
        }

        /// <summary>
        /// Reads compliance rules from XElement
        /// </summary>
        /// <param name="xDocument"></param>
        private void ReadComplianceRules(XDocument xDocument)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            // Component entries also contain a rules element. Excluding those whose parent is
            // component leaves only the rule definition block, which must occur exactly once.
            IEnumerable<XElement> rulesElementList = from c in xDocument.Descendants("rules") where c.Parent.Name.ToString() != "component" select c;

            if (!rulesElementList.Any())
            {
                throw new ArgumentException(LTSRAssistant.Messages.Message.Exception_ComplianceRulesXmlMissingComplianceRules);
            }

            int ruleSetCount = rulesElementList.Count();
            if (ruleSetCount > 1)
            {
                throw new ArgumentException(LTSRAssistant.Messages.Message.Exception_ComplianceRulesXmlMultipleComplianceRulesSet);
            }

            // Uses Descendants, not Elements, so rule definitions nested at any depth inside the
            // block are collected in document order; other element names are ignored.
            IEnumerable<XElement> complianceRuleXMLList = from c in rulesElementList.ElementAt(0).Descendants()
                                                          where (c.Name != null)
                                                          where (c.Name.ToString() == "componentVersionRule") || (c.Name.ToString() == "osVersionRule") || (c.Name.ToString() == "compositeRule")
                                                          select c;

            // instantiate compliance rule list and the list of componentTypes for which we need to scan latest LTSR info
            ComplianceRuleList = new List<ComplianceRule>(complianceRuleXMLList.Count());
            // The capacity is only a hint sized to the number of ComponentType names. Entries are
            // added by ReadComponentVersionRule through AddComponentRequiredLtsrVersion.
            ComponentsRequiredLtsrVersionDictionary = new Dictionary<ComponentType, string>(Enum.GetNames(typeof(ComponentType)).Count());

            foreach (XElement complianceRule in complianceRuleXMLList)
            {
                string localRuleId = complianceRule.Attribute("id").Value;
                if (!ComplianceRule.IsValidRuleID(localRuleId))
                {
                    throw new ArgumentException(String.Format(LTSRAssistant.Messages.Message.Exception_InvalidComplianceRule, localRuleId));
                }

                // Only earlier definitions are in the list at this point, so the second occurrence
                // of an ID is the one that throws.
                if (ComplianceRuleList.Count(x => x.ID == localRuleId) > 0)
                {
                    throw new ArgumentException(String.Format(LTSRAssistant.Messages.Message.Exception_DuplicateRuleID, localRuleId));
                }

                string localRuleDescription = complianceRule.Attribute("description").Value;

                if (complianceRule.Name.ToString() == "componentVersionRule")
                {
                    ComplianceRuleList.Add(ReadComponentVersionRule(complianceRule, localRuleId, localRuleDescription));
                }
                else if (complianceRule.Name.ToString() == "osVersionRule")
                {
                    ComplianceRuleList.Add(ReadOSVersionRule(complianceRule, localRuleId, localRuleDescription));
                }
                else if (complianceRule.Name.ToString() == "compositeRule")
                {
                    // Each rule child holds a referenced ID as its text, e.g. <rule>R010</rule>.
                    IEnumerable<XElement> selectRule = complianceRule.Elements("rule");
                    ComplianceRule calledRule = null;
                    List<ComplianceRule> subRules = new List<ComplianceRule>();
                    foreach (XElement rule in selectRule)
                    {
                        // An ID repeated within one composite throws, and the message carries the
                        // composite's ID rather than the repeated one.
                        if (subRules.Count(x => x.ID == rule.Value) > 0)
                        {
                            throw new ArgumentException(String.Format(LTSRAssistant.Messages.Message.Exception_DuplicateRuleID, localRuleId));
                        }

                        // A rule defined earlier in the document, earlier composites included, is
                        // reused as the same object.
                        calledRule = ComplianceRuleList.Find(x => x.ID == rule.Value);
                        if (calledRule != null)
                        {
                            subRules.Add(calledRule);
                        }
                        else
                        {
                            // find the rule definition with the referenced id
                            XElement selectCompositeRule =
                                complianceRuleXMLList.Select(c => new { Element = c, Attribute = c.Attribute("id") }).Where(a => a.Attribute != null && a.Attribute.Value == rule.Value).Select(a => a.Element).FirstOrDefault();
                            // For a forward reference, the definition is first located among the
                            // collected elements by its id attribute, and only then is the
                            // referenced ID's format checked.
                            if (!ComplianceRule.IsValidRuleID(rule.Value))
                            {
                                throw new ArgumentException(string.Format(LTSRAssistant.Messages.Message.Exception_InvalidComplianceRule, rule.Value));
                            }
                            // Only component and OS version rules can be built on demand here. A
                            // later compositeRule referenced by ID throws as unknown, and an ID
                            // with no definition throws as not found.
                            if (selectCompositeRule != null)
                            {
                                XAttribute complianceRuleDescription = selectCompositeRule.Attribute("description");
                                // A referenced definition without a description attribute
                                // contributes no sub-rule.
                                if (complianceRuleDescription != null)
                                {
                                    string complianceRuleDescriptionValue = complianceRuleDescription.Value;
                                    if (selectCompositeRule.Name.ToString() == "componentVersionRule")
                                    {
                                        // Builds an object separate from the one the outer loop
                                        // adds when it reaches the same definition. Both calls go
                                        // through AddComponentRequiredLtsrVersion, which keeps the
                                        // first value.
                                        calledRule = ReadComponentVersionRule(selectCompositeRule, rule.Value, complianceRuleDescriptionValue);
                                        subRules.Add(calledRule);
                                    }
                                    else if (selectCompositeRule.Name.ToString() == "osVersionRule")
                                    {
                                        calledRule = ReadOSVersionRule(selectCompositeRule, rule.Value, complianceRuleDescriptionValue);
                                        subRules.Add(calledRule);
                                    }
                                    else
                                    {
                                        throw new ArgumentException(String.Format(LTSRAssistant.Messages.Message.Exception_UnknownComplianceRuleWithID, rule.Value));
                                    }
                                }
                            }
                            else
                            {
                                throw new ArgumentException(String.Format(LTSRAssistant.Messages.Message.Exception_CannotFindComplianceRuleWithID, rule.Value));
                            }
                        }
                    }

                    // The composite is registered under its own ID after all its references
                    // resolve, so later composites can refer to it.
                    this.ComplianceRuleList.Add(new CompositeRule(subRules) { ID = localRuleId, Description = localRuleDescription });
                }
            }
        }

        /// <summary>
        /// Builds a component rule from the componentName and productName attributes and a
        /// componentVersion element. That element's include holds min, max and report values, and
        /// it can have zero or more exclude elements.
        /// </summary>
        private ComponentVersionComplianceRule ReadComponentVersionRule(XElement complianceRule, string id, string description)
        {
            // component name
            string componentName = complianceRule.Attribute("componentName").Value;

            // product name
            string productName = complianceRule.Attribute("productName").Value; // product name

            Component component = new Component(componentName, productName);

            // INCLUDE: componentVersion
            XElement componentVersionElement = complianceRule.Element("componentVersion");

            string minVersion = CtxVersion.ParseVersionString(componentVersionElement.Element("include").Element("min").Value);
            string maxVersion = CtxVersion.ParseVersionString(componentVersionElement.Element("include").Element("max").Value);

            VersionRange versionRange = new VersionRange(minVersion, maxVersion);

            // The choice depends on the static LTSRAssistantService.mRuleSetVersion, not on this
            // instance's RuleSetVersion. For 1.6, 1.8 and 2.0 the include element's report value
            // is recorded for the component; for any other value the min version is recorded.
            if (LTSRAssistantService.mRuleSetVersion == "1.6" || LTSRAssistantService.mRuleSetVersion == "1.8" || LTSRAssistantService.mRuleSetVersion == "2.0")
            {
                string reportingVersion = CtxVersion.ParseVersionString(
                    componentVersionElement.Element("include").Element("report").Value);
                AddComponentRequiredLtsrVersion(component.ComponentID, reportingVersion);
            }
            else
            {
                AddComponentRequiredLtsrVersion(component.ComponentID, minVersion);
            }

            // EXCLUDES: componentVersion
            ComponentVersionComplianceRule complianceRuleDetails = new ComponentVersionComplianceRule(
                TransformUtils.TransformCollection(componentVersionElement.Elements("exclude"), GetVersionFromElement)
                );

            // The constructor above already fixed the exclusions, passing each exclude element
            // through GetVersionFromElement, so an empty exclude adds a null entry; the remaining
            // fields are assigned here.
            complianceRuleDetails.ID = id;
            complianceRuleDetails.Description = description;
            complianceRuleDetails.HostComponent = component;
            complianceRuleDetails.ComponentVersionRange = versionRange;
            return complianceRuleDetails;
        }

        /// <summary>
        /// Builds an OS rule from the osVersion element. It takes an optional range whose min and
        /// max are kept as raw text, without CtxVersion.ParseVersionString, plus include and
        /// exclude names lowercased by GetStringFromElement.
        /// </summary>
        private OSVersionComplianceRule ReadOSVersionRule(XElement complianceRule, string id, string description)
        {
            // Stays null when there is no range element, and OSVersionComplianceRule.Apply treats
            // that as no range constraint.
            VersionRange versionRange = null;

            // acceptable OS
            XElement osVersionElement = complianceRule.Element("osVersion");

            // range
            if (osVersionElement.Element("range") != null)
            {
                string minVersion = osVersionElement.Element("range").Element("min").Value;
                string maxVersion = osVersionElement.Element("range").Element("max").Value;
                versionRange = new VersionRange(minVersion, maxVersion);
            }

            // includes
            List<string> includeOSVersionList = TransformUtils.TransformCollection(osVersionElement.Elements("include"), GetStringFromElement);

            // excludes
            List<string> excludeOSVersionList = TransformUtils.TransformCollection(osVersionElement.Elements("exclude"), GetStringFromElement);

            // Form ruleDetails for the complianceRule
            OSVersionComplianceRule ruleDetails = new OSVersionComplianceRule(includeOSVersionList, excludeOSVersionList);
            ruleDetails.ID = id;
            ruleDetails.Description = description;
            ruleDetails.OSVersionRange = versionRange;

            return ruleDetails;
        }

        /// <summary>
        /// Loads the component rules from xml. Rule ids are checked against the loaded compliance rules.
        /// </summary>
        /// <param name="xDocument">The owner document.</param>
        /// <exception cref="ArgumentException">Cannot find rule with id - Rule id not in compliance rules or rule set defined multiple times</exception>
        private void ReadComponentRules(XDocument xDocument)
        {
            Logger.TraceEntryExit(MethodBase.GetCurrentMethod().Name, "Entry");

            IEnumerable<XElement> componentRulesElementList = xDocument.Descendants("components");

            if (!componentRulesElementList.Any())
            {
                throw new ArgumentException(LTSRAssistant.Messages.Message.Exception_ComplianceRulesXmlMissingComponentRules);
            }

            int ruleSetCount = componentRulesElementList.Count();
            if (ruleSetCount > 1)
            {
                throw new ArgumentException(LTSRAssistant.Messages.Message.Exception_ComplianceRulesXmlMultipleComponentRulesSet);
            }

            // Descendants picks up component elements at any depth under the single components
            // element.
            IEnumerable<XElement> componentsElementList = componentRulesElementList.ElementAt(0).Descendants("component");
            ComponentRuleParamsList = new List<ComponentRuleParams>(componentsElementList.Count());

            // Two component elements that convert to the same ComponentType are both kept, and
            // ValidationEngine.Validate uses the first match found by Find.
            foreach (XElement componentElement in componentsElementList)
            {
                // retrieve the component name
                var componentName = componentElement.Attribute("name").Value;

                // retrieve the Rule description
                var ruleDescription = componentElement.Attribute("description").Value;

                // convert component name
                ComponentType currenComponentType = Component.ConvertToComponent(componentName);

                // retrieve all the rules in the component element as enumerable
                IEnumerable<XElement> rulesElementList = componentElement.Element("rules").Elements("rule");
                // IDs are collected in document order, so a rules element with no rule children
                // yields an empty array.
                List<string> rulesElementsArray = new List<string>();
                foreach (XElement rulesElement in rulesElementList)
                {
                    string localRuleId = rulesElement.Value;

                    // check wether the rule id is in valid format
                    if (!ComplianceRule.IsValidRuleID(localRuleId))
                    {
                        throw new ArgumentException(string.Format(LTSRAssistant.Messages.Message.Exception_InvalidComplianceRule, localRuleId));
                    }

                    // check whether the rule id is in the loaded rules
                    if (ComplianceRuleList.Count(x => (x.ID == localRuleId)) != 1)
                    {
                        // IDs in ComplianceRuleList are unique, so a count other than one means
                        // the ID was never defined as a top-level rule.
                        throw new ArgumentException(String.Format(LTSRAssistant.Messages.Message.Exception_ComplianceRuleNotAvailable, localRuleId, componentName));
                    }

                    // Repeating an ID within one component throws, but the same ID may appear
                    // under different components.
                    if (rulesElementsArray.Contains(localRuleId))
                    {
                        throw new ArgumentException(String.Format(LTSRAssistant.Messages.Message.Exception_DuplicateRuleIDForComponent, localRuleId, componentName));
                    }

                    rulesElementsArray.Add(localRuleId);
                }

                // create an instance of component rule params
                ComponentRuleParamsList.Add(new ComponentRuleParams() { ComponentID = currenComponentType, Description = ruleDescription, RulesArray = rulesElementsArray.ToArray() });
            }
        }

        // //////////////////////////////////////////////////
        // ////////PRIVATE FUNCTION//////////////////////////
        // //////////////////////////////////////////////////

        /// <summary>
        /// Sets the LTSR installation detected for the specified component
        /// </summary>
        /// <param name="componentType">Type of the component.</param>
        /// <param name="version">The version.</param>
        private void AddComponentRequiredLtsrVersion(ComponentType componentType, string version)
        {
            // The first value wins: a later rule for a component already present leaves the
            // recorded version unchanged.
            if (ComponentsRequiredLtsrVersionDictionary.ContainsKey(componentType) == false)
            {
                ComponentsRequiredLtsrVersionDictionary.Add(componentType, version);
            }
        }

        private string ParseRuleSetVersion(string version)
        {
            // The anchored pattern allows at most one match. Its group holds the version without
            // the surrounding whitespace, so " 2.0 " returns "2.0".
            MatchCollection matches = mRuleSetVersionRegex.Matches(version);
            // Anything other than one full match, e.g. "2", "2.0.1" or "v2.0", falls through to
            // the ArgumentException below.
            if (matches.Count == 1)
            {
                Match m = matches[0];
                if (m.Success && m.Captures.Count == 1)
                {
                    return m.Groups[1].Value;
                }
            }

            throw new ArgumentException(string.Format(LTSRAssistant.Messages.Message.Exception_BadArgument, "string", version));
        }

        /// <summary>
        /// Returns null for an empty exclude element. Otherwise System.Version's constructor parses
        /// the CtxVersion.ParseVersionString result and throws if it is not a valid version string.
        /// </summary>
        private static Version GetVersionFromElement(XElement versionElement)
        {
            var versionString = versionElement.Value;
            if (String.IsNullOrEmpty(versionString))
            {
                return null;
            }
            else
            {
                return new Version(CtxVersion.ParseVersionString(versionString));
            }
        }

        /// <summary>
        /// Lowercases with the current culture, the same way OSVersionComplianceRule.Apply
        /// lowercases the instance OS name before comparing, so both sides match.
        /// </summary>
        private static string GetStringFromElement(XElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(@"element");
            }

            return element.Value.ToLower();
        }
    }

    /// <summary>
    /// Class with <see cref="ComponentType"/>, the rules mandated for the component and a description of the rule applied for the component
    /// </summary>
    public class ComponentRuleParams
    {
        // Public property and members

        /// <summary>
        /// Gets the <see cref="ComponentType"/> of the rule target.
        /// </summary>
        /// <value>The <see cref="ComponentType"/> of the rule target.</value>
        public ComponentType ComponentID;

        /// <summary>
        /// Gets the description of the rule.
        /// </summary>
        /// <value>The description of the rule.</value>
        public string Description;

        /// <summary>
        /// Gets the rules array.
        /// </summary>
        /// <value>The rules array.</value>
        public string[] RulesArray;
    }
}
