// Stand-in for the web admin's HTTP API that Tordalor calls at adminApiUrl (default
// http://localhost:5558/tordalor-admin-api/): userCount, getConfiguration and userInfo, answered
// from a data file (see AdminApi.xml) as <rsp stat="ok|fail">, with the data file's Basic auth.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using HttpUtils;

namespace AdminApi
{
    [XmlRoot("rsp", Namespace = null, IsNullable = false)]
    public class AdminApiResponse : Response
    {
        [XmlAnyElement] public XmlElement[] Elements;
    }

    public class AdminApiServer
    {
        private readonly string _dataFile;
        private readonly XmlResponder _responder;

        /// <summary>The data file is read again on each request, so edits apply at once.</summary>
        public AdminApiServer(string listenUrl, string dataFile)
        {
            _dataFile = dataFile;
            XmlElement root = LoadData();
            _responder = new XmlResponder(listenUrl, root.GetAttribute("user"), root.GetAttribute("password"), "method");
            _responder.AddApiHandler("userCount", UserCount);
            _responder.AddApiHandler("getConfiguration", GetConfiguration);
            _responder.AddApiHandler("userInfo", UserInfo);
        }

        public void Start() { _responder.Start(); }
        public void Stop() { _responder.Stop(); }

        private XmlElement LoadData()
        {
            var doc = new XmlDocument();
            doc.Load(_dataFile);
            return doc.DocumentElement;
        }

        private static IEnumerable<XmlElement> Children(XmlNode node, string name)
        {
            return node == null ? Enumerable.Empty<XmlElement>()
                : node.ChildNodes.OfType<XmlElement>().Where(e => name == null || e.Name == name);
        }

        private static Response Ok(params XmlElement[] elements)
        {
            return new AdminApiResponse { Status = ResponseStatus.OK, Elements = elements };
        }

        private static void Print(string method, NameValueCollection query)
        {
            Console.WriteLine("{0} {1}", method, string.Join(" ", query.AllKeys.Where(k => k != "method").Select(k => k + "=" + query[k])));
        }

        private Response UserCount(NameValueCollection query)
        {
            Print("userCount", query);
            XmlElement root = LoadData();
            XmlElement count = root.OwnerDocument.CreateElement("userCount");
            count.SetAttribute("total", Children(root, "user").Count().ToString());
            return Ok(count);
        }

        /// <summary>Each element of &lt;configuration&gt; is one section, its attributes the values.</summary>
        private Response GetConfiguration(NameValueCollection query)
        {
            Print("getConfiguration", query);
            return Ok(Children(LoadData()["configuration"], null).ToArray());
        }

        private Response UserInfo(NameValueCollection query)
        {
            Print("userInfo", query);
            string name = HttpHandler.GetSingleVal(query, "user");
            XmlElement user = Children(LoadData(), "user").FirstOrDefault(u => u.GetAttribute("name") == name);
            if (user == null)
            {
                return XmlResponder.GetErrResponseFormat(1001, "User '{0}' not found", name);
            }
            string authUser = HttpHandler.GetSingleValOrDefault(query, "auth-user", name);
            string realm = HttpHandler.GetSingleValOrDefault(query, "auth-realm", HttpHandler.GetSingleVal(query, "domain"));
            XmlElement info = user.OwnerDocument.CreateElement("userInfo");
            info.SetAttribute("a1-hash", Md5Hex(authUser + ":" + realm + ":" + user.GetAttribute("password")));
            foreach (XmlAttribute attribute in user.Attributes)
            {
                if (attribute.Name != "name" && attribute.Name != "password")
                {
                    info.SetAttribute(attribute.Name, attribute.Value);
                }
            }
            return Ok(info);
        }

        public static string Md5Hex(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
