using System.Xml.Serialization;

namespace Tordalor.HttpApi
{
    public enum OperationFunc
    {
        None = 0,
        EstablishAndTerminate = 1,
        EstablishIncomingCallTerminate = 2,
        EstablishOutgoingCallTerminate = 3,
        Terminate = 4
    }

    /// <summary>
    /// The XmlEnum names set the serialized text. Note that velviVio serializes as VelviVio.
    /// </summary>
    public enum TordalorSystemType
    {
        [XmlEnum("unknown")]
        Unknown = 0,

        [XmlEnum("TordalorOcs2007R2")]
        TordalorOcs2007R2 = 1,

        [XmlEnum("VelviVio")]
        velviVio = 2
    }
}
