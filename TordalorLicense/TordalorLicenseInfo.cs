using System;
using System.Collections.Generic;
using System.Xml;

namespace TordalorLicense
{
    /// <summary>
    /// The parameters of a license XML: each licenseParam element with its name, description and
    /// value attributes, e.g. &lt;licenseParam name="maxUsers" description="Maximum users" value="10"/&gt;.
    /// </summary>
    public class TordalorLicenseInfo
    {
        public class LicenseParam
        {
            public string Name;
            public string Description;
            public string Value;
        }

        public LicenseParam[] LicenseParams { get; private set; }

        public TordalorLicenseInfo(string licenseXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(licenseXml);

            List<LicenseParam> licenseParams = new List<LicenseParam>();
            foreach (XmlElement element in doc.GetElementsByTagName("licenseParam"))
            {
                licenseParams.Add(new LicenseParam()
                {
                    Name = element.GetAttribute("name"),
                    Description = element.GetAttribute("description"),
                    Value = element.GetAttribute("value")
                });
            }
            LicenseParams = licenseParams.ToArray();
        }
    }
}
