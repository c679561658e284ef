namespace Obrotro.LTSRAssistant.Reporting.SerializedObjects
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public sealed class ComponentSummary
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "description")]
        public string description;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "productName")]
        public string productName;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "totalMachines")]
        public string totalMachines;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "nonCompliantMachines")]
        public string nonCompliantMachines;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "compliantMachines")]
        public string compliantMachines;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "unvalidatedMachines")]
        public string unvalidatedMachines;
    }
}
