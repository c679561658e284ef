/*
 * Produces renderers that take the compliance report object itself, not an XML reader, along with
 * a flag that is passed through unchanged.
 */
#region Imports



#endregion

namespace Obrotro.LTSRAssistant.Reporting
{
    public class XmlReportRendererFactory : IReportRendererFactory
    {
        #region Private Members

        private EnvironmentComplianceReport mComplianceReport;
        private bool mIsStripped;
        #endregion

        #region Constructor
        /// <summary>
        /// isStripped defaults to false when omitted.
        /// </summary>
        public XmlReportRendererFactory(EnvironmentComplianceReport complianceReport, bool isStripped = false)
        {
            mComplianceReport = complianceReport;
            mIsStripped = isStripped;
        }

        #endregion

        #region IReportRendererFactory Members

        /// <summary>
        /// Each renderer receives the same report instance and the flag value stored at
        /// construction.
        /// </summary>
        public IReportRenderer Create()
        {
            return new XmlReportRenderer(mComplianceReport, mIsStripped);
        }

        #endregion
    }
}
