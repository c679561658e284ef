using System.Xml;

namespace Obrotro.LTSRAssistant.BusinessLogic
{
    /// <summary>
    /// Defines a factory "interface" that all other XML Factory types must implement with factory methods that
    /// create instances of the updated xml reader objects based on the version path provided.
    /// </summary>
    public interface IXmlReaderFactory
    {
        /// <summary>
        /// Each call returns a new reader, and the caller is responsible for disposing it.
        /// </summary>
        XmlReader Create();
    }
}
