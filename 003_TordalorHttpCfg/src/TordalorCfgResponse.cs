/*
 * Root "rsp" element of every reply. It extends HttpUtils.Response with one optional child per
 * kind of request: ping, directory search results, service statuses, run results, app details,
 * paths, license info and version info. XmlSerializer leaves out any field that is null, so a
 * reply carries only what its handler filled in.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace TordalorHttpCfg
{
    [Serializable]
    [XmlRoot("rsp", Namespace = null, IsNullable = false)]
    public class TordalorCfgResponse : HttpUtils.Response
    {
        [XmlElement("ping", Form = XmlSchemaForm.Unqualified)]
        public Ping Ping;

        [XmlElement("adEntries", Form = XmlSchemaForm.Unqualified)]
        public ActiveDirectoryEntries AdResults;

        [XmlArray("servicesStatus", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("serviceStatus", Form = XmlSchemaForm.Unqualified)]
        public ServiceStatus[] serviceStatusList;

        [XmlElement("runFile", Form = XmlSchemaForm.Unqualified)]
        public RunResult RunResult;

        [XmlElement("appDetails", Form = XmlSchemaForm.Unqualified)]
        public AppDetails AppDetails;

        /// <summary>
        /// Written under the element name TordalorSwitchPaths rather than the field name.
        /// </summary>
        [XmlElement("TordalorSwitchPaths", Form = XmlSchemaForm.Unqualified)]
        public FsPaths FsPaths;

        [XmlElement("haspLicenseInfo", Form = XmlSchemaForm.Unqualified)]
        public HaspLicenseInfo HaspLicenseInfo;

        [XmlElement("systemVersionInfo", Form = XmlSchemaForm.Unqualified)]
        public SystemVersionInfo SystemVersionInfo;
    }
}
