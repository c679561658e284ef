/*
 * Defines the XML shape of a pin-set file for XmlSerializer: a pinset root with a
 * pinnedCertificates list of certificate elements, each holding a hash with algorithm and value
 * child elements.
 */
using System;
using System.Xml.Serialization;

namespace Obrotro.LTSRAssistant.Crypto.CertificatePinning.SerializedObjects
{
    [XmlRoot(ElementName="pinset")]
    public sealed class SerializedCertificatePinSet
    {
        [XmlArray(ElementName="pinnedCertificates")]
        [XmlArrayItem(ElementName="certificate")]
        public Certificate[] Pinset { get; set; }
    }

    public sealed class Certificate
    {
        [XmlElement(ElementName="hash")]
        public Hash Hash { get; set; }
    }
    public sealed class Hash
    {
        [XmlElement(ElementName="algorithm")]
        public String AlgorithmName { get; set; }

        [XmlElement(ElementName="value")]
        public String HashValue { get; set; }
    }
}
