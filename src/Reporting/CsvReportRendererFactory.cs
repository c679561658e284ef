/*
 * Builds CSV renderers on demand from a report reader and a parameter dictionary captured once at
 * construction.
 */
#region Imports

using System.Collections.Generic;
using System.Xml;

#endregion

namespace Obrotro.LTSRAssistant.Reporting
{
    public class CsvReportRendererFactory : IReportRendererFactory
    {
        #region Private Members

        private XmlReader mComplianceReportXmlReader;
        private Dictionary<string, string> mParameters;

        #endregion

        #region Constructor

        public CsvReportRendererFactory(XmlReader complianceReportXmlReader, Dictionary<string, string> parameters)
        {
            mComplianceReportXmlReader = complianceReportXmlReader;
            mParameters = parameters;
        }

        #endregion

        #region IReportRendererFactory Members

        /// <summary>
        /// Every renderer gets the same reader and dictionary objects, so a renderer created later
        /// reads the report from where an earlier one stopped.
        /// </summary>
        public IReportRenderer Create()
        {
            return new CsvReportRenderer(mComplianceReportXmlReader, mParameters);
        }

        #endregion
    }
}
