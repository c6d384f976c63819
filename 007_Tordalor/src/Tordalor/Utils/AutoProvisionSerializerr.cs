/*
 * Saves auto-provisioned endpoint settings to an XML file next to the running assembly and loads
 * them back. AutoProvisionedSettings holds the endpoint settings, listen port and certificate
 * serial number string, and it cannot be changed after construction. The endpoint settings object
 * is not written to XML directly. Instead, SerializedAutoProvisionedSettings and
 * SerializedApplicationEndpointSettings copy its values into plain public members on the way out
 * (Init) and build a new settings object from them on the way back (GetAutoProvisionedSettings,
 * GetApplicationEndpointSettings). AutoProvisionSerializer.Save runs Init and writes the XML, and
 * Load reads it and runs the rebuild, so any value Init does not copy, such as OutboundProxy, is
 * gone after a round trip.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Tordalor.Utils
{
    /// <summary>
    /// Auto provisioned settings for Tordalor Endpoint.
    /// </summary>
    public class AutoProvisionedSettings
    {
        /// <summary>
        /// Auto ctor for tests and inner using.
        /// </summary>
        public AutoProvisionedSettings(ApplicationEndpointSettings applicationEndpointSettings, int listenPort, string certSerialNumberString)
        {
            // Values are stored as given, with no checks; the private setters keep them fixed
            // after construction.
            AppEndpointSettings = applicationEndpointSettings;
            ListenPort = listenPort;
            CertificateSerialNumberString = certSerialNumberString;
        }
        public ApplicationEndpointSettings AppEndpointSettings { get; private set; }
        public int ListenPort { get; private set; }
        public string CertificateSerialNumberString { get; private set; }
    }

    /// <summary>
    /// Serializable Class  for Tordalor auto provisioned endpoint data.
    /// </summary>
    [Serializable]
    public class SerializedAutoProvisionedSettings
    {
        /// <summary>
        /// Init serialized auto provisioned settings.
        /// </summary>
        public void Init(AutoProvisionedSettings autoProvisionedSettings)
        {
            // A new endpoint copy is made on every Init, so calling it again replaces the earlier
            // values rather than merging them.
            SerializedAppEndpointSettings = new SerializedApplicationEndpointSettings();
            SerializedAppEndpointSettings.Init(autoProvisionedSettings.AppEndpointSettings);
            ListenPort = autoProvisionedSettings.ListenPort;
            CertificateSerialNumberString = autoProvisionedSettings.CertificateSerialNumberString;
        }
        /// <summary>
        /// Returns real AutoProvisionedSettings.
        /// </summary>
        public AutoProvisionedSettings GetAutoProvisionedSettings()
        {
            // Breakdown to components:
            var appEndpointSettings = SerializedAppEndpointSettings.GetApplicationEndpointSettings();

            // The listen port and serial number string are passed through unchanged; only the
            // endpoint settings are rebuilt.
            var autoProvisionedSettings = new AutoProvisionedSettings(appEndpointSettings, ListenPort, CertificateSerialNumberString);

            return autoProvisionedSettings;
        }
        /// <summary>
        /// Serialized autoProvisioned app endpoint settings.
        /// </summary>
        public SerializedApplicationEndpointSettings SerializedAppEndpointSettings;
        /// <summary>
        /// XmlSerializer writes these public fields, and the nested endpoint field above, as
        /// elements named after them. If a field is renamed, a file written before the rename loads
        /// that value as the type default.
        /// </summary>
        public int ListenPort;
        public string CertificateSerialNumberString;
    }

    [Serializable]
    /// <summary>
    /// Serializable Class  for Lync app endpoint data.
    /// </summary>
    public class SerializedApplicationEndpointSettings
    {
        /// <summary>
        /// Mirrors the ApplicationEndpointSettings members that Init copies. Each one needs a
        /// public getter and setter for XmlSerializer to write it and read it back.
        /// </summary>
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string OwnerUri { get; set; }
        public EndpointSubtype EndpointSubtype { get; set; }
        public EndpointType EndpointType { get; set; }
        public string EndpointUserAgent { get; set; }
        /// <summary>
        /// Nullable, so a null from the source settings stays null through the copy instead of
        /// becoming false.
        /// </summary>
        public bool? IsOutsideCorporateNetwork { get; set; }
        public int MaxRegisterRetries { get; set; }
        public bool PresenceBasedScreeningDisabled { get; set; }
        public bool PublishingQoeMetricsDisabled { get; set; }
        public string RegisterMethods { get; set; }
        /// <summary>
        /// Holds only media type strings, and stays null when the source list was empty.
        /// </summary>
        public string[] SupportedMimeParts { get; set; }
        public bool AutomaticPresencePublicationEnabled { get; set; }
        public bool IsDefaultRoutingEndpoint { get; set; }
        /// <summary>
        /// The media edge service is kept as a host and a port, and the connection context is
        /// rebuilt from them. The host stays null when the source had no service, which is how
        /// GetApplicationEndpointSettings knows to leave that service unset.
        /// </summary>
        public string MediaEdgeAuthenticationServiceHost { get; set; }
        public int MediaEdgeAuthenticationServicePort { get; set; }
        public string OwnerPhoneUri { get; set; }
        public bool ProvisioningDataQueryDisabled { get; set; }
        public string ProxyCertificateSubject { get; set; }
        public bool UseRegistration { get; set; }

        /// <summary>
        /// Default ctor.
        /// </summary>
        public SerializedApplicationEndpointSettings()
        {
        }

        /// <summary>
        /// Copies the listed values out of live settings. Endpoint type and subtype are copied here
        /// so that SetEndpointType can apply them on the way back.
        /// </summary>
        public void Init(ApplicationEndpointSettings autoProvisionedSettings)
        {
            ProxyHost = autoProvisionedSettings.ProxyHost;
            ProxyPort = autoProvisionedSettings.ProxyPort;
            OwnerUri = autoProvisionedSettings.OwnerUri;
            EndpointSubtype = autoProvisionedSettings.EndpointSubtype;
            EndpointType = autoProvisionedSettings.EndpointType;
            EndpointUserAgent = autoProvisionedSettings.EndpointUserAgent;
            IsOutsideCorporateNetwork = autoProvisionedSettings.IsOutsideCorporateNetwork;
            MaxRegisterRetries = autoProvisionedSettings.MaxRegisterRetries;
            //OutboundProxy omitted on purpose
            PresenceBasedScreeningDisabled = autoProvisionedSettings.PresenceBasedScreeningDisabled;
            PublishingQoeMetricsDisabled = autoProvisionedSettings.PublishingQoeMetricsDisabled;
            RegisterMethods = autoProvisionedSettings.RegisterMethods;

            // Supported mime parts.
            List<string> mimePartsList = new List<string>();
            // Only the MediaType of each ContentType is kept, so parameters are dropped: a part of
            // "text/plain; charset=utf-8" is saved as "text/plain".
            foreach (var supportedMime in autoProvisionedSettings.SupportedMimePartContentTypes)
            {
                mimePartsList.Add(supportedMime.MediaType);
            }
            // An empty source list leaves SupportedMimeParts null, and the rebuild then leaves the
            // new settings' list at its default.
            if (mimePartsList.Count > 0)
            {
                SupportedMimeParts = mimePartsList.ToArray();
            }

            AutomaticPresencePublicationEnabled = autoProvisionedSettings.AutomaticPresencePublicationEnabled;
            IsDefaultRoutingEndpoint = autoProvisionedSettings.IsDefaultRoutingEndpoint;
            if (autoProvisionedSettings.MediaEdgeAuthenticationService != null)
            {
                MediaEdgeAuthenticationServiceHost = autoProvisionedSettings.MediaEdgeAuthenticationService.Host;
                MediaEdgeAuthenticationServicePort = autoProvisionedSettings.MediaEdgeAuthenticationService.Port;
            }
            OwnerPhoneUri = autoProvisionedSettings.OwnerPhoneUri;
            ProvisioningDataQueryDisabled = autoProvisionedSettings.ProvisioningDataQueryDisabled;
            ProxyCertificateSubject = autoProvisionedSettings.ProxyCertificateSubject;
            UseRegistration = autoProvisionedSettings.UseRegistration;
        }
        /// <summary>
        /// Returns real  ApplicationEndpointSettings from the serialized one.
        /// </summary>
        public ApplicationEndpointSettings GetApplicationEndpointSettings()
        {
            // Builds a new ApplicationEndpointSettings from the owner URI, proxy host and proxy
            // port through its constructor, then assigns the other properties. Endpoint type and
            // subtype are applied last, through SetEndpointType.
            ApplicationEndpointSettings autoProvisionedSettings = new ApplicationEndpointSettings(OwnerUri,
                        ProxyHost, ProxyPort);
            autoProvisionedSettings.EndpointUserAgent = EndpointUserAgent;
            autoProvisionedSettings.IsOutsideCorporateNetwork = IsOutsideCorporateNetwork;
            autoProvisionedSettings.MaxRegisterRetries = MaxRegisterRetries;
            //OutboundProxy omitted on purpose
            autoProvisionedSettings.PresenceBasedScreeningDisabled = PresenceBasedScreeningDisabled;
            autoProvisionedSettings.PublishingQoeMetricsDisabled = PublishingQoeMetricsDisabled;
            autoProvisionedSettings.RegisterMethods = RegisterMethods;
            // Supported mime parts.
            if (SupportedMimeParts != null)
            {
                List<ContentType> mimePartsList = new List<ContentType>();
                foreach (var mimePart in SupportedMimeParts)
                {
                    // Each saved media type string is parsed back into a ContentType; a malformed
                    // string makes that constructor throw, and the exception reaches the caller of
                    // Load.
                    mimePartsList.Add(new ContentType(mimePart));
                }
                autoProvisionedSettings.SupportedMimePartContentTypes = mimePartsList;
            }

            autoProvisionedSettings.AutomaticPresencePublicationEnabled = AutomaticPresencePublicationEnabled;
            autoProvisionedSettings.IsDefaultRoutingEndpoint = IsDefaultRoutingEndpoint;
            // A null host means no service was saved, so the service is left unset; the port is
            // used only together with a host.
            if (MediaEdgeAuthenticationServiceHost != null)
            {
                autoProvisionedSettings.MediaEdgeAuthenticationService =
                    new Microsoft.Rtc.Signaling.ConnectionContext(MediaEdgeAuthenticationServiceHost, MediaEdgeAuthenticationServicePort);
            }
            autoProvisionedSettings.OwnerPhoneUri = OwnerPhoneUri;
            autoProvisionedSettings.ProvisioningDataQueryDisabled = ProvisioningDataQueryDisabled;
            autoProvisionedSettings.ProxyCertificateSubject = ProxyCertificateSubject;
            autoProvisionedSettings.UseRegistration = UseRegistration;

            autoProvisionedSettings.SetEndpointType(EndpointType, EndpointSubtype);
            return autoProvisionedSettings;
        }
    }

    /// <summary>
    /// Class serializes AutoProvisionedSettings.
    /// </summary>
    class AutoProvisionSerializer
    {
        /// <summary>
        /// File name to save.
        /// </summary>
        private const string _fileName = "autoProvisionedSettings.xml";

        /// <summary>
        /// Create full path for serialized autoProvisionedSettings
        /// </summary>
        private static string GetFileName()
        {
            // The path is the executing assembly's folder plus the fixed file name, so it does not
            // depend on the current working directory.
            var fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _fileName);
            return fileName;
        }

        /// <summary>
        /// This function Serializes the AutoProvisionedSettings to a file beside the executing assembly.
        /// </summary>
        public static void Save(AutoProvisionedSettings autoProvisionedSettings)
        {
            // Serialize to XML and then to disk
            var serializedAutoProvisionedSettings = new SerializedAutoProvisionedSettings();
            // Init reads the nested AppEndpointSettings, so the argument must carry endpoint
            // settings.
            serializedAutoProvisionedSettings.Init(autoProvisionedSettings);
            // An empty prefix mapped to an empty namespace stops XmlSerializer from adding its
            // default xsi and xsd namespace declarations to the root element.
            var xmlNS = new XmlSerializerNamespaces();
            // Add empty namespace
            xmlNS.Add("", "");
            // Creates writer
            var settings = new XmlWriterSettings();
            // UTF-8 with no byte order mark, indented so the file can be read by hand.
            settings.Encoding = new UTF8Encoding(false);
            settings.Indent = true;
            // FileMode.Create overwrites an existing file, so each Save fully replaces the
            // previous settings.
            using (System.IO.FileStream stream = new System.IO.FileStream(GetFileName(), System.IO.FileMode.Create))
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(serializedAutoProvisionedSettings.GetType());
                    serializer.Serialize(writer, serializedAutoProvisionedSettings, xmlNS);
                    writer.Close();
                }
            }
        }
        /// <summary>
        ///  This function Deserializes the AutoProvisionedSettings from the saved file.
        /// </summary>
        public static AutoProvisionedSettings Load()
        {
            SerializedAutoProvisionedSettings serializedAutoProvisionedSettings = null;
            // FileMode.Open throws FileNotFoundException when no file has been saved yet. Load
            // does not catch it, so callers get the exception rather than null.
            using (System.IO.FileStream stream = new System.IO.FileStream(GetFileName(), System.IO.FileMode.Open))
            {
                // Read from file and deserialize
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SerializedAutoProvisionedSettings));
                    // XmlSerializer throws InvalidOperationException on malformed XML, and Load
                    // does not catch that either.
                    serializedAutoProvisionedSettings = (SerializedAutoProvisionedSettings)serializer.Deserialize(reader);
                    reader.Close();
                }
            }
            if (serializedAutoProvisionedSettings == null)
            {
                return null;
            }
            return serializedAutoProvisionedSettings.GetAutoProvisionedSettings();
        }
    }
}
