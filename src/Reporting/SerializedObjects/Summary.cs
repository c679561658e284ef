#pragma warning disable 1591

namespace Obrotro.LTSRAssistant.Reporting.SerializedObjects {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public sealed class Summary {
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "ltsrVersion")]
        public string ltsrVersion;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("createdOn", DataType="normalizedString")]
        public string createdOn;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "normalizedString", AttributeName = "requestedBy")]
        public string requestedBy;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("siteName", DataType="normalizedString")]
        public string siteName;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("complianceStatus")]
        public ComplianceStatusType complianceStatus;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("totalMachines", DataType="normalizedString")]
        public string totalMachines;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("nonCompliantMachines", DataType="normalizedString")]
        public string nonCompliantMachines;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("compliantMachines", DataType="normalizedString")]
        public string compliantMachines;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("unvalidatedMachines", DataType="normalizedString")]
        public string unvalidatedMachines;
    }
}

#pragma warning restore 1591
