/*
 * Produces HTML renderers that all read from one compliance report XML reader, fixed when the
 * factory is built.
 */
#region Imports

using System.Xml;

#endregion

namespace Obrotro.LTSRAssistant.Reporting
{
    public class HtmlReportRendererFactory : IReportRendererFactory
    {
        #region Private Members

        private XmlReader mComplianceReportXmlReader;

        #endregion

        #region Constructor

        public HtmlReportRendererFactory(XmlReader complianceReportXmlReader)
        {
            mComplianceReportXmlReader = complianceReportXmlReader;
        }

        #endregion

        #region IReportRendererFactory Members

        /// <summary>
        /// Renderers share that single forward-only reader, so one made after another has rendered
        /// reads the remaining content.
        /// </summary>
        public IReportRenderer Create()
        {
            return new HtmlReportRenderer(mComplianceReportXmlReader);
        }

        #endregion
    }
}
