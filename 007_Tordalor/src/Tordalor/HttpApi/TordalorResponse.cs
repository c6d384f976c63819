/*
 * Defines the XML body of the HTTP API's replies: a root "rsp" element derived from Response, with
 * one optional child per kind of reply, plus the small attribute-based types those children are
 * built from. XmlSerializer leaves out null reference fields and null string attributes, so a
 * handler fills in only the member for its request and the others disappear from the XML. Most
 * types are plain data holders. CallCounters.ErrorCounters and CurrentCallsResp.calls are
 * computed: their getters build fresh arrays at serialization time and their setters are empty.
 * CallCounters also keeps shared mutable state that other code updates through SafeIncErrCodeCnt
 * and ResetAll.
 */
using Tordalor.Utils;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;
using HttpUtils;

namespace Tordalor.HttpApi
{
    /// <summary>
    /// Root of every API reply; the element name "rsp" and unqualified child names fix the wire
    /// format, so renaming a field's XML name changes what clients must parse.
    /// </summary>
    [Serializable]
    [XmlRoot("rsp", Namespace = null, IsNullable = false)]
    public class TordalorResponse : Response
    {
        [XmlElement("ping", Form = XmlSchemaForm.Unqualified)]
        public Ping Ping;

        [XmlElement("callCounters", Form = XmlSchemaForm.Unqualified)]
        public AllCallCounters AllCallCounters;

        /// <summary>
        /// XmlArray writes a "tordalorUsers" wrapper with one "tordalorUser" child per entry; a
        /// null array drops the wrapper, while an empty array writes an empty wrapper.
        /// </summary>
        [XmlArray("tordalorUsers", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("tordalorUser", Form = XmlSchemaForm.Unqualified)]
        public TordalorUserItemResp[] TordalorUserList;

        [XmlElement("currentCalls", Form = XmlSchemaForm.Unqualified)]
        public CurrentCallsResp CurrentCalls;

        [XmlElement("appDetails", Form = XmlSchemaForm.Unqualified)]
        public AppDetails AppDetails;

        [XmlElement("configData", Form = XmlSchemaForm.Unqualified)]
        public ConfigData ConfigData;

        [XmlElement("tordalorLicenseInfo", Form = XmlSchemaForm.Unqualified)]
        public TordalorLicenseInfo TordalorLicenseInfo;

        [XmlElement("licenseUsage", Form = XmlSchemaForm.Unqualified)]
        public LicenseUsage LicenseUsage;

        [XmlElement("licenseSessionInfo", Form = XmlSchemaForm.Unqualified)]
        public LicenseSessionInfo LicenseSessionInfo;

        /// <summary>
        /// Unlike the other members, the wrapper and item names here start with a capital letter,
        /// and clients depend on that exact spelling.
        /// </summary>
        [XmlArray("ServerIp4Addrs", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("ServerIp4Addr", Form = XmlSchemaForm.Unqualified)]
        public ServerIp4Addr[] ServerIp4Addrs;

        [XmlElement("serverBindAddr", Form = XmlSchemaForm.Unqualified)]
        public ServerBindAddr ServerBindAddr;

        [XmlElement("tordalorStopParams", Form = XmlSchemaForm.Unqualified)]
        public TordalorStopParams TordalorStopParams;

        [XmlElement("tordalorUsersCount", Form = XmlSchemaForm.Unqualified)]
        public TordalorUsersCount TordalorUsersCount;

        [XmlArray("tordalorXmppUsers", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("tordalorXmppUser", Form = XmlSchemaForm.Unqualified)]
        public TordalorXmppUserItemResp[] TordalorXmppUserList;

        [XmlArray("tordalorUsersRecovery", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("tordalorUserRecovery", Form = XmlSchemaForm.Unqualified)]
        public TordalorUserRecoveryItemResp[] TordalorUserRecoveryList;

        [XmlArray("dbgHandlers", Form = XmlSchemaForm.Unqualified)]
		[XmlArrayItem("dbgHandler", Form = XmlSchemaForm.Unqualified)]
		public DbgHandlerInfo[] DbgHandlerInfoList;

        [XmlElement("dbgResult", Form = XmlSchemaForm.Unqualified)]
        public DbgResult DbgResult;

        [XmlElement("dbgTestTableResult", Form = XmlSchemaForm.Unqualified)]
        public DbgTestTableResult DbgTestTableResult;

        [XmlElement("dbgRecoveryInfo", Form = XmlSchemaForm.Unqualified)]
        public DbgRecoveryInfo DbgRecoveryInfo;

        [XmlElement("getDbgLicenseParams", Form = XmlSchemaForm.Unqualified)]
        public DbgLicenseParams DbgLicenseParams;

        [XmlElement("getDnsServicesTableResult", Form = XmlSchemaForm.Unqualified)]
        public GetDnsServicesTableResult GetDnsServicesTableResult;

        [XmlElement("getActivationState", Form = XmlSchemaForm.Unqualified)]
        public GetActivationState GetActivationState;

        [XmlElement("getExpirationDate", Form = XmlSchemaForm.Unqualified)]
        public GetExpirationDate GetExpirationDate;

        /// <summary>
        /// Serialized under the element name "TlsPing", not under the field name.
        /// </summary>
        [XmlElement("TlsPing", Form = XmlSchemaForm.Unqualified)]
        public TlsPingTableResult tlsPingTableResult;

        [XmlElement("logEvent", Form = XmlSchemaForm.Unqualified)]
        public EventLogResult eventLogResult;

        [XmlElement("dbgCachedPresenceTableResult", Form = XmlSchemaForm.Unqualified)]
        public DbgCachedPresenceTableResult DbgCachedPresenceTableResult;
	}

    [Serializable]
    public class EventLogResult
    {
        [XmlAttribute("result", Form = XmlSchemaForm.Unqualified)]
        public string Result;
    }

    [Serializable]
    public class Ping
    {
        [XmlAttribute("result", Form = XmlSchemaForm.Unqualified)]
        public string Result;
    }

    [Serializable]
    public class ErrCounterItem
    {
        [XmlAttribute("code", Form = XmlSchemaForm.Unqualified)]
        public int ErrCode;
        [XmlAttribute("desc", Form = XmlSchemaForm.Unqualified)]
        public string Description;
        [XmlAttribute("count", Form = XmlSchemaForm.Unqualified)]
        public int ErrCount;
    }

    /// <summary>
    /// Totals for one direction of calls, plus a per-SIP-code error tally that is reported through
    /// ErrorCounters.
    /// </summary>
    [Serializable]
    public class CallCounters
    {

        [XmlAttribute("totalCalls", Form = XmlSchemaForm.Unqualified)]
        public int TotalCalls;

        [XmlAttribute("failedCalls", Form = XmlSchemaForm.Unqualified)]
        public int FailedCalls;

        /// <summary>
        /// Integer totals; the unit is set by whatever code updates them and is not fixed here.
        /// </summary>
        [XmlAttribute("totalTime", Form = XmlSchemaForm.Unqualified)]
        public int TotalTime;

        [XmlAttribute("totalConnectedTime", Form = XmlSchemaForm.Unqualified)]
        public int TotalConnectedTime;

        /// <summary>
        /// Maps each response code to how many times it was seen; being sorted, ErrorCounters lists
        /// codes in ascending order. The dictionary also serves as the lock object for every access
        /// to it.
        /// </summary>
        SortedDictionary<int, int> _callErrorsByCode = new SortedDictionary<int, int>();

        /// <summary>
        /// Used only to warn about codes that SafeIncErrCodeCnt rejects.
        /// </summary>
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Zeroes the four public totals with plain assignments and then empties the error tally
        /// under its lock, so a concurrent reader may briefly see zeroed totals next to old error
        /// counts.
        /// </summary>
        public void ResetAll()
        {
            TotalCalls = FailedCalls = TotalTime = TotalConnectedTime = 0;
            lock (_callErrorsByCode)
                _callErrorsByCode.Clear();
        }

        /// <summary>
        /// Not backed by a field: each read takes a snapshot of _callErrorsByCode under the lock,
        /// so serialization never walks the dictionary while it is being changed.
        /// </summary>
        [XmlArray("errorCounters", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("errorCounter", Form = XmlSchemaForm.Unqualified)]
        public ErrCounterItem[] ErrorCounters
        {
            get
            {
                lock (_callErrorsByCode)
                {
                    // Example: a tally of {404: 3, 486: 1} yields two items, code 404 with count 3
                    // and then code 486 with count 1.
                    List<ErrCounterItem> items = new List<ErrCounterItem>(_callErrorsByCode.Count);
                    foreach (var pair in _callErrorsByCode)
                    {
                        var errCounterItem = new ErrCounterItem();
                        errCounterItem.ErrCode = pair.Key;
                        errCounterItem.ErrCount = pair.Value;
                        // If the code is not in SipCodesDict.Dict, TryGetValue leaves Description
                        // null, so the "desc" attribute is omitted for that item.
                        SipCodesDict.Dict.TryGetValue(pair.Key, out errCounterItem.Description);
                        items.Add(errCounterItem);
                    }
                    return items.ToArray();
                }
            }

            // The empty setter lets XmlSerializer treat the property as read/write so the getter's
            // array is written out; any counters read back from XML are discarded.
            set
            {
            }
        }

        /// <summary>
        /// Records one occurrence of a response code. Only 100 through 699 are counted; for
        /// example, 99 or 700 is logged as a warning and dropped.
        /// </summary>
        public void SafeIncErrCodeCnt(int errCode)
        {
            if (errCode < 100 || errCode > 699)
            {
                log.Warn("Received ResponseCode out of range: {0}", errCode);
                return;
            }

            lock (_callErrorsByCode)
            {
                int count;
                // A code seen for the first time starts at 0, so the first call stores 1.
                if (!_callErrorsByCode.TryGetValue(errCode, out count))
                    count = 0;
                _callErrorsByCode[errCode] = count + 1;
            }
        }
    }

    /// <summary>
    /// Groups the counters for calls coming from OCS and calls going to OCS under one
    /// "callCounters" element.
    /// </summary>
    [Serializable]
    public class AllCallCounters
    {
        [XmlElement("fromOcsCounters", Form = XmlSchemaForm.Unqualified)]
        public CallCounters FromOcsCounters;

        [XmlElement("toOcsCounters", Form = XmlSchemaForm.Unqualified)]
        public CallCounters ToOcsCounters;
    }

    [Serializable]
    public class TordalorPhoneItemResp
    {
        [XmlAttribute("ip", Form = XmlSchemaForm.Unqualified)]
        public string Ip;

        [XmlAttribute("port", Form = XmlSchemaForm.Unqualified)]
        public int Port;

        [XmlAttribute("contact", Form = XmlSchemaForm.Unqualified)]
        public string Contact;

        /// <summary>
        /// Carried as preformatted text; no date parsing or conversion happens in this type.
        /// </summary>
        [XmlAttribute("expireUtc", Form = XmlSchemaForm.Unqualified)]
        public string ExpireUtc;

        // User Agent
        [XmlAttribute("ua", Form = XmlSchemaForm.Unqualified)]
        public string Ua;

        /// <summary>
        /// Passed through as a single string attribute; any structure inside it is defined by the
        /// code that fills it.
        /// </summary>
        [XmlAttribute("customHeaders", Form = XmlSchemaForm.Unqualified)]
        public string CustomHeaders;
    }

    /// <summary>
    /// One user entry in the "tordalorUsers" list: URI attributes, the user's contacts as nested
    /// phone elements, and state, error and lock flags.
    /// </summary>
    [Serializable]
    public class TordalorUserItemResp
    {
        [XmlAttribute("sipUri", Form = XmlSchemaForm.Unqualified)]
        public string SipUri;

        [XmlAttribute("displayName", Form = XmlSchemaForm.Unqualified)]
        public string DisplayName;

        [XmlAttribute("telUri", Form = XmlSchemaForm.Unqualified)]
        public string TelUri;
 

        /// <summary>
        /// Wrapped in tordalorUserPhones, with one tordalorUserPhone per contact. A null array drops the
        /// wrapper.
        /// </summary>
        [XmlArray("tordalorUserPhones", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("tordalorUserPhone", Form = XmlSchemaForm.Unqualified)]
        public TordalorPhoneItemResp[] TordalorUserContactsList;

        [XmlAttribute("userState", Form = XmlSchemaForm.Unqualified)]
        public string UserState;

        [XmlAttribute("userError", Form = XmlSchemaForm.Unqualified)]
        public string UserError;

        /// <summary>
        /// A bool attribute is always written, as "true" or "false", even when the value is false.
        /// </summary>
        [XmlAttribute("userLocked", Form = XmlSchemaForm.Unqualified)]
        public bool UserLocked;
    }

    /// <summary>
    /// XMPP view of a user. Each entry of the notifier list becomes a nested
    /// "tordalorXmppUserNotifier" element holding a server name and expiry text.
    /// </summary>
    [Serializable]
    public class TordalorXmppUserItemResp
    {
        [XmlAttribute("sipUri", Form = XmlSchemaForm.Unqualified)]
        public string SipUri;

        [XmlAttribute("provideIM", Form = XmlSchemaForm.Unqualified)]
        public bool ProvideIM;

        [XmlAttribute("userState", Form = XmlSchemaForm.Unqualified)]
        public string UserState;


        [XmlArray("tordalorXmppUserNotifiers", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("tordalorXmppUserNotifier", Form = XmlSchemaForm.Unqualified)]
        public TordalorXmppUserNotifierItemResp[] TordalorXmppUserNotifiersList;
    }

    [Serializable]
    public class TordalorXmppUserNotifierItemResp
    {
        [XmlAttribute("server", Form = XmlSchemaForm.Unqualified)]
        public string NotifyServerName;

        [XmlAttribute("expireUtc", Form = XmlSchemaForm.Unqualified)]
        public string ExpireUtc;
    }

    /// <summary>
    /// A snapshot of one active call. CurrentCallsResp fills it in, with times and durations
    /// already turned into strings.
    /// </summary>
    [Serializable]
    public class CallInfoResp
    {
        [XmlAttribute("id", Form = XmlSchemaForm.Unqualified)]
        public int IntId;

        [XmlAttribute("corrId", Form = XmlSchemaForm.Unqualified)]
        public string CorrId;

        [XmlAttribute("state", Form = XmlSchemaForm.Unqualified)]
        public string State;

        [XmlAttribute("fromUri", Form = XmlSchemaForm.Unqualified)]
        public string OutFromUri;

        [XmlAttribute("toUri", Form = XmlSchemaForm.Unqualified)]
        public string OutToUri;

        /// <summary>
        /// The enum is written as its member name in the "dir" attribute.
        /// </summary>
        [XmlAttribute("dir", Form = XmlSchemaForm.Unqualified)]
        public TordalorCallDirection Direction;

        [XmlAttribute("startTime", Form = XmlSchemaForm.Unqualified)]
        public string StartTimeUtc;

        [XmlAttribute("callDuration", Form = XmlSchemaForm.Unqualified)]
        public string CallDuration;

        [XmlAttribute("connectTime", Form = XmlSchemaForm.Unqualified)]
        public string ConnectTimeUtc;

        [XmlAttribute("connectDuration", Form = XmlSchemaForm.Unqualified)]
        public string ConnectDuration;
    }

    /// <summary>
    /// Built from TordalorCallTracker each time it is serialized, so the list and durations reflect the
    /// moment of the request.
    /// </summary>
    [Serializable]
    public class CurrentCallsResp
    {
        /// <summary>
        /// XmlElement on an array writes one "call" element per item directly under "currentCalls",
        /// with no wrapper element; an empty array writes no "call" elements.
        /// </summary>
        [XmlElement("call", Form = XmlSchemaForm.Unqualified)]
        public CallInfoResp[] calls
        {
            get
            {
                // Enumerates the tracker's keys and then looks each one up again. A call removed
                // between the two steps fails TryGetValue and is simply left out.
                var intIds = TordalorCallTracker.Instance.TordalorCurrentCalls.Keys;
                var intIdsLen = intIds.Count;
                var items = new List<CallInfoResp>(intIdsLen);

                foreach (var intId in intIds)
                {
                    TordalorCallInfo currCallInfo;

                    // get current utc ticks
                    long nowTicks = DateTime.UtcNow.Ticks;

                    if (TordalorCallTracker.Instance.TordalorCurrentCalls.TryGetValue(intId, out currCallInfo))
                    {
                        var item = new CallInfoResp();
                        item.IntId = intId;
                        item.CorrId = currCallInfo.CorrId;
                        item.State = currCallInfo.TordalorCall.State.ToString();
                        item.OutFromUri = currCallInfo.OutFromUri;
                        item.OutToUri = currCallInfo.OutToUri;
                        item.Direction = currCallInfo.Direction;

                        // The "u" format writes the universal sortable pattern ending in Z; it
                        // formats the stored value as given and does not convert it to UTC.
                        item.StartTimeUtc = currCallInfo.StartTimeUtc.ToString("u");
                        // Ticks are 100 ns units, so dividing by 10,000,000 gives whole seconds,
                        // truncated. For example, a call started 90.7 s ago gives 907,000,000
                        // ticks and a duration of "90".
                        item.CallDuration = ((nowTicks - currCallInfo.StartTimeUtc.Ticks) / 10000000).ToString();

                        // A DateTime with zero ticks is the default value and is read as "not yet
                        // connected". In that case ConnectTimeUtc and ConnectDuration stay null
                        // and both attributes are omitted.
                        if (currCallInfo.ConnectTimeUtc.Ticks > 0)
                        {
                            item.ConnectTimeUtc = currCallInfo.ConnectTimeUtc.ToString("u");
                            item.ConnectDuration = ((nowTicks - currCallInfo.ConnectTimeUtc.Ticks) / 10000000).ToString();
                        }

                        items.Add(item);
                    }
                }

                return items.ToArray();
            }
            // Empty so that XmlSerializer will write the computed array; incoming values are
            // ignored.
            set
            {
            }
        }
    }

    /// <summary>
    /// Application identity sent in "appDetails"; ToString renders the same fields as a console
    /// table.
    /// </summary>
    [Serializable]
    public class AppDetails
    {
        [XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
        public string Name;

        [XmlAttribute("description", Form = XmlSchemaForm.Unqualified)]
        public string Description;

        [XmlAttribute("version", Form = XmlSchemaForm.Unqualified)]
        public string Version;

        [XmlAttribute("tordalorSystemType", Form = XmlSchemaForm.Unqualified)]
        public TordalorSystemType TordalorSystemType;

        [XmlAttribute("ucmaVersion", Form = XmlSchemaForm.Unqualified)]
        public string UcmaVersion;

        /// <summary>
        /// Builds a two-column label/value table with one row per field, in the order shown, and
        /// returns the builder's rendered text.
        /// </summary>
        public override string ToString()
        {
            var tb = new Utils.ConsoleTableBuilder.TableBuilder();
            tb.AddRow("Name", Name);
            tb.AddRow("Description", Description);
            tb.AddRow("Version", Version);
            // The row label is spelled "DTordalorSystemType" and appears exactly so in the console
            // output.
            tb.AddRow("DTordalorSystemType", TordalorSystemType);
            tb.AddRow("UcmaVersion", UcmaVersion);
            return tb.Output();
        }
    }

    [Serializable]
    public class ConfigItem
    {
        [XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
        public string Name;

        /// <summary>
        /// Type and Value are both plain strings here; nothing in this type converts Value
        /// according to Type.
        /// </summary>
        [XmlAttribute("type", Form = XmlSchemaForm.Unqualified)]
        public string Type;

        [XmlAttribute("value", Form = XmlSchemaForm.Unqualified)]
        public string Value;
    }

    /// <summary>
    /// A named group of configuration entries. ConfigData nests these as
    /// configSections/configSection/configItems/configItem.
    /// </summary>
    [Serializable]
    public class ConfigSection
    {
        [XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
        public string Name;

        [XmlArray("configItems", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("configItem", Form = XmlSchemaForm.Unqualified)]
        public ConfigItem[] ConfigItems;
    }

    [Serializable]
    public class ConfigData
    {
        [XmlArray("configSections", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("configSection", Form = XmlSchemaForm.Unqualified)]
        public ConfigSection[] ConfigSections;
    }

    [Serializable]
    public class LicenseParam
    {
        [XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
        public string Name;

        [XmlAttribute("description", Form = XmlSchemaForm.Unqualified)]
        public string Description;

        [XmlAttribute("value", Form = XmlSchemaForm.Unqualified)]
        public string Value;
    }

    /// <summary>
    /// Parsed license parameters, together with the license as a raw XML string carried in an
    /// attribute, where the serializer escapes its markup.
    /// </summary>
    [Serializable]
    public class TordalorLicenseInfo
    {
        [XmlArray("licenseParams", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("licenseParam", Form = XmlSchemaForm.Unqualified)]
        public LicenseParam[] TordalorLicenseParams;

        [XmlAttribute("rawXml", Form = XmlSchemaForm.Unqualified)]
        public string RawXml;
    }

    /// <summary>
    /// Compares licensed capacity (MaxUsers) with the users currently counted on this server.
    /// </summary>
    [Serializable]
    public class LicenseUsage
    {
        [XmlAttribute("maxUsers", Form = XmlSchemaForm.Unqualified)]
        public int MaxUsers;

        [XmlAttribute("currentServerUsers", Form = XmlSchemaForm.Unqualified)]
        public int CurrentServerUsers;
    }

    [Serializable]
    public class LicenseSessionInfo
    {
        [XmlAttribute("keyInfo", Form = XmlSchemaForm.Unqualified)]
        public string KeyInfo;

        [XmlAttribute("sessionInfo", Form = XmlSchemaForm.Unqualified)]
        public string SessionInfo;

        [XmlAttribute("updateInfo", Form = XmlSchemaForm.Unqualified)]
        public string UpdateInfo;
    }

    /// <summary>
    /// Each address is its own "ServerIp4Addr" item under the "ServerIp4Addrs" wrapper declared on
    /// the response.
    /// </summary>
    [Serializable]
    public class ServerIp4Addr
    {
        [XmlAttribute("ip4Addr", Form = XmlSchemaForm.Unqualified)]
        public string Ip4Addr;

        /// <summary>
        /// Returns the stored address text, so list output shows only the address.
        /// </summary>
        public override string ToString()
        {
            return Ip4Addr.ToString();
        }
    }

	[Serializable]
	public class ServerBindAddr
	{
		[XmlAttribute("bindAddr", Form = XmlSchemaForm.Unqualified)]
		public string BindAddr;

		/// <summary>
		/// Returns the bind address text as stored.
		/// </summary>
		public override string ToString()
		{
			return BindAddr.ToString();
		}
	}

	[Serializable]
    public class TordalorStopParams
    {
        /// <summary>
        /// Kept as a string, so whoever reads it must parse the number of seconds.
        /// </summary>
        [XmlAttribute("stopWaitSecs", Form = XmlSchemaForm.Unqualified)]
        public string StopWaitSecs;


        [XmlAttribute("blockIncomingCalls", Form = XmlSchemaForm.Unqualified)]
        public bool BlockIncomingCalls;
    }

    [Serializable]
    public class TordalorUsersCount
    {
        [XmlAttribute("totalUsers", Form = XmlSchemaForm.Unqualified)]
        public int TotalUsers;

        /// <summary>
        /// Prints just the number, with no label.
        /// </summary>
        public override string ToString()
        {
            return TotalUsers.ToString();
        }
    }

    /// <summary>
    /// Per-user recovery details; the lowercase field names are serialized under the attribute
    /// names given here.
    /// </summary>
    [Serializable]
    public class TordalorUserRecoveryItemResp
    {
        [XmlAttribute("sipUri", Form = XmlSchemaForm.Unqualified)]
        public string SipUri;

        [XmlAttribute("userState", Form = XmlSchemaForm.Unqualified)]
        public string UserState;

        [XmlAttribute("userError", Form = XmlSchemaForm.Unqualified)]
        public string UserError;

        [XmlAttribute("registrar", Form = XmlSchemaForm.Unqualified)]
        public string registrar;

        [XmlAttribute("isPrimary", Form = XmlSchemaForm.Unqualified)]
        public bool isPrimary;

        [XmlAttribute("userServices", Form = XmlSchemaForm.Unqualified)]
        public string userServices;
	}

    [Serializable]
	public class DbgHandlerNameDescription
	{
		[XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
		public string Name;

		[XmlAttribute("description", Form = XmlSchemaForm.Unqualified)]
		public string Description;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create this type during
        /// deserialization; the two-argument constructor is for building instances in code.
        /// </summary>
        public DbgHandlerNameDescription()
        {
        }

        public DbgHandlerNameDescription(string name, string description)
        {
            Name = name;
            Description = description;
        }

        /// <summary>
        /// Returns only the name. This is the text a list or table shows when it prints the object.
        /// </summary>
        public override string ToString()
		{
			return Name;
		}
	}

	[Serializable]
	public class DbgHandlerNameValue
	{
		[XmlAttribute("name", Form = XmlSchemaForm.Unqualified)]
		public string Name;

		[XmlAttribute("value", Form = XmlSchemaForm.Unqualified)]
		public string Value;

		public DbgHandlerNameValue()
		{
		}

		public DbgHandlerNameValue(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public override string ToString()
		{
			return Name;
		}
	}


	/// <summary>
	/// Describes one debug handler: its method name, its description and the parameters it expects,
	/// each as a name/description pair.
	/// </summary>
	[Serializable]
	public class DbgHandlerInfo
	{
		[XmlAttribute("method", Form = XmlSchemaForm.Unqualified)]
		public string Method;

		[XmlAttribute("description", Form = XmlSchemaForm.Unqualified)]
		public string Description;

		[XmlArray("inputParams", Form = XmlSchemaForm.Unqualified)]
		[XmlArrayItem("inputParam", Form = XmlSchemaForm.Unqualified)]
		public DbgHandlerNameDescription[] DbgHandlerInputParams;
	}

	/// <summary>
	/// A titled debug result string. AutoRefreshSecs travels with it in the XML, and its meaning is
	/// up to the client.
	/// </summary>
	[Serializable]
	public class DbgResult
	{
		[XmlAttribute("title", Form = XmlSchemaForm.Unqualified)]
		public string Title;

		/// <summary>
		/// An int attribute is always written, so 0 appears as autoRefreshSecs="0".
		/// </summary>
		[XmlAttribute("autoRefreshSecs", Form = XmlSchemaForm.Unqualified)]
		public int AutoRefreshSecs;

		[XmlAttribute("result", Form = XmlSchemaForm.Unqualified)]
		public string Result;

		public override string ToString()
		{
			return Result;
		}
    }

    /// <summary>
    /// One row of the debug test table; its four attributes line up with the four table columns.
    /// </summary>
    [Serializable]
    public class DbgTestTableRow
    {
        [XmlAttribute("uri", Form = XmlSchemaForm.Unqualified)]
        public string Uri;
        [XmlAttribute("convs", Form = XmlSchemaForm.Unqualified)]
        public int ConversationsCnt;
        [XmlAttribute("calls", Form = XmlSchemaForm.Unqualified)]
        public int CallsCnt;
        [XmlAttribute("dummy", Form = XmlSchemaForm.Unqualified)]
        public string Dummy;

        /// <summary>
        /// Returns the cell values in the fixed order uri, convs, calls, dummy, matching the
        /// four-cell separator row in DbgTestTableResult.ToString.
        /// </summary>
        public string[] Row
        {
            get { return new string[] { Uri, ConversationsCnt.ToString(), CallsCnt.ToString(), Dummy }; }
        }
    }

    /// <summary>
    /// A table-shaped debug result: column descriptors plus typed rows, serialized as "columns" and
    /// "rows" wrappers.
    /// </summary>
    [Serializable]
	public class DbgTestTableResult
	{

		[XmlAttribute("title", Form = XmlSchemaForm.Unqualified)]
		public string Title;

		[XmlAttribute("autoRefreshSecs", Form = XmlSchemaForm.Unqualified)]
		public int AutoRefreshSecs;

		[XmlArray("columns", Form = XmlSchemaForm.Unqualified)]
		[XmlArrayItem("column", Form = XmlSchemaForm.Unqualified)]
		public DbgHandlerNameDescription[] Columns;

        [XmlArray("rows", Form = XmlSchemaForm.Unqualified)]
        [XmlArrayItem("row", Form = XmlSchemaForm.Unqualified)]
        public DbgTestTableRow[] Rows;


        /// <summary>
        /// Renders the header from Columns, then a separator row of four dash cells, then one line
        /// per entry of Rows through each row's Row array. Rows must be non-null here, because the
        /// foreach reads it directly.
        /// </summary>
        public override string ToString()
		{
			var sb = new StringBuilder(100);
			var tb = new Tordalor.Utils.ConsoleTableBuilder.TableBuilder();
			tb.AddRow(Columns);
			tb.AddRow("---", "----", "-----", "-----");

			foreach (var rw in Rows)
				tb.AddRow(rw.Row);

			// The builder's output is the whole result; the StringBuilder only wraps it before
			// returning.
			sb.Append(tb.Output());
			return sb.ToString();
		}

    }
}
