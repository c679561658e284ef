/*
 * Wraps an XML string so that independent readers over it can be created repeatedly.
 */
#region Imports

using System.IO;
using System.Xml;
using Obrotro.LTSRAssistant.BusinessLogic;

#endregion

namespace Obrotro.LTSRAssistant.Utilities
{
    public class XmlStringReaderFactory : IXmlReaderFactory
    {
        #region Private Fields

        private readonly string mXmlDocument;

        #endregion

        #region Constructor

        public XmlStringReaderFactory(string xmlDocument)
        {
            mXmlDocument = xmlDocument;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Each call returns a new reader over the stored string, which is why the renderers can
        /// read the schema again on every Render call.
        /// </summary>
        public XmlReader Create()
        {
            return XmlReader.Create(new StringReader(mXmlDocument));
        }

        #endregion
    }
}
