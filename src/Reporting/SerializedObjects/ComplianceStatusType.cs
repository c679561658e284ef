using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;


namespace Obrotro.LTSRAssistant.Reporting.SerializedObjects
{
    [GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [SerializableAttribute()]
    public enum ComplianceStatusType
    {
        /// <summary>
        /// Represents Compliant.
        /// </summary>
        Compliant = 0,

        /// <summary>
        /// Represents NonCompliant.
        /// </summary>
        NonCompliant = 1,

        /// <summary>
        /// Represents Unknown.
        /// </summary>
        Unknown = 2
    }
}
