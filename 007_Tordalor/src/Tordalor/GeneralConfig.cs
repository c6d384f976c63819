using System;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;

namespace Tordalor
{
    /// <summary>
    /// Configuration section that maps attributes of one XML element onto typed properties.
    /// Attribute names are case-sensitive and must match the ConfigurationProperty names exactly.
    /// This class does not override OnDeserializeUnrecognizedAttribute, so a misspelled attribute
    /// makes the section fail to load instead of quietly falling back to the default. Every
    /// property is optional; an absent attribute yields the DefaultValue shown on it. Setters work
    /// only on a section opened for editing through a Configuration object. The instance returned
    /// by ConfigurationManager.GetSection is read-only.
    /// </summary>
    public class GeneralConfig : ConfigurationSection
    {
        #region properties [ConfigurationProperty]

        /// <summary>
        /// Tordalor.Api.Listen.BaseUrl - The URL for the api handler. Use by the reset password utility
        /// </summary>
        [ConfigurationProperty("listenApiUrl", IsRequired = false, DefaultValue= "http://127.0.0.1:5557/spsapi/")]
        public string listenApiUrl
        {
            get { return (String)this["listenApiUrl"].ToString(); }
            set { this["listenApiUrl"] = value; }
        }
        
        /// <summary>
        /// Tordalor.Api.Listen.Username - Username for the api BaseUrl. Use this with the listen password and the listenApiUrl to create a basic http auth header
        /// </summary>
        [ConfigurationProperty("listenApiUser", IsRequired = false, DefaultValue = "Admin")]
        public string listenApiUser
        {
            get { return (String)this["listenApiUser"].ToString(); }
            set { this["listenApiUser"] = value; }
        }

        /// <summary>
        /// Tordalor.Api.Listen.Password - Password for the api BaseUrl. Use this with the listen username and the listenApiUrl to create a basic http auth header
        /// </summary>
        [ConfigurationProperty("listenApiPassword", IsRequired = false, DefaultValue = "")]
        public string listenApiPassword
        {
            get { return (String)this["listenApiPassword"].ToString(); }
            set { this["listenApiPassword"] = value; }
        }

        /// <summary>
        /// Tordalor.Api.Admin.BaseUrl - Administrative API BaseUrl.
        /// </summary>
        [ConfigurationProperty("adminApiUrl", IsRequired = false, DefaultValue = "http://localhost:5558/tordalor-admin-api/")]
        public string adminApiUrl
        {
            get { return (String)this["adminApiUrl"].ToString(); }
            set { this["adminApiUrl"] = value; }
        }

        /// <summary>
        /// Tordalor.Api.Admin.Username - Administraive API username. Use these with the password and BaseUrl to construct a basic http auth header.
        /// </summary>
        [ConfigurationProperty("adminApiUser", IsRequired = false, DefaultValue = "Admin")]
        public string adminApiUser
        {
            get { return (String)this["adminApiUser"].ToString(); }
            set { this["adminApiUser"] = value; }
        }

        /// <summary>
        /// Tordalor.Api.Admin.Password - Administraive API password. Use these with the username and BaseUrl to construct a basic http auth header.
        /// </summary>
        [ConfigurationProperty("adminApiPassword", IsRequired = false, DefaultValue = "")]
        public string adminApiPassword
        {
            get { return (String)this["adminApiPassword"].ToString(); }
            set { this["adminApiPassword"] = value; }
        }

        /// <summary>
        /// Tordalor.Log.NLog.NetworkLayout - Logging string template.
        /// </summary>
        [ConfigurationProperty("nlogNetworkLayout", IsRequired = false, DefaultValue = "${longdate} ${level} ${message} ${exception:format=Message}${newline}")]
        public string nlogNetworkLayout
        {
            get { return (String)this["nlogNetworkLayout"].ToString(); }
            set { this["nlogNetworkLayout"] = value; }
        }

        /// <summary>
        /// Tordalor.FreeSwitch.HttpUrl - Tordalor.FreeSwitch.HttpUrl set an internal URL that the Freeswitch configuration 
        /// files will use to access some TORDALOR functions.
        /// </summary>
        [ConfigurationProperty("fsHttpUrl", IsRequired = false, DefaultValue = "http://127.0.0.1:5557/fs-handler/")]
        public string fsHttpUrl
        {
            get { return (String)this["fsHttpUrl"].ToString(); }
            set { this["fsHttpUrl"] = value; }
        }

        /// <summary>
        /// Tordalor.AD.SearchRoot - Active Directory - Root of the search tree. If set to "" uses defaults
        /// </summary>
        [ConfigurationProperty("adSearchRoot", IsRequired = false, DefaultValue = "")]
        public string adSearchRoot
        {
            get { return (String)this["adSearchRoot"].ToString(); }
            set { this["adSearchRoot"] = value; }
        }

        /// <summary>
        /// Tordalor.AD.SearchScope - Active Directory - Scope of search
        /// </summary>
        [ConfigurationProperty("adSearchScope", IsRequired = false, DefaultValue = "Subtree")]
        public SearchScope adSearchScope
        {
            // The default is the string "Subtree". The SearchScope enum converter turns it into
            // the enum value when the property is defined. Values in the file go through the same
            // conversion, so they must name a SearchScope member such as Base, OneLevel or
            // Subtree.
            get { return (SearchScope)this["adSearchScope"]; }
            set { this["adSearchScope"] = value; }
        }

        /// <summary>
        /// Tordalor.AD.ClientTimeoutSecs - Active Directory - AD Client properties timeout
        /// </summary>
        [ConfigurationProperty("adClientTimeoutSecs", IsRequired = false, DefaultValue = 3)]
        [IntegerValidator(MinValue = 1, MaxValue = 10, ExcludeRange=false)]
        public int adClientTimeoutSecs
        {
            // IntegerValidator accepts 1 through 10 inclusive; ExcludeRange=false makes that range
            // the allowed set rather than the forbidden one. The default 3 is validated as well,
            // so moving the default outside 1–10 breaks the property definition itself. An
            // out-of-range value in the file is reported as a configuration error.
            get { return (int)this["adClientTimeoutSecs"]; }
            set { this["adClientTimeoutSecs"] = value; }
        }

        //
        // lib and voice media
        //

        /// <summary>
        /// Tordalor.Media.Ringback - Ring Back Tone
        /// </summary>
        [ConfigurationProperty("mediaRingback", IsRequired = false, DefaultValue = "ringback.wma")]
        public string mediaRingback
        {
            get { return (String)this["mediaRingback"].ToString(); }
            set { this["mediaRingback"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.ErrorMessage - Error Message
        /// </summary>
        [ConfigurationProperty("mediaError", IsRequired = false, DefaultValue = "error.wma")]
        public string mediaError
        {
            get { return (String)this["mediaError"].ToString(); }
            set { this["mediaError"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.OkMessage - Ok Message
        /// </summary>
        [ConfigurationProperty("mediaOk", IsRequired = false, DefaultValue = "ok.wma")]
        public string mediaOk
        {
            get { return (String)this["mediaOk"].ToString(); }
            set { this["mediaOk"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MOH - MOH media
        /// </summary>
        [ConfigurationProperty("mediaMOH", IsRequired = false, DefaultValue = "music.wma")]
        public string mediaMOH
        {
            get { return (String)this["mediaMOH"].ToString(); }
            set { this["mediaMOH"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.LockDecline - Lock decline media
        /// </summary>
        [ConfigurationProperty("lckDecline", IsRequired = false, DefaultValue = "lockDecline.wma")]
        public string lckDecline
        {
            get { return (String)this["lckDecline"].ToString(); }
            set { this["lckDecline"] = value; }
        }

        //
        // call control
        //

        /// <summary>
        /// Tordalor.CallControl.Intercept.General.TeamMemberIgnore - General pickup request will not apply team-member rule
        /// </summary>
        [ConfigurationProperty("generalInterceptTeamMemberIgnore", IsRequired = false, DefaultValue = false)]
        public bool generalInterceptTeamMemberIgnore
        {
            get { return (bool)this["generalInterceptTeamMemberIgnore"]; }
            set { this["generalInterceptTeamMemberIgnore"] = value; }
        }

        /// <summary>
        /// Tordalor.CallControl.Intercept.Specific.TeamMemberIgnore - Specific pickup request will not apply team-member rule
        /// </summary>
        [ConfigurationProperty("specificInterceptTeamMemberIgnore", IsRequired = false, DefaultValue = false)]
        public bool specificInterceptTeamMemberIgnore
        {
            get { return (bool)this["specificInterceptTeamMemberIgnore"]; }
            set { this["specificInterceptTeamMemberIgnore"] = value; }
        }



        /// <summary>
        /// Tordalor.CallControl.Transfer.HandOver - Soft (blind) transfer initiate feature code
        /// </summary>
        [ConfigurationProperty("callHandOver", IsRequired = false, DefaultValue = "*34")]
        public string callHandOver
        {
            // Kept as a string so the leading "*" and any leading zeros survive. No format is
            // enforced.
            get { return (string)this["callHandOver"]; }
            set { this["callHandOver"] = value; }
        }


        /// <summary>
        /// Tordalor.CallControl.BlfRingingDisable - Disable Lync BLF information presence when a user is ringing
        /// </summary>
        [ConfigurationProperty("blfRingingDisable", IsRequired = false, DefaultValue = true)]
        public bool blfRingingDisable
        {
            // Separate key from blfRingingLyncDisable, with the opposite default: this one is true
            // and that one is false. Setting one does not change the other.
            get { return (bool)this["blfRingingDisable"]; }
            set { this["blfRingingDisable"] = value; }
        }

        /// <summary>
        /// Tordalor.CallControl.BlfRingingLyncDisable - Disable Lync BLF information presence when a user is ringing
        /// </summary>
        [ConfigurationProperty("blfRingingLyncDisable", IsRequired = false, DefaultValue = false)]
        public bool blfRingingLyncDisable
        {
            get { return (bool)this["blfRingingLyncDisable"]; }
            set { this["blfRingingLyncDisable"] = value; }
        }



        //
        // Ringing User Presence
        //

        /// <summary>
        /// Tordalor.CallControl.RingingPresenceText -  Lync-only - User Presence information displayed when a user is ringing on the TORDALOR
        /// </summary>
        [ConfigurationProperty("ringingPresenceText", IsRequired = false, DefaultValue = "TORDALOR Ringing")]
        public string ringingPresenceText
        {
            get { return (String)this["ringingPresenceText"].ToString(); }
            set { this["ringingPresenceText"] = value; }
        }

        /// <summary>
        /// Tordalor.CallControl.RingingPresenceLocale -  Lync-only - Locale to literalize status information. English="1033"
        /// </summary>
        [ConfigurationProperty("ringingPresenceLocale", IsRequired = false, DefaultValue = 1033)]
        public int ringingPresenceLocale
        {
            // Plain int with no validator; any value loads.
            get { return (int)this["ringingPresenceLocale"]; }
            set { this["ringingPresenceLocale"] = value; }
        }


        //
        // Presence API
        //

        /// <summary>
        /// Tordalor.Api.Presence.Enabled
        /// </summary>
        [ConfigurationProperty("presenceApiEnabled", IsRequired = false, DefaultValue = true)]
        public bool presenceApiEnabled
        {
            get { return (bool)this["presenceApiEnabled"]; }
            set { this["presenceApiEnabled"] = value; }
        }


        /// <summary>
        /// Tordalor.Api.Presence.BaseURL
        /// </summary>
        [ConfigurationProperty("presenceApiUrl", IsRequired = false, DefaultValue = "http://localhost:5557/presence-api/")]
        public string presenceApiUrl
        {
            get { return (String)this["presenceApiUrl"].ToString(); }
            set { this["presenceApiUrl"] = value; }
        }

        /// <summary>
        /// Tordalor.Api.Presence.Username
        /// </summary>
        [ConfigurationProperty("presenceApiHttpUser", IsRequired = false, DefaultValue = "")]
        public string presenceApiHttpUser
        {
            get { return (String)this["presenceApiHttpUser"].ToString(); }
            set { this["presenceApiHttpUser"] = value; }
        }

        /// <summary>
        /// Tordalor.Api.Presence.Password
        /// </summary>
        [ConfigurationProperty("presenceApiHttpPassword", IsRequired = false, DefaultValue = "")]
        public string presenceApiHttpPassword
        {
            get { return (String)this["presenceApiHttpPassword"].ToString(); }
            set { this["presenceApiHttpPassword"] = value; }
        }

        /// <summary>
        /// Tordalor.Api.Presence.ImTimeoutMinutes
        /// </summary>
        [ConfigurationProperty("presenceApiImExpireAfterMinutes", IsRequired = false, DefaultValue = "1")]
        public int presenceApiImExpireAfterMinutes
        {
            // The default is written as the string "1" although the property is an int. For
            // non-string properties, the configuration system converts a string default with the
            // property's type converter, so the getter's unboxing cast sees int 1. A non-numeric
            // default string would fail that conversion.
            get { return (int)this["presenceApiImExpireAfterMinutes"]; }
            set { this["presenceApiImExpireAfterMinutes"] = value; }
        }

        /// <summary>
        /// Tordalor.Api.Presence.ImTimeoutInMinutes
        /// </summary>
        [ConfigurationProperty("presenceApiImConferenceExpireAfterMinutes", IsRequired = false, DefaultValue = "180")]
        public int presenceApiImConferenceExpireAfterMinutes
        {
            // String default converted to int as for presenceApiImExpireAfterMinutes. 180 minutes
            // is three hours, against one minute for the plain IM expiry above.
            get { return (int)this["presenceApiImConferenceExpireAfterMinutes"]; }
            set { this["presenceApiImConferenceExpireAfterMinutes"] = value; }
        }

        /// <summary>
        /// Tordalor.CallControl.CallPark.Number - Park call feature code
        /// </summary>
        [ConfigurationProperty("callParkNumber", IsRequired = false, DefaultValue = "*77")]
        public string callParkNumber
        {
            // String for the same reason as callHandOver: the "*" prefix is part of the code.
            get { return (string)this["callParkNumber"]; }
            set { this["callParkNumber"] = value; }
        }

        /// <summary>
        /// Tordalor.CallControl.CallPark.Language - Preferred language for application voice response
        /// </summary>
        [ConfigurationProperty("callParkLanguage", IsRequired = false, DefaultValue = "en-US")]
        public string callParkLanguage
        {
            get { return (String)this["callParkLanguage"]; }
            set { this["callParkLanguage"] = value; }
        }

        /// <summary>
        /// Tordalor.CallControl.CallPark.Message - Voice response message for call park retrieval code
        /// </summary>
        [ConfigurationProperty("callParkMessage", IsRequired = false, DefaultValue = "Your call is parked. To retrieve it please dial: ")]
        public string callParkMessage
        {
            // The default ends with a colon and a space, so whatever follows it is separated by
            // that space.
            get { return (String)this["callParkMessage"]; }
            set { this["callParkMessage"] = value; }
        }

        /// <summary>
        /// Tordalor.CallControl.CallPark.Uri - Absolute URI of language prompt spoken when call is parked
        /// </summary>
        [ConfigurationProperty("callParkUri", IsRequired = false, DefaultValue = "http://localhost/vxml/park.php")]
        public string callParkUri
        {
            get { return (String)this["callParkUri"]; }
            set { this["callParkUri"] = value; }
        }

        //
        // media 
        //

        /// <summary>
        /// Tordalor.Media.Direct.Enabled - Enable the use of direct media 
        /// </summary>
        [ConfigurationProperty("directMediaEnabled", IsRequired = false, DefaultValue = true)]
        public bool directMediaEnabled
        {
            get { return (bool)this["directMediaEnabled"]; }
            set { this["directMediaEnabled"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.Direct.AllowedUserAgentRegex - A user-agent regex that direct media can be enabled for 
        /// </summary>
        [ConfigurationProperty("directMediaAllowedUaRegex", IsRequired = false, DefaultValue = "")]
        [CallbackValidator(Type = typeof(GeneralConfig), CallbackMethodName = "ValidRegexString")]
        public string directMediaAllowedUaRegex
        {
            // Checked by ValidRegexString when the value is read or assigned.
            get { return (String)this["directMediaAllowedUaRegex"]; }
            set { this["directMediaAllowedUaRegex"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.Direct.DeniedUserAgentRegex - A user-agent regex that direct media should be denied for
        /// </summary>
        [ConfigurationProperty("directMediaDeniedUaRegex", IsRequired = false, DefaultValue = "AUDC-IPPhone")]
        [CallbackValidatorAttribute(Type = typeof(GeneralConfig), CallbackMethodName = "ValidRegexString")]
        public string directMediaDeniedUaRegex
        {
            // The pattern is unanchored, so the default matches that text anywhere in the user
            // agent, not only as a prefix. CallbackValidatorAttribute and CallbackValidator name
            // the same attribute type; C# allows the suffix to be dropped.
            get { return (string)this["directMediaDeniedUaRegex"]; }
            set { this["directMediaDeniedUaRegex"] = value; }
        }
        
        /// <summary>
        /// Tordalor.Exchange.UM.NoPin - Don't expect a telephone user-interface pin to accress exchange voicemail
        /// </summary>
        [ConfigurationProperty("exchUmNoPin", IsRequired = false, DefaultValue = false)]
        public bool exchUmNoPin
        {
            get { return (bool)this["exchUmNoPin"]; }
            set { this["exchUmNoPin"] = value; }
        }

        /// <summary>
        /// Tordalor.Exchange.UM.MwiDisable - Do not generate MWI (message waiting notify) events
        /// </summary>
        [ConfigurationProperty("exchUmMwiDisable", IsRequired = false, DefaultValue = false)]
        public bool exchUmMwiDisable
        {
            get { return (bool)this["exchUmMwiDisable"]; }
            set { this["exchUmMwiDisable"] = value; }
        }

        /// <summary>
        /// Tordalor.Licensing.Free.ThresholdEnabled - Only for free licensing, controls enabling error logging when reached a defined threshold
        /// </summary>
        [ConfigurationProperty("freeLicenseThresholdEnable", IsRequired = false, DefaultValue = false)]
        public bool freeLicenseThresholdEnable
        {
            get { return (bool)this["freeLicenseThresholdEnable"]; }
            set { this["freeLicenseThresholdEnable"] = value; }
        }

        /// <summary>
        /// Tordalor.Licensing.Free.ErrorThreshold - Only for free licensing, minimum size of concurrent/sequential calls before enabling error and startup-close logs
        /// </summary>
        [ConfigurationProperty("freeLicenseErrorThreshold", IsRequired = false, DefaultValue = "0")]
        public int freeLicenseErrorThreshold
        {
            // String default "0" converted to int like the other string-typed numeric defaults. No
            // validator, so negative values are accepted.
            get { return (int)this["freeLicenseErrorThreshold"]; }
            set { this["freeLicenseErrorThreshold"] = value; }
        }

        /// <summary>
        /// Tordalor.Licensing.Free.FatalThreshold - Only for free licensing, minimum size of concurrent/sequential calls before closing the service (if started up after previous close)
        /// </summary>
        [ConfigurationProperty("freeLicenseFatalThreshold", IsRequired = false, DefaultValue = "0")]
        public int freeLicenseFatalThreshold
        {
            // String default "0" converted to int, as for freeLicenseErrorThreshold. The two
            // thresholds are independent keys, and nothing checks their relative order.
            get { return (int)this["freeLicenseFatalThreshold"]; }
            set { this["freeLicenseFatalThreshold"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediationServerMediaBypassDisaable - Disable always bypassing Mediation Server
        /// </summary>
        [ConfigurationProperty("mediationServerMediaBypassDisable", IsRequired = false, DefaultValue = false)]
        public bool mediationServerMediaBypassDisable
        {
            get { return (bool)this["mediationServerMediaBypassDisable"]; }
            set { this["mediationServerMediaBypassDisable"] = value; }
        }

        /// <summary>
        /// TordalorConfigSection.IncomingMediationServerMediaBypass - Bypass Mediation Server for incoming calls
        /// </summary>
        [ConfigurationProperty("incomingMediationServerMediaBypass", IsRequired = false, DefaultValue = true)]
        public bool incomingMediationServerMediaBypass
        {
            // Independent of outgoingMediationServerMediaBypass and of
            // mediationServerMediaBypassDisable; all three are separate keys.
            get { return (bool)this["incomingMediationServerMediaBypass"]; }
            set { this["incomingMediationServerMediaBypass"] = value; }
        }

        /// <summary>
        /// TordalorConfigSection.OutgoingMediationServerMediaBypass - Bypass Mediation Server for outgoing calls
        /// </summary>
        [ConfigurationProperty("outgoingMediationServerMediaBypass", IsRequired = false, DefaultValue = true)]
        public bool outgoingMediationServerMediaBypass
        {
            get { return (bool)this["outgoingMediationServerMediaBypass"]; }
            set { this["outgoingMediationServerMediaBypass"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.EarlyFromOcsDisable - When set, TORDALOR-Lync will not use early media set by Lync
        /// </summary>
        [ConfigurationProperty("earlyMediaFromOcsDisable", IsRequired = false, DefaultValue = false)]
        public bool earlyMediaFromOcsDisable
        {
            // Independent of earlyMediaFromIppDisable, which defaults to true while this one
            // defaults to false.
            get { return (bool)this["earlyMediaFromOcsDisable"]; }
            set { this["earlyMediaFromOcsDisable"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.EarlyUnreliableFromOcs - When set, TORDALOR-Lync use provisional Lync media from an UnReliable Provisional Request (RFC 2166=false)
        /// </summary>
        [ConfigurationProperty("earlyMediaUnreliableFromOcs", IsRequired = false, DefaultValue = false)]
        public bool earlyMediaUnreliableFromOcs
        {
            get { return (bool)this["earlyMediaUnreliableFromOcs"]; }
            set { this["earlyMediaUnreliableFromOcs"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.EarlyFromOcsIgnoreUa - When set to a regex, will ignore any incoming SDP (on provisional) if the UA matches the regex pattern
        /// </summary>
        [ConfigurationProperty("earlyMediaFromOcsIgnoreUa", IsRequired = false, DefaultValue = "^UCCAPI|^CPE|^Polycom")]
        [CallbackValidator(Type = typeof(GeneralConfig), CallbackMethodName = "ValidRegexString")]
        public string earlyMediaFromOcsIgnoreUa
        {
            // Each of the three alternatives is anchored with "^", so each matches only at the
            // start of the user agent. Without RegexOptions, matching is case-sensitive. Checked
            // by ValidRegexString like the other validated regex settings.
            get { return (String)this["earlyMediaFromOcsIgnoreUa"].ToString(); }
            set { this["earlyMediaFromOcsIgnoreUa"] = value; }
        }


        /// <summary>
        /// Callback named by every CallbackValidator in this class. CallbackValidatorAttribute
        /// finds it by name through reflection, so it must stay public and static, keep a single
        /// object parameter, and keep this exact name. Otherwise defining the validated properties
        /// fails. The configuration system calls it for the default value when the property is
        /// defined, for values read from the file and for values assigned through a setter. A regex
        /// default that does not compile therefore breaks the property definition itself.
        /// </summary>
        public static void ValidRegexString(object value)
        {
            // Constructing the Regex parses the pattern and throws ArgumentException when it does
            // not compile. The configuration system reports that as a configuration error, so a
            // malformed pattern is rejected rather than stored. The instance is not kept; only
            // whether construction throws matters.
            new System.Text.RegularExpressions.Regex((string)value);
        }

        /// <summary>
        /// Tordalor.Media.EarlyFromIppDisable - When set, TORDALOR-Lync will not send itself SDP in response to an Lync provisional
        /// </summary>
        [ConfigurationProperty("earlyMediaFromIppDisable", IsRequired = false, DefaultValue = true)]
        public bool earlyMediaFromIppDisable
        {
            // Default true, the opposite of earlyMediaFromOcsDisable.
            get { return (bool)this["earlyMediaFromIppDisable"]; }
            set { this["earlyMediaFromIppDisable"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.EarlyIppUnreliable - When set, TORDALOR-Lync will use unreliable provisional requests when sending itself SDP (RFC 2166 callee=false)
        /// </summary>
        [ConfigurationProperty("earlyMediaUnreliableFromIpp", IsRequired = false, DefaultValue = false)]
        public bool earlyMediaUnreliableFromIpp
        {
            get { return (bool)this["earlyMediaUnreliableFromIpp"]; }
            set { this["earlyMediaUnreliableFromIpp"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.EarlyFromIppIgnoreUa - When set to a regex, will ignore Lync SDP from an OCS provisional if the UA matches the regex pattern
        /// </summary>
        [ConfigurationProperty("earlyMediaFromIppIgnoreUa", IsRequired = false, DefaultValue = "")]
        public string earlyMediaFromIppIgnoreUa
        {
            get { return (String)this["earlyMediaFromIppIgnoreUa"].ToString(); }
            set { this["earlyMediaFromIppIgnoreUa"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediaRelayMode - Controls SDP filtering, either always provided to Lync if current, or when RBT or ring media timeout has expired
        /// </summary>
        [ConfigurationProperty("mediaRelayMode", IsRequired = false, DefaultValue = MediaRelaying.MediaRelayConfig.MediaRelayAlwaysFromOcs)]
        public MediaRelaying.MediaRelayConfig mediaRelayMode
        {
            // The file value must name a MediaRelayConfig member. The enum converter fails on any
            // other text, so a typo is reported as a configuration error rather than falling back
            // to MediaRelayAlwaysFromOcs.
            get { return (MediaRelaying.MediaRelayConfig)this["mediaRelayMode"]; }
            set { this["mediaRelayMode"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediaRelayUaRegex - Media Relay Regex Pattern for incoming and outgoing leg (optionally specialized)
        /// </summary>
        [ConfigurationProperty("mediaRelayUaRegex", IsRequired = false, DefaultValue = "UCWA")]
        public string mediaRelayUaRegex
        {
            get { return (String)this["mediaRelayUaRegex"].ToString(); }
            set { this["mediaRelayUaRegex"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediaRelayIncomingUaRegex - Media Relay Regex Pattern for incoming leg
        /// </summary>
        [ConfigurationProperty("mediaRelayIncomingUaRegex", IsRequired = false, DefaultValue = "UCCAPI/15|^RTCC/6((?!TORDALOR).)*$|AV-MCU")]
        public string mediaRelayIncomingUaRegex
        {
            // The middle alternative is anchored at both ends and uses a tempered lookahead.
            // "^RTCC/6((?!TORDALOR).)*$" matches a user agent that starts with "RTCC/6" only if "TORDALOR"
            // appears nowhere after that prefix. For example, "RTCC/6.0" matches and "RTCC/6.0
            // TORDALOR" does not. The other two alternatives have no anchors and match anywhere in the
            // string. "RTCC/6" is itself a prefix test, so "RTCC/60" also passes it.
            get { return (String)this["mediaRelayIncomingUaRegex"].ToString(); }
            set { this["mediaRelayIncomingUaRegex"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediaRelayOutgoingUaRegex - Media Relay Regex Pattern for outgoing/bridged leg
        /// </summary>
        [ConfigurationProperty("mediaRelayOutgoingUaRegex", IsRequired = false, DefaultValue = "Conferencing_Attendant")]
        public string mediaRelayOutgoingUaRegex
        {
            get { return (String)this["mediaRelayOutgoingUaRegex"].ToString(); }
            set { this["mediaRelayOutgoingUaRegex"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediaRelayOutgoingAlways - When bridging a call, if the outgoing leg UA matches Tordalor.Media.MediaRelayOutgoingUaRegex then always media relay
        /// </summary>
        [ConfigurationProperty("mediaRelayOutgoingAlways", IsRequired = false, DefaultValue = true)]
        public bool mediaRelayOutgoingAlways
        {
            // Applies only when the outgoing leg's user agent matches mediaRelayOutgoingUaRegex,
            // whose default matches that text anywhere in the user agent.
            get { return (bool)this["mediaRelayOutgoingAlways"]; }
            set { this["mediaRelayOutgoingAlways"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediaRelayTransferOutgoingDisable - Don't media relay out-call REFER/202 transfers
        /// </summary>
        [ConfigurationProperty("mediaRelayTransferOutgoingDisabled", IsRequired = false, DefaultValue = false)]
        public bool mediaRelayTransferOutgoingDisabled
        {
            get { return (bool)this["mediaRelayTransferOutgoingDisabled"]; }
            set { this["mediaRelayTransferOutgoingDisabled"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediaRelayEarlyMediaVerify - Parse incoming early-media to verify if it's media from Lync, check for direction inactive/inactive, and substitute with TORDALOR's proxy early media
        /// </summary>
        [ConfigurationProperty("mediaRelayEarlyMediaVerify", IsRequired = false, DefaultValue = false)]
        public bool mediaRelayEarlyMediaVerify
        {
            get { return (bool)this["mediaRelayEarlyMediaVerify"]; }
            set { this["mediaRelayEarlyMediaVerify"] = value; }
        }

        /// <summary>
        /// Tordalor.Media.MediaRelayVoicemail - Always active media relay for Voicemail UA endpoints
        /// </summary>
        [ConfigurationProperty("mediaRelayVoicemail", IsRequired = false, DefaultValue = false)]
        public bool mediaRelayVoicemail
        {
            get { return (bool)this["mediaRelayVoicemail"]; }
            set { this["mediaRelayVoicemail"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.AppEndProvDataEnable - Enable sending normalized destination & target URI to server in ApplicationEndpointSettings nDataSettings string data containter
        /// </summary>
        [ConfigurationProperty("appEndpointProvisioningDataEnabled", IsRequired = false, DefaultValue = false)]
        public bool appEndpointProvisioningDataEnabled
        {
            get { return (bool)this["appEndpointProvisioningDataEnabled"]; }
            set { this["appEndpointProvisioningDataEnabled"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.UseSdpOfferIndex - Select which SDP offer blob(s) to use in a response based on 0=both/all, 1=first/index0, 2=second/index1
        /// </summary>
        [ConfigurationProperty("useSdpOfferIndex", IsRequired = false, DefaultValue = 0)]
        public int useSdpOfferIndex
        {
            // A value n above zero selects blob index n-1. For example, 2 selects index 1, and 0
            // keeps all blobs. No validator restricts the value to 0–2, so other integers load
            // without error.
            get { return (int)this["useSdpOfferIndex"]; }
            set { this["useSdpOfferIndex"] = value; }
        }
        
        /// <summary>
        /// Tordalor.Sip.SessionTimer.Lync - SIP session timer (min seconds), -1 for server default, 0 for no session timer, and negative, i.e. -120, for disabling for 120 seconds only
        /// </summary>
        [ConfigurationProperty("desiredLyncSessionTimerInterval", IsRequired = false, DefaultValue =  -1)]
        public int desiredLyncSessionTimerInterval
        {
            // Encoding: -1 means the server default, 0 means no session timer, and any other
            // negative value -N means disabled for N seconds. Because -1 is taken by the server
            // default, the shortest disable window that can be written is -2, two seconds. No
            // validator limits the range, so any int is accepted at load.
            get { return (int)this["desiredLyncSessionTimerInterval"]; }
            set { this["desiredLyncSessionTimerInterval"] = value; }
        }

        /// <summary>
        /// Tordalor.Sip.SessionTimer.FreeSWITCH - SIP session timer (min seconds), -1 for server default, 0 for no session timer, and negative, i.e. -120, for disabling for 120 seconds only
        /// </summary>
        [ConfigurationProperty("desiredSwitchSessionTimerInterval", IsRequired = false, DefaultValue = -1)]
        public int desiredSwitchSessionTimerInterval
        {
            // Same encoding as desiredLyncSessionTimerInterval: -1 server default, 0 none, -N
            // disabled for N seconds. The two timers are independent keys.
            get { return (int)this["desiredSwitchSessionTimerInterval"]; }
            set { this["desiredSwitchSessionTimerInterval"] = value; }
        }

        /// <summary>
        /// Tordalor.Sip.SessionTimer.Lync.DisableWorkaround - Disable UAC session-timer workaround with Lync server
        /// </summary>
        [ConfigurationProperty("disableSessionTimerWorkaround", IsRequired = false, DefaultValue = AutoYesNo.auto)]
        public AutoYesNo disableSessionTimerWorkaround
        {
            // The file value must name an AutoYesNo member. The default member is spelled "auto"
            // in lower case.
            get { return (AutoYesNo)this["disableSessionTimerWorkaround"]; }
            set { this["disableSessionTimerWorkaround"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.DisableIce - Disable full-featured ICE, just use best local address
        /// </summary>
        [ConfigurationProperty("disableIce", IsRequired = false, DefaultValue = true)]
        public bool disableIce
        {
            // Default true, so the setting is on unless the file sets it to false.
            get { return (bool)this["disableIce"]; }
            set { this["disableIce"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.ForceDnsSrvQuery - Force lookup SRV query in AppEndpoint DNS lookup
        /// </summary>
        [ConfigurationProperty("forceDnsSrvQuery", IsRequired = false, DefaultValue = false)]
        public bool forceDnsSrvQuery
        {
            get { return (bool)this["forceDnsSrvQuery"]; }
            set { this["forceDnsSrvQuery"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.UserRecoveryDisable - Disable recovery for AppEndpoint established, User SIP URI registered endpoints
        /// </summary>
        [ConfigurationProperty("userRecoveryDisable", IsRequired = false, DefaultValue = false)]
        public bool userRecoveryDisable
        {
            get { return (bool)this["userRecoveryDisable"]; }
            set { this["userRecoveryDisable"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.RecoveryMaxTryMinutes - Maximum time to retry recovering particular endpoints (any kind) after a failure
        /// </summary>
        [ConfigurationProperty("recoveryMaxTryMinutes", IsRequired = false, DefaultValue = 60)]
        public int recoveryMaxTryMinutes
        {
            // With the default 30-second minimum wait between attempts, a 60-minute window allows
            // at most 120 attempts per endpoint.
            get { return (int)this["recoveryMaxTryMinutes"]; }
            set { this["recoveryMaxTryMinutes"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.RecoveryWaitBetweenRecoveriesSecs - Minimum time to wait in between endpoint recovery attempts
        /// </summary>
        [ConfigurationProperty("recoveryWaitBetweenRecoveriesSecs", IsRequired = false, DefaultValue = 30)]
        public int recoveryWaitBetweenRecoveriesSecs
        {
            // Minimum gap, in seconds. Together with recoveryMaxTryMinutes it bounds the attempt
            // count: 3600 / 30 = 120 at the defaults.
            get { return (int)this["recoveryWaitBetweenRecoveriesSecs"]; }
            set { this["recoveryWaitBetweenRecoveriesSecs"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.RecoveryMaxNonSubscribedTargetSecs - Timeout to retire a target where a subscribe was not active for the whole period
        /// </summary>
        [ConfigurationProperty("recoveryMaxNonSubscribedTargetSecs", IsRequired = false, DefaultValue = 120)]
        public int recoveryMaxNonSubscribedTargetSecs
        {
            // 120 seconds is two minutes, double the default AppEndpoint retry interval.
            get { return (int)this["recoveryMaxNonSubscribedTargetSecs"]; }
            set { this["recoveryMaxNonSubscribedTargetSecs"] = value; }
        }


        /// <summary>
        /// Tordalor.Ucma.SubscribeTerminatedKeepSecs - Do not re-subscribe in quick succession to a terminated target
        /// </summary>
        [ConfigurationProperty("subscribeTerminatedKeepSecs", IsRequired = false, DefaultValue = 3600)]
        public int subscribeTerminatedKeepSecs
        {
            // 3600 seconds is one hour. Raising it lengthens the time before a terminated target
            // can be subscribed again.
            get { return (int)this["subscribeTerminatedKeepSecs"]; }
            set { this["subscribeTerminatedKeepSecs"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.RecoveryAppEndpointMaxTryMinutes - Recovery maximum consecutive minutes to automatically recreate an AppEndpoint for a phantom/server-registered user SIP URI
        /// </summary>
        [ConfigurationProperty("recoveryAppEndpointMaxTryMinutes", IsRequired = false, DefaultValue = 120)]
        public int recoveryAppEndpointMaxTryMinutes
        {
            // At the default 60-second retry interval, 120 minutes allows at most 120 recreate
            // attempts.
            get { return (int)this["recoveryAppEndpointMaxTryMinutes"]; }
            set { this["recoveryAppEndpointMaxTryMinutes"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.RecoveryAppEndpointRetryIntervalSecs - Recovery retry wait, In seconds, between retries to automatically recreate an AppEndpoint for a phantom/server-registered user SIP URI
        /// </summary>
        [ConfigurationProperty("recoveryAppEndpointRetryIntervalSecs", IsRequired = false, DefaultValue = 60)]
        public int recoveryAppEndpointRetryIntervalSecs
        {
            // Seconds between AppEndpoint recreate attempts. The bound is
            // recoveryAppEndpointMaxTryMinutes × 60 / this value, which is 7200 / 60 = 120 at the
            // defaults.
            get { return (int)this["recoveryAppEndpointRetryIntervalSecs"]; }
            set { this["recoveryAppEndpointRetryIntervalSecs"] = value; }
        }

        /// <summary>
        /// Tordalor.Ucma.RecoveryAppEndpointDisableRestart - Disable spawning a service restart script when a critical error happens during recovery for long periods
        /// </summary>
        [ConfigurationProperty("recoveryAppEndpointDisableRestart", IsRequired = false, DefaultValue = false)]
        public bool recoveryAppEndpointDisableRestart
        {
            get { return (bool)this["recoveryAppEndpointDisableRestart"]; }
            set { this["recoveryAppEndpointDisableRestart"] = value; }
        }

        /// <summary>
        /// Tordalor.UCMA.Dialer.AutoAnswerEnable - Specify that calls that TORDALOR is making for dialed numbers should include alert-info port urgent-fmic/outbound-alert and call-info with answer-after=0 headers (note: not all systems/clients support this)
        /// </summary>
        [ConfigurationProperty("dialerAutoAnswerEnable", IsRequired = false, DefaultValue = false)]
        public bool dialerAutoAnswerEnable
        {
            get { return (bool)this["dialerAutoAnswerEnable"]; }
            set { this["dialerAutoAnswerEnable"] = value; }
        }

        /// <summary>
        /// Tordalor.UCMA.Dialer.AutoAnswerHeader - When Tordalor.UCMA.Dialer.AutoAnswerEnable is true, specify the string to use in the SIP message header name:value. {IP} is substituted with AppEndpoint IP Accessibility
        /// </summary>
        [ConfigurationProperty("dialerAutoAnswerHeader", IsRequired = false, DefaultValue = "call-info: <sip:{IP}>;answer-after=0")]
        public string dialerAutoAnswerHeader
        {
            // "{IP}" is a literal token in the template with braces included. The default is a
            // single "name: value" header line, and only that token is substituted.
            get { return (String)this["dialerAutoAnswerHeader"].ToString(); }
            set { this["dialerAutoAnswerHeader"] = value; }
        }
        
        /// <summary>
        /// Tordalor.GeneralConfig.StartupInterRegisterDelayMs
        /// </summary>
        [ConfigurationProperty("startupInterRegisterDelayMs", IsRequired = false, DefaultValue = 50)]
        public int startupInterRegisterDelayMs
        {
            // Milliseconds per gap. At 50 ms, 1,000 gaps add 50 seconds to startup.
            get { return (int)this["startupInterRegisterDelayMs"]; }
            set { this["startupInterRegisterDelayMs"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.StartupInterSubscribeDelayMs
        /// </summary>
        [ConfigurationProperty("startupInterSubscribeDelayMs", IsRequired = false, DefaultValue = 10)]
        public int startupInterSubscribeDelayMs
        {
            // Milliseconds per gap. At 10 ms, 1,000 gaps add 10 seconds.
            get { return (int)this["startupInterSubscribeDelayMs"]; }
            set { this["startupInterSubscribeDelayMs"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdDisable - Service FreeSWITCH Watchdog Disable
        /// </summary>
        [ConfigurationProperty("fsWdDisable", IsRequired = false, DefaultValue = false)]
        public bool fsWdDisable
        {
            get { return (bool)this["fsWdDisable"]; }
            set { this["fsWdDisable"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxCpuPercent - FreeSWITCH Service CPU percentage allowed before triggering restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxCpuPercent", IsRequired = false, DefaultValue = 80)]
        public int fsWdMaxCpuPercent
        {
            // Percentage compared against FreeSWITCH CPU use. No validator keeps it within 0–100.
            get { return (int)this["fsWdMaxCpuPercent"]; }
            set { this["fsWdMaxCpuPercent"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxCpuSecs - Freeswitch Service maximum continuous CPU event time before triggering restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxCpuSecs", IsRequired = false, DefaultValue = 120)]
        public int fsWdMaxCpuSecs
        {
            // With the defaults, FreeSWITCH CPU must stay above 80 percent for 120 continuous
            // seconds before this limit is reached.
            get { return (int)this["fsWdMaxCpuSecs"]; }
            set { this["fsWdMaxCpuSecs"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxPrivateMemMB - FreeSWITCH Service maximum committed memory including paged memory before triggering restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxPrivateMemMB", IsRequired = false, DefaultValue = 400)]
        public int fsWdMaxPrivateMemMB
        {
            // Megabytes. 400 MB by day becomes 320 MB during the night window at the default
            // wdNightThresholdPercent.
            get { return (int)this["fsWdMaxPrivateMemMB"]; }
            set { this["fsWdMaxPrivateMemMB"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxHandles - FreeSWITCH Service maximum operating system kernel handles allowed before triggering restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxHandles", IsRequired = false, DefaultValue = 20000)]
        public int fsWdMaxHandles
        {
            get { return (int)this["fsWdMaxHandles"]; }
            set { this["fsWdMaxHandles"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxThreads - FreeSWITCH Service maximum operating system threads allowed before triggering a restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxThreads", IsRequired = false, DefaultValue = 400)]
        public int fsWdMaxThreads
        {
            get { return (int)this["fsWdMaxThreads"]; }
            set { this["fsWdMaxThreads"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxServicePendingSecs - FreeSWITCH Service maximum time for the service execution thread to accept commands from TORDALOR-Lync before triggering a restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxServicePendingSecs", IsRequired = false, DefaultValue = 60)]
        public int fsWdMaxServicePendingSecs
        {
            get { return (int)this["fsWdMaxServicePendingSecs"]; }
            set { this["fsWdMaxServicePendingSecs"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxInternalSipFailures - FreeSWITCH Service maximum allowed times for SIP requests to network equipment to fail from FreeSWITCH will trigger a restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxInternalSipFailures", IsRequired = false, DefaultValue = 2)]
        public int fsWdMaxInternalSipFailures
        {
            // Count of failures tolerated before restart. The default of 2 matches
            // fsWdMaxExternalSipFailures; the two counts are set independently.
            get { return (int)this["fsWdMaxInternalSipFailures"]; }
            set { this["fsWdMaxInternalSipFailures"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxExternalSipFailures - FreeSWITCH Service maximum allowed times for SIP requests to NATTED network addresses to fail without a response will trigger a restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxExternalSipFailures", IsRequired = false, DefaultValue = 2)]
        public int fsWdMaxExternalSipFailures
        {
            get { return (int)this["fsWdMaxExternalSipFailures"]; }
            set { this["fsWdMaxExternalSipFailures"] = value; }
        }
        
        /// <summary>
        /// Tordalor.GeneralConfig.FsWdInternalProfilePort - FreeSWITCH Service internal profile SIP port used by the watchdog rulesets for any SIP failures
        /// </summary>
        [ConfigurationProperty("fsWdInternalProfilePort", IsRequired = false, DefaultValue = 5060)]
        public int fsWdInternalProfilePort
        {
            // 5060 is the standard SIP port. No range check, so any int, including values outside
            // 1–65535, loads without error.
            get { return (int)this["fsWdInternalProfilePort"]; }
            set { this["fsWdInternalProfilePort"] = value; }
        }


        /// <summary>
        /// Tordalor.GeneralConfig.FsWdMaxSocketFailures - FreeSWITCH Service maximum allowed times for particular internal profile sockets to be unavaialable will trigger a restart
        /// </summary>
        [ConfigurationProperty("fsWdMaxSocketFailures", IsRequired = false, DefaultValue = 3)]
        public int fsWdMaxSocketFailures
        {
            // Count of socket failures before restart; default 3.
            get { return (int)this["fsWdMaxSocketFailures"]; }
            set { this["fsWdMaxSocketFailures"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.WdNightHourStart - E.g. Hour of 22 (10pm), controls the time where night thresholds are applied for the watchdogs for CPU and Memory
        /// </summary>
        [ConfigurationProperty("wdNightHourStart", IsRequired = false, DefaultValue = 22)]
        public int wdNightHourStart
        {
            // The default start 22 is later than the default end 6, so the night window wraps
            // midnight. 22:00 to 06:00 is eight hours. Neither hour is checked against 0–23 at
            // load.
            get { return (int)this["wdNightHourStart"]; }
            set { this["wdNightHourStart"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.WdNightHourEnd - E.g. Hour of 6 (6am), controls the time where night thresholds are no longer applied
        /// </summary>
        [ConfigurationProperty("wdNightHourEnd", IsRequired = false, DefaultValue = 6)]
        public int wdNightHourEnd
        {
            get { return (int)this["wdNightHourEnd"]; }
            set { this["wdNightHourEnd"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.WdNightThresholdPercent - During time-frame when night thresholds are applied, this is the percentage of the normal thresholds for CPU and Memory that will be used
        /// </summary>
        [ConfigurationProperty("wdNightThresholdPercent", IsRequired = false, DefaultValue = 80)]
        public int wdNightThresholdPercent
        {
            // Worked numbers at the default 80 percent: fsWdMaxCpuPercent 80 becomes 64,
            // fsWdMaxPrivateMemMB 400 becomes 320 MB, and selfWdMaxPrivateMemMB 1024 becomes about
            // 819 MB. No validator limits the percentage.
            get { return (int)this["wdNightThresholdPercent"]; }
            set { this["wdNightThresholdPercent"] = value; }
        }


        /// <summary>
        /// Tordalor.GeneralConfig.SelfWdDisable - Disable TORDALOR Self (parent process of both services) Watchdog event to cause a restart on current CPU, memory thresholds and Thread Deadlock
        /// </summary>
        [ConfigurationProperty("selfWdDisable", IsRequired = false, DefaultValue = false)]
        public bool selfWdDisable
        {
            get { return (bool)this["selfWdDisable"]; }
            set { this["selfWdDisable"] = value; }
        }


        /// <summary>
        /// Tordalor.GeneralConfig.SelfWdMaxPrivateMemMB - TORDALOR-Lync (self) watchdog for maximum memory trigger for restart
        /// </summary>
        [ConfigurationProperty("selfWdMaxPrivateMemMB", IsRequired = false, DefaultValue = 1024)]
        public int selfWdMaxPrivateMemMB
        {
            // Megabytes for this process. 1024 MB is one gigabyte, scaled to about 819 MB at night
            // by the default 80 percent.
            get { return (int)this["selfWdMaxPrivateMemMB"]; }
            set { this["selfWdMaxPrivateMemMB"] = value; }
        }


        /// <summary>
        /// Tordalor.GeneralConfig.SelfWdMaxHandles - TORDALOR-Lync (self) watchdog for maximum allowed kernel process handles before triggering a restart
        /// </summary>
        [ConfigurationProperty("selfWdMaxHandles", IsRequired = false, DefaultValue = 20000)]
        public int selfWdMaxHandles
        {
            get { return (int)this["selfWdMaxHandles"]; }
            set { this["selfWdMaxHandles"] = value; }
        }


        /// <summary>
        /// Tordalor.GeneralConfig.InvMsgCustHeaderToLync - Sip Custom Header lines inserted in SIP-INVITE messages towards Lync. Use the sequence |xxx| for a new header line. E.g. X-Test:test1|Y-Test:test2
        /// </summary>
        [ConfigurationProperty("invMsgCustHeaderToLync", IsRequired = false, DefaultValue = "")]
        public string invMsgCustHeaderToLync
        {
            // Read without ToString, unlike most string properties here. The stored default is an
            // empty string, so the getter returns the string as stored.
            get { return (string)this["invMsgCustHeaderToLync"]; }
            set { this["invMsgCustHeaderToLync"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.RegMsgCustHeaderToLync - Sip Custom Header lines inserted in SIP-REGISTER messages towards Lync. Use the sequence |xxx| for a new header line. E.g. X-Test:test1|Y-Test:test2
        /// </summary>
        [ConfigurationProperty("regMsgCustHeaderToLync", IsRequired = false, DefaultValue = "")]
        public string regMsgCustHeaderToLync
        {
            get { return (string)this["regMsgCustHeaderToLync"]; }
            set { this["regMsgCustHeaderToLync"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.DisableUnnecessaryPresenceNotify - Don't send NOTIFYs in all circumstances
        /// </summary>
        [ConfigurationProperty("disableUnnecessaryPresenceNotify", IsRequired = false, DefaultValue = false)]
        public bool disableUnnecessaryPresenceNotify
        {
            get { return (bool)this["disableUnnecessaryPresenceNotify"]; }
            set { this["disableUnnecessaryPresenceNotify"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.DialPlan.AutoAnswerPrefix - User can initiate an auto-answer by filling in this prefix before the destination address
        /// </summary>
        [ConfigurationProperty("autoAnswerPrefix", IsRequired = false, DefaultValue = "")]
        public string autoAnswerPrefix
        {
            get { return (String)this["autoAnswerPrefix"].ToString(); }
            set { this["autoAnswerPrefix"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.TransferSleepDurationMS
        /// </summary>
        [ConfigurationProperty("transferSleepDurationMS", IsRequired = false, DefaultValue = 0)]
        public int transferSleepDurationMS
        {
            // Milliseconds. The default 0 means no pause.
            get { return (int)this["transferSleepDurationMS"]; }
            set { this["transferSleepDurationMS"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.NormalizeDestNumber
        /// </summary>
        [ConfigurationProperty("normalizeDestNumber", IsRequired = false, DefaultValue = false)]
        public bool normalizeDestNumber
        {
            get { return (bool)this["normalizeDestNumber"]; }
            set { this["normalizeDestNumber"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.IncomingOcsPhoneMatchRegex
        /// </summary>
        [ConfigurationProperty("incomingOcsPhoneMatchRegex", IsRequired = false, DefaultValue = "")]
        [CallbackValidator(Type = typeof(GeneralConfig), CallbackMethodName = "ValidRegexString")]
        public string incomingOcsPhoneMatchRegex
        {
            // Checked by ValidRegexString. The replacement string in incomingOcsPhoneReplace is a
            // separate key that is not validated.
            get { return (string)this["incomingOcsPhoneMatchRegex"]; }
            set { this["incomingOcsPhoneMatchRegex"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.IncomingOcsPhoneReplace
        /// </summary>
        [ConfigurationProperty("incomingOcsPhoneReplace", IsRequired = false, DefaultValue = "")]
        public string incomingOcsPhoneReplace
        {
            get { return (string)this["incomingOcsPhoneReplace"]; }
            set { this["incomingOcsPhoneReplace"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.IncomingOcsDeclineUaRegex
        /// </summary>
        [ConfigurationProperty("incomingOcsDeclineUaRegex", IsRequired = false, DefaultValue = "z^")]
        public string incomingOcsDeclineUaRegex
        {
            // The default "z^" can never match anything. Without the Multiline option, "^" holds
            // only at the very start of the input. The literal "z" before it has already consumed
            // one character by then, so no user agent is declined until this setting is changed.
            get { return (string)this["incomingOcsDeclineUaRegex"]; }
            set { this["incomingOcsDeclineUaRegex"] = value; }
        }

        /// <summary>
        /// Tordalor.GeneralConfig.IncomingOcsDeclineUaCode
        /// </summary>
        [ConfigurationProperty("incomingOcsDeclineUaCode", IsRequired = false, DefaultValue = 486)]
        public int incomingOcsDeclineUaCode
        {
            // No validator; any int is accepted.
            get { return (int)this["incomingOcsDeclineUaCode"]; }
            set { this["incomingOcsDeclineUaCode"] = value; }
        }
        #endregion properties [ConfigurationProperty]
    }
}
