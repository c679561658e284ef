using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Obrotro.LTSRAssistant.Messages;
using Obrotro.LTSRAssistant.Utilities;

namespace Obrotro.LTSRAssistant.ComplianceValidation
{

    /// <summary>
    /// Builds validators from one rule set in the compliance rules XML. The parsed configuration is
    /// owned by the factory, and the validator it creates is cached and shared.
    /// </summary>
    public class ValidationEngineFactory
    {
        private ValidationEngineFactory(XmlReader xmlReader)
        {
            mComplianceRulesConfiguration = ComplianceRulesConfiguration.Load(xmlReader);
        }

        private ValidationEngineFactory(ComplianceRulesConfiguration complianceRulesConfiguration)
        {
            mComplianceRulesConfiguration = complianceRulesConfiguration;
        }

        /// <summary>
        /// Loads the ValidationEngineFactory from an input file.
        /// </summary>
        /// <param name="xmlReader">An instance of an object implementing the XmlReader interface.</param>
        /// <param name="ruleSetVersion">Expected Rule Set Version</param>
        /// <returns>
        /// Returns a new ValidationEngineFactory created with settings from the input file.
        /// </returns>
        public static ValidationEngineFactory Load(XmlReader xmlReader, string ruleSetVersion)
        {
            Logger.TraceEntryExit(MethodInfo.GetCurrentMethod().Name, "Entry");
            ValidationEngineFactory factory = null;
            if (xmlReader != null)
            {
                try
                {
                    // The reader is disposed here, so callers must not reuse it after Load returns
                    // or throws.
                    using (xmlReader)
                    {
                        var doc = XDocument.Load(xmlReader);
                        // Every ruleSet element must carry a version attribute; one without it
                        // makes Value throw a NullReferenceException, which the catch below logs
                        // and rethrows.
                        var ruleSetElements = from c in doc.Descendants("ruleSet") where c.Attribute("version").Value == ruleSetVersion select c;
                        // Zero matches and duplicate matches are both treated as not found, so a
                        // file that repeats a version yields null rather than picking one.
                        if (ruleSetElements.Count() != 1) {
                            Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, "Compliance rule set with version {0} not found", ruleSetVersion);
                            return null;
                        }
                        factory = new ValidationEngineFactory(ComplianceRulesConfiguration.Load(ruleSetElements.ElementAt(0).CreateReader()));
                    }
                }
                catch (Exception exception)
                {
                    Logger.TraceException(MethodInfo.GetCurrentMethod().Name, exception, true, false);
                    throw;
                }
            }
            else
            {
                Logger.TraceErr(MethodInfo.GetCurrentMethod().Name, "Rules Xml parameter can not be null.");
                // A null reader is reported as an IOException, while a missing version returns
                // null; callers need to handle both outcomes.
                throw new IOException(String.Format(Message.Exception_ComplianceRuleSetFailedLoad, ruleSetVersion));
            }

            return factory;
        }

        /// <summary>
        /// Creates a Validator object.
        /// </summary>
        /// <returns>
        /// Returns a new Validator created based on the compliance rules configuration.
        /// </returns>
        public Validator CreateValidator()
        {
            Logger.TraceEntryExit(MethodInfo.GetCurrentMethod().Name, "Entry");

            // Repeated calls return the same Validator instance, so every engine from this factory
            // shares it.
            if (mValidator != null)
            {
                return mValidator;
            }

            // With an empty rule list no validator is created, and this returns null; later calls
            // retry because nothing was cached.
            if (mComplianceRulesConfiguration.ComplianceRuleList.Count != 0)
            {
                mValidator = new Validator(mComplianceRulesConfiguration.ComplianceRuleList);
            }

            return mValidator;
        }

        /// <summary>
        /// Creates a ValidationEngine object.
        /// </summary>
        /// <returns>
        /// Returns a new ValidationEngine created based on the compliance rules configuration.
        /// </returns>
        public ValidationEngine CreateValidationEngine()
        {
            Logger.TraceEntryExit(MethodInfo.GetCurrentMethod().Name, "Entry");

            ValidationEngine engine = null;
            // With no component rule parameters this returns null. If the rule list is empty, the
            // engine is built with a null validator.
            if (mComplianceRulesConfiguration.ComponentRuleParamsList.Count != 0)
            {
                // Create a validator if it does not exist.
                if (mValidator == null)
                {
                    CreateValidator();
                }
                engine = new ValidationEngine(mValidator, mComplianceRulesConfiguration);
            }

            return engine;
        }

        #region Private Members

        private Validator mValidator;
        private ComplianceRulesConfiguration mComplianceRulesConfiguration;

        #endregion
    }
}
