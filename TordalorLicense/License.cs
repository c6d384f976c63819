using System;
using System.Text;
using Aladdin.HASP;

namespace TordalorLicense
{
    /// <summary>
    /// The TORDALOR license on the HASP key: a session on the license feature, whose read-only
    /// memory holds the license XML. Every refused HASP call throws a TordalorLicenseException
    /// naming the status.
    /// </summary>
    public class License
    {
        const string _vendorCode = "YOUR_VENDOR_CODE";

        const int _licenseFeatureId = 2;

        const string _defaultScope = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><haspscope/>";

        const string _licenseInfoFormat = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" +
            "<haspformat root=\"hasp_info\">" +
            "  <feature>" +
            "    <attribute name=\"id\" />" +
            "    <element name=\"license\" />" +
            "    <hasp>" +
            "      <attribute name=\"id\" />" +
            "      <attribute name=\"type\" />" +
            "    </hasp>" +
            "  </feature>" +
            "</haspformat>";

        Hasp _hasp;

        public License()
        {
            _hasp = new Hasp(HaspFeature.FromFeature(_licenseFeatureId));
        }

        public void Login()
        {
            Check(_hasp.Login(_vendorCode, _defaultScope), "login");
        }

        public void Logout()
        {
            if (_hasp.IsLoggedIn())
            {
                Check(_hasp.Logout(), "logout");
            }
        }

        /// <summary>
        /// Closes the session and opens a new one, so a license that expired or a key that was
        /// removed since the last login is found out.
        /// </summary>
        public void ReLogin()
        {
            Logout();
            Login();
        }

        /// <summary>
        /// Closes the session without reporting errors, before the license is initialized anew.
        /// </summary>
        public void CleanLicense()
        {
            if (_hasp.IsLoggedIn())
            {
                _hasp.Logout();
            }
        }

        public string GetLicenseXml()
        {
            HaspFile file = _hasp.GetFile(HaspFileId.ReadOnly);
            int size = 0;
            Check(file.FileSize(ref size), "license file size");

            byte[] buffer = new byte[size];
            Check(file.Read(buffer, 0, buffer.Length), "license file read");

            return Encoding.UTF8.GetString(buffer).TrimEnd('\0');
        }

        public string GetLicenseSessionKeyInfo()
        {
            return GetSessionInfo(Hasp.KeyInfo);
        }

        public string GetLicenseSessionSessionInfo()
        {
            return GetSessionInfo(Hasp.SessionInfo);
        }

        public string GetLicenseSessionUpdateInfo()
        {
            return GetSessionInfo(Hasp.UpdateInfo);
        }

        /// <summary>
        /// The features and licenses of every HASP key this machine sees, as the key's XML.
        /// </summary>
        public static string GetHaspLicenseInfo()
        {
            string info = null;
            Check(Hasp.GetInfo(_defaultScope, _licenseInfoFormat, _vendorCode, ref info), "license info");
            return info;
        }

        string GetSessionInfo(string format)
        {
            string info = null;
            Check(_hasp.GetSessionInfo(format, ref info), "session info");
            return info;
        }

        static void Check(HaspStatus status, string operation)
        {
            if (status != HaspStatus.StatusOk)
            {
                throw new TordalorLicenseException(String.Format("HASP {0} failed: {1}", operation, status));
            }
        }
    }
}
