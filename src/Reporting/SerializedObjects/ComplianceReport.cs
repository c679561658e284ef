#pragma warning disable 1591

namespace Obrotro.LTSRAssistant.Reporting.SerializedObjects {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("complianceReportXml", Namespace="", IsNullable=false)]
    public sealed class ComplianceReport {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("summary")]
        public Summary summary;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("productsSummary")]
        public ProductsSummary productsSummary;
        
        /// <remarks/>
        public ComponentDefinitions componentDefinitions;
        
        /// <remarks/>
        public ReportLinks reportLinks;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("nonCompliantMachine", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=false)]
        public NonCompliantMachinesNonCompliantMachine[] nonCompliantMachines;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("compliantMachine", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=false)]
        public CompliantMachinesCompliantMachine[] compliantMachines;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("unvalidatedMachine", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=false)]
        public UnvalidatedMachinesUnvalidatedMachine[] unvalidatedMachines;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("package", IsNullable=false)]
        public Package[] packages;
    }
}

#pragma warning restore 1591
