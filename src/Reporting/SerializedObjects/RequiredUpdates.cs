namespace Obrotro.LTSRAssistant.Reporting.SerializedObjects
{
    using System.Diagnostics;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public sealed class RequiredUpdates
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("update", Form = System.Xml.Schema.XmlSchemaForm.Unqualified,
            DataType = "normalizedString")]
        public string[] update;
    }
}
