namespace Tordalor.Ice.Serialization
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/2006/09/sip/mrasp", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        directIPAddress,

        hostName,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/2006/09/sip/mrasp")]
    public enum locationType
    {
        intranet,

        internet,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/2006/09/sip/mrasp")]
    public enum reasonPhraseType
    {
        OK,

        [System.Xml.Serialization.XmlEnumAttribute("Request Malformed")]
        RequestMalformed,

        [System.Xml.Serialization.XmlEnumAttribute("Request Too Large")]
        RequestTooLarge,

        [System.Xml.Serialization.XmlEnumAttribute("Not Supported")]
        NotSupported,

        [System.Xml.Serialization.XmlEnumAttribute("Server Busy")]
        ServerBusy,

        [System.Xml.Serialization.XmlEnumAttribute("Time Out")]
        TimeOut,

        Forbidden,

        [System.Xml.Serialization.XmlEnumAttribute("Internal Server Error")]
        InternalServerError,

        [System.Xml.Serialization.XmlEnumAttribute("Other Failure")]
        OtherFailure,

        [System.Xml.Serialization.XmlEnumAttribute("Version Mismatch")]
        VersionMismatch,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.microsoft.com/2006/09/sip/mrasp")]
    public enum routeType
    {
        loadbalanced,

        directip,
    }
}
