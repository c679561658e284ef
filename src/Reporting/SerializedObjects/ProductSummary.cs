namespace Obrotro.LTSRAssistant.Reporting.SerializedObjects
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public sealed class ProductSummary
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
            DataType = "normalizedString", ElementName = "csvReport")]
        public string csvReport;

        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute("updates", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlArrayItemAttribute("update",
            Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
            DataType = "normalizedString", IsNullable = false)]
        public string[] updates;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "description")]
        public string description;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString",
            AttributeName = "ltsrProductVersion")]
        public string ltsrProductVersion;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "totalMachines")]
        public string totalMachines;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString",
            AttributeName = "nonCompliantMachines")]
        public string nonCompliantMachines;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString",
            AttributeName = "compliantMachines")]
        public string compliantMachines;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString",
            AttributeName = "unvalidatedMachines")]
        public string unvalidatedMachines;
    }
}
