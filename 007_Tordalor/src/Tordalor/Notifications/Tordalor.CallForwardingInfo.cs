/*
 * Holds one user's call forwarding settings. It reads them from a routing XML document, changes
 * them from XMPP-supplied values, and writes them back as routing XML. The constructor
 * deserializes the XML, reads the client flags, wait times and named target lists from its
 * preamble, and derives a mode and a target from them. SetMode with strings checks and normalizes
 * a new mode and target, and UpdateLists copies another instance's settings and merges its lists.
 * Serialize rebuilds the flags and groups from the current mode. The two mode lookup tables are
 * filled only by the constructor, so every other method relies on construction having finished.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using NLog;
using Tordalor.Blf;
using Tordalor.PresenceApi.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreadSafeDict;

namespace Tordalor.Notifications
{
    public class CallForwardingInfo
    {

        /// <summary>
        /// Upper limit, in seconds, for the wait accepted by SetMode. A larger value is not clamped
        /// to 60 but replaced with 0: for example, 90 becomes 0.
        /// </summary>
        const int maxWaitBeforeForwardSeconds = 60;
        /// <summary>
        /// Lookup tables between mode names and enum values, filled by InitPermanentData. Keys are
        /// the enum's ToString names, and the default string comparer is used, so a mode string
        /// from XMPP must match a name exactly, including case.
        /// </summary>
        private Dictionary<string, CallForwardingModes> _modeStrToEnum;
        private Dictionary<CallForwardingModes, string> _modeEnumToStr;
        public CallForwardingModes CallForwardingMode { get; private set; }
        public string ModeStr { get; private set; }
        /// <summary>
        /// Holds a SIP URI when a target applies, or the placeholder "none" otherwise. Serialize
        /// writes it into the "forwardto" or "simultaneous_ring" group.
        /// </summary>
        public string TargetPhoneOrUri { get; private set; }
        /// <summary>
        /// Named target lists from the preamble, keyed by list name such as "forwardto" or "team".
        /// Stays null until a parsed document or a merge supplies at least one list.
        /// </summary>
        public ThreadSafeDictionary<string, targettype[]> Lists { get; private set; }
        /// <summary>
        /// Serialize writes this as the "user" wait item. The constructor stores the parsed "user"
        /// wait in WaitUser and sets this to 0.
        /// </summary>
        public int WaitBeforeForward { get; private set; }
        public int WaitTotal { get; private set; }
        public int WaitUser { get; private set; }
        public int WaitTeam1 { get; private set; }
        public int WaitTeam2 { get; private set; }
        public bool WorkHoursOnly { get; private set; }
        /// <summary>
        /// The document as it was deserialized by the constructor; SetMode, UpdateLists and
        /// Serialize do not change it.
        /// </summary>
        public routingtype RoutingType { get; private set; }


        static Logger log = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Copies the scalar settings of another instance. Lists and RoutingType are not copied;
        /// UpdateLists calls this first and then merges the lists.
        /// </summary>
        public void SetMode(CallForwardingInfo o)
        {
            CallForwardingMode = o.CallForwardingMode;
            ModeStr = o.ModeStr;
            TargetPhoneOrUri = o.TargetPhoneOrUri;
            WaitBeforeForward = o.WaitBeforeForward;
            WorkHoursOnly = o.WorkHoursOnly;
            WaitTotal = o.WaitTotal;
            WaitUser = o.WaitUser;
            WaitTeam1 = o.WaitTeam1;
            WaitTeam2 = o.WaitTeam2;
        }

        /// <summary>
        /// Registers all eight modes in both tables. Each reverse entry is built by reading back
        /// the entry just added, so the two tables stay inverse to each other.
        /// </summary>
        private void InitPermanentData()
        {
            _modeStrToEnum = new Dictionary<string, CallForwardingModes>();
            _modeEnumToStr = new Dictionary<CallForwardingModes, string>();

            _modeStrToEnum[CallForwardingModes.NotInitedJet.ToString()] = CallForwardingModes.NotInitedJet;
            _modeEnumToStr[_modeStrToEnum[CallForwardingModes.NotInitedJet.ToString()]] = CallForwardingModes.NotInitedJet.ToString();

            _modeStrToEnum[CallForwardingModes.TurnOff.ToString()] = CallForwardingModes.TurnOff;
            _modeEnumToStr[_modeStrToEnum[CallForwardingModes.TurnOff.ToString()]] = CallForwardingModes.TurnOff.ToString();

            _modeStrToEnum[CallForwardingModes.ForwardToTarget.ToString()] = CallForwardingModes.ForwardToTarget;
            _modeEnumToStr[_modeStrToEnum[CallForwardingModes.ForwardToTarget.ToString()]] = CallForwardingModes.ForwardToTarget.ToString();

            _modeStrToEnum[CallForwardingModes.ForwardToVocemail.ToString()] = CallForwardingModes.ForwardToVocemail;
            _modeEnumToStr[_modeStrToEnum[CallForwardingModes.ForwardToVocemail.ToString()]] = CallForwardingModes.ForwardToVocemail.ToString();

            _modeStrToEnum[CallForwardingModes.ForwardToDelegates.ToString()] = CallForwardingModes.ForwardToDelegates;
            _modeEnumToStr[_modeStrToEnum[CallForwardingModes.ForwardToDelegates.ToString()]] = CallForwardingModes.ForwardToDelegates.ToString();

            _modeStrToEnum[CallForwardingModes.SimultaneousRingWithTarget.ToString()] = CallForwardingModes.SimultaneousRingWithTarget;
            _modeEnumToStr[_modeStrToEnum[CallForwardingModes.SimultaneousRingWithTarget.ToString()]] = CallForwardingModes.SimultaneousRingWithTarget.ToString();

            _modeStrToEnum[CallForwardingModes.SimultaneousRingWithTeam.ToString()] = CallForwardingModes.SimultaneousRingWithTeam;
            _modeEnumToStr[_modeStrToEnum[CallForwardingModes.SimultaneousRingWithTeam.ToString()]] = CallForwardingModes.SimultaneousRingWithTeam.ToString();

            _modeStrToEnum[CallForwardingModes.SimultaneousRingWithDelegates.ToString()] = CallForwardingModes.SimultaneousRingWithDelegates;
            _modeEnumToStr[_modeStrToEnum[CallForwardingModes.SimultaneousRingWithDelegates.ToString()]] = CallForwardingModes.SimultaneousRingWithDelegates.ToString();
        }


        /// <summary>
        /// Applies a mode, target, wait and work-hours flag received over XMPP, and throws
        /// ArgumentException when a value is rejected. Properties are assigned as the checks run,
        /// so mode, ModeStr and TargetPhoneOrUri may already hold new values when a later check
        /// throws.
        /// </summary>
        public void SetMode(string modeFromXmpp, string targetFromXmpp, int waitBeforeForwardFromXmpp, bool workHoursOnly, UserEndpoint userEndpoint)
        {

            // arguments check
            CallForwardingModes mode;
            // A null modeFromXmpp makes Dictionary.TryGetValue throw ArgumentNullException rather
            // than the ArgumentException below.
            if (_modeStrToEnum.TryGetValue(modeFromXmpp, out mode) == false)
            {
                throw new ArgumentException(string.Format("Unknown value '{0}' at argument 'mode'", modeFromXmpp));
            }
            CallForwardingMode = mode;
            ModeStr = modeFromXmpp;

            // if target present check that its a correct phone uri
            TargetPhoneOrUri = "none";
            // A null or empty target leaves the placeholder "none". Whether a target is required
            // is checked only further down.
            if (!string.IsNullOrEmpty(targetFromXmpp))
            {
                // A target that begins with "sip:" is treated as a SIP URI. This form is refused
                // in SimultaneousRingWithTarget mode, which accepts only phone numbers.
                if (targetFromXmpp.StartsWith("sip:"))
                {
                                // now it contains sip URI
                                if (CallForwardingMode == CallForwardingModes.SimultaneousRingWithTarget)
                    {
                        var error = string.Format("Error illegal target '{0}', in mode 'SimultaneousRingWithTarget' expected phone only", targetFromXmpp);
                        log.Warn(error);
                        throw new ArgumentException(error);
                    }

                    SipUriParser sipTarget;
                    if (SipUriParser.TryParse(targetFromXmpp, out sipTarget) == false)
                    {
                        var error = string.Format("Error parsing URI: '{0}'", targetFromXmpp);
                        log.Warn(error);
                        throw new ArgumentException(error);
                    }
                    // Stores the parser's string form of the URI, so the stored text can differ in
                    // layout from the input.
                    TargetPhoneOrUri = sipTarget.ToString();
                    // already sip:, no need to normalize
                }
                else
                {
                    // Phone branch: the number is parsed first as "tel:" plus the raw text. If
                    // that fails, it is parsed as "tel:+" plus the trimmed text, so a number sent
                    // without its leading plus can still be accepted.
                    SipUriParser sipTarget;
                                // now it is a phone number only
                                if (SipUriParser.TryParse("tel:" + targetFromXmpp, out sipTarget) == false)
                    {
                        if (SipUriParser.TryParse("tel:+" + targetFromXmpp.Trim(), out sipTarget) == false)
                        {
                            var error = string.Format("Error parsing Phone: '{0}'", targetFromXmpp);
                            log.Warn(error);
                            throw new ArgumentException(error);
                        }
                    }

                    // normalize to E164
                    string dialString = TordalorRemotePresenceManager.NormalizeDialedNumber(userEndpoint, sipTarget.ToString().Replace("tel:", ""));
                    // The "tel:" scheme is removed from the parsed form before normalization. An
                    // empty result from TordalorRemotePresenceManager.NormalizeDialedNumber
                    // rejects the target.
                    if (string.IsNullOrEmpty(dialString))
                    {
                        var error = string.Format("Failed to normalize dialed number for '{0}'", targetFromXmpp);
                        log.Warn(error);
                        throw new ArgumentException(error);
                    }
                    // Rewrites the tel URI as a SIP URI that carries the normalized number as its
                    // user part, with the user=phone parameter.
                    sipTarget.Scheme = "sip";
                    sipTarget.User = dialString;
                    sipTarget.UserParameter = "phone";

                    // setup target variable
                    if (userEndpoint.OwnerUri != null && userEndpoint.OwnerUri.StartsWith("sip:"))
                    {
                        // The host is borrowed from the endpoint owner's SIP URI. If OwnerUri is
                        // null or does not begin with "sip:", TargetPhoneOrUri stays "none" even
                        // though the number parsed and normalized.
                        SipUriParser sipUri;
                        if (SipUriParser.TryParse(userEndpoint.OwnerUri, out sipUri) == false)
                        {
                            var error = string.Format("Error parsing URI: '{0}'", userEndpoint.OwnerUri);
                            log.Warn(error);
                            throw new ArgumentException(error);
                        }
                        sipTarget.HostAndPort = sipUri.HostAndPort;
                        TargetPhoneOrUri = sipTarget.ToString();
                    }
                }
            }

            // Target-based modes need a non-empty target. This check runs after the target
            // handling, so an empty target still reaches it with "none" stored.
            if ((CallForwardingMode == CallForwardingModes.ForwardToTarget ||
                 CallForwardingMode == CallForwardingModes.SimultaneousRingWithTarget) &&
                 string.IsNullOrEmpty(targetFromXmpp))
            {
                var error = string.Format("Error: illegal 'target' argument '{0}' used when 'mode' = '{1}'", targetFromXmpp, modeFromXmpp);
                log.Warn(error);
                throw new ArgumentException(error);
            }

            // Accepted range is 0 to 60 inclusive. For example, 45 is kept, while -5 and 61 are
            // both replaced with 0 and a warning is logged.
            if (waitBeforeForwardFromXmpp < 0)
            {
                log.Warn(string.Format("Illegal value '{0}' of parameter 'waitBeforeForward', it will be set '0'", waitBeforeForwardFromXmpp));
                WaitBeforeForward = 0;
            }
            else if (waitBeforeForwardFromXmpp > maxWaitBeforeForwardSeconds)
            {
                log.Warn(string.Format("Illegal value '{0}' of parameter 'waitBeforeForward', it will be set '0'", waitBeforeForwardFromXmpp, maxWaitBeforeForwardSeconds));
                WaitBeforeForward = 0;
            }
            else
            {
                WaitBeforeForward = waitBeforeForwardFromXmpp;
            }

            WorkHoursOnly = workHoursOnly;
        }

        /// <summary>
        /// Builds the settings from routing XML. Parse failures are written to the event log and
        /// rethrown as OperationFailureException; no partial object results.
        /// </summary>
        public CallForwardingInfo(string xml)
        {
            InitPermanentData();

            // ---- default values ----
            routingtype routingXml = null;
            try
            {
                // Deserialization goes through the shared serializer cache. Any exception it
                // throws is caught by the catch block below.
                routingXml = HttpUtils.XmlSerializerCache.Instance.DeserializeFromString<routingtype>(xml);
                RoutingType = routingXml;
            }
            catch
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.ParsingFailure, "Can not parse routing XML: {0}", xml);
                throw new OperationFailureException("Can not parse routing XML");
            }

            // Starts at 0 because the preamble's "user" wait is stored in WaitUser, not here.
            WaitBeforeForward = 0;

            // Preamble items are handled in document order. Later flags or wait items of the same
            // name overwrite earlier ones.
            foreach (var pitem in routingXml.preamble.Items)
            {
                if (pitem == null)
                    continue;

                // Items other than flags, wait and list objects are skipped without a warning.
                if (pitem is flagstype)
                {
                    var flagsData = (flagstype)pitem;
                    if (flagsData == null || flagsData.name == null || flagsData.value == null)
                    {
                        log.Warn("Error on parsing object of 'flagstype'");
                        continue;
                    }
                    // Only a flags item named "clientflags", matched case-insensitively, sets the
                    // mode. Contains below compares whole array elements exactly.
                    if (flagsData.name.Equals("clientflags", StringComparison.OrdinalIgnoreCase))
                    {
                        // find 'work_hours'
                        if (flagsData.value.Contains("work_hours"))
                        {
                            // Work-hours restriction is true only when "work_hours" appears as one
                            // whole element of the array.
                            WorkHoursOnly = true;
                        }
                        else
                        {
                            WorkHoursOnly = false;
                        }

                        // found values
                        if (flagsData.value.Length == 1 && flagsData.value.Contains(""))
                        {
                            // A single empty flag means forwarding is off. For example, { "" }
                            // gives TurnOff, which is also what Serialize writes for that mode.
                            CallForwardingMode = CallForwardingModes.TurnOff;
                        }
                        else if (flagsData.value.Contains("forward_immediate") &&
                                !flagsData.value.Contains("enablecf"))
                        {
                            // "forward_immediate" without "enablecf" sends calls to voicemail;
                            // with "enablecf" it forwards to a target instead.
                            CallForwardingMode = CallForwardingModes.ForwardToVocemail;
                        }
                        else if (flagsData.value.Contains("forward_immediate") &&
                                 flagsData.value.Contains("enablecf"))
                        {
                            CallForwardingMode = CallForwardingModes.ForwardToTarget;
                            // Placeholder only; the real target is taken from the "forwardto" list
                            // after all items are read.
                            TargetPhoneOrUri = "none";  // just invalid phone number
                                                        // later will read configuration of group 'forwardto'
                        }
                        else if (flagsData.value.Contains("delegate_ring") &&
                                 flagsData.value.Contains("forward_audio_app_invites") &&
                                 flagsData.value.Contains("skip_primary"))
                        {
                            CallForwardingMode = CallForwardingModes.ForwardToDelegates;
                        }

                        // but if we have any simultaneous_ring - then expect its just one of:
                        if (flagsData.value.Contains("simultaneous_ring"))
                        {
                            // These checks run after the chain above and override it. For example,
                            // {"forward_immediate","enablecf","team_ring"} ends as
                            // SimultaneousRingWithTeam. "team_ring" also wins over
                            // "simultaneous_ring". If no check matches at all, the mode keeps its
                            // previous value.
                            CallForwardingMode = CallForwardingModes.SimultaneousRingWithTarget;
                            TargetPhoneOrUri = "none";
                        }
                        if (flagsData.value.Contains("team_ring"))
                        {
                            CallForwardingMode = CallForwardingModes.SimultaneousRingWithTeam;
                        }
                        else if (flagsData.value.Contains("delegate_ring") &&
                                 flagsData.value.Contains("forward_audio_app_invites") &&
                              !flagsData.value.Contains("skip_primary"))
                        {
                            // Delegate ringing without "skip_primary" also rings the user. For
                            // example, {"delegate_ring","forward_audio_app_invites"} gives
                            // SimultaneousRingWithDelegates.
                            CallForwardingMode = CallForwardingModes.SimultaneousRingWithDelegates;
                        }
                    }
                }
                else if (pitem is waittype)
                {
                    var waitType = (waittype)pitem;
                    if (waitType == null || waitType.name == null)
                    {
                        log.Warn("Error on parsing object of 'waittype'");
                        continue;
                    }
                    // A wait item without seconds is ignored. A non-numeric value makes int.Parse
                    // throw FormatException, which leaves the constructor.
                    if (waitType.seconds == null)
                        continue;
                    int seconds = int.Parse(waitType.seconds);
                    // Names are matched case-insensitively. A name other than user, team1, team2
                    // or total is ignored.
                    if (waitType.name.Equals("user", StringComparison.OrdinalIgnoreCase))
                    {
                        WaitUser = seconds;
                    }
                    if (waitType.name.Equals("team1", StringComparison.OrdinalIgnoreCase))
                    {
                        WaitTeam1 = seconds;
                    }
                    if (waitType.name.Equals("team2", StringComparison.OrdinalIgnoreCase))
                    {
                        WaitTeam2 = seconds;
                    }
                    if (waitType.name.Equals("total", StringComparison.OrdinalIgnoreCase))
                    {
                        WaitTotal = seconds;
                    }
                }
                else if (pitem is listtype)
                {
                    var listType = (listtype)pitem;
                    if (listType == null || listType.name == null)
                    {
                        log.Warn("Error on parsing object of 'listtype'");
                        continue;
                    }

                    if (listType.name != null)
                    {
                        // Lists is created only when the first list appears, so documents without
                        // lists leave it null.
                        if (Lists == null)
                        {
                            Lists = new ThreadSafeDictionary<string, targettype[]>();
                        }

                        // A duplicate name is only logged; the later list replaces the earlier
                        // one.
                        if (Lists.Keys.Contains(listType.name))
                        {
                            log.Warn("Duplicated list {0}", listType.name);
                        }
                        Lists[listType.name] = listType.target;
                    }
                }
            }

            // Derives the mode name from the final enum value, using the table filled at the start
            // of the constructor.
            ModeStr = _modeEnumToStr[CallForwardingMode];

            // The target is the first entry of the "forwardto" list with ";user=phone" removed.
            // For example, "sip:a@b;user=phone" becomes "sip:a@b". The round trip through
            // GetForwardTo keeps any application text appended to the URI.
            if (CallForwardingMode == CallForwardingModes.ForwardToTarget)
            {
                var targetsWrap = SerializeList("forwardto", GetForwardTo());
                if (targetsWrap != null && targetsWrap.target != null && targetsWrap.target.Length > 0)
                {
                    var forwardToTargetUri = targetsWrap.target[0].uri;
                    TargetPhoneOrUri = forwardToTargetUri.Replace(";user=phone", "");
                }
            }
            else if (CallForwardingMode == CallForwardingModes.SimultaneousRingWithTarget)
            {
                // Same derivation as above, but taken from the first entry of the
                // "simultaneous_ring" list.
                var targetsWrap = SerializeList("simultaneous_ring", GetSimultaneousRingGroup());
                if (targetsWrap != null && targetsWrap.target != null && targetsWrap.target.Length > 0)
                {
                    var forwardToTargetUri = targetsWrap.target[0].uri;
                    TargetPhoneOrUri = forwardToTargetUri.Replace(";user=phone", "");
                }
            }
            else
            {
                TargetPhoneOrUri = "none";
            }
        }


        /// <summary>
        /// Takes the scalar settings of another instance, then merges its lists into this one.
        /// Names only in the other instance are added, and names present in both are replaced when
        /// lengths differ or the arrays are different objects. Names only in this instance are
        /// kept. When this instance has no lists, it takes the other's dictionary object itself, so
        /// both then share it.
        /// </summary>
        public void UpdateLists(CallForwardingInfo o)
        {
            SetMode(o);

            if (o.Lists == null)
                return;

            if (Lists == null)
            {
                Lists = o.Lists;
                return;
            }

            // The key snapshot is taken before merging. The debug dump below therefore covers only
            // names that existed before the merge, showing their updated contents.
            var oldKeys = Lists.Keys.ToArray<string>();
            var newKeys = o.Lists.Keys.ToArray<string>();
            foreach (var listName in newKeys)
            {
                if (!Lists.ContainsKey(listName))
                {
                    Lists[listName] = o.Lists[listName];
                }
                else
                {
                    int lenOld = 0;
                    if (Lists[listName] != null)
                    {
                        lenOld = Lists[listName].Length;
                    }
                    int lenNew = 0;
                    if (o.Lists[listName] != null)
                    {
                        lenNew = o.Lists[listName].Length;
                    }
                    // Arrays are compared by reference, so a different array with equal contents
                    // still replaces the stored one.
                    if (lenOld != lenNew || Lists[listName] != o.Lists[listName])
                    {
                        Lists[listName] = o.Lists[listName];
                    }
                }
            }

            foreach (var listName in oldKeys)
            {
                log.Debug("---- list : '{0}'", listName);
                if (Lists[listName] != null)
                {
                    foreach (var target in Lists[listName])
                    {
                        log.Debug("----------------- '{0}'", target.uri);
                    }
                }
            }
        }

        /// <summary>
        /// Fixed-name wrappers around GetTargetGroup, one for each list that Serialize writes.
        /// </summary>
        public string[] GetForwardTo()
        {
            return GetTargetGroup("forwardto");
        }

        public string[] GetTeamCallGroup()
        {
            return GetTargetGroup("team");
        }

        public string[] GetDelegateGroup()
        {
            return GetTargetGroup("delegates");
        }

        public string[] GetSimultaneousRingGroup()
        {
            return GetTargetGroup("simultaneous_ring");
        }

        public string[] GetBreakthroughGroup()
        {
            return GetTargetGroup("breakthrough");
        }

        /// <summary>
        /// Returns null when there are no lists, the name is absent, or its array is null.
        /// Otherwise each target becomes its URI, followed by a space and its application when one
        /// is set. For example, uri "sip:x@y" with application "z" gives "sip:x@y z".
        /// </summary>
        public string[] GetTargetGroup(string groupName)
        {
            if(Lists == null)
            {
                return null;
            }
            if (Lists.Keys.ToArray().Contains(groupName) && Lists[groupName] != null)
            {
                var targets = Lists[groupName];
                var ret = new List<string>();
                foreach (var t in targets)
                {
                    if (t.application != null)
                    {
                        ret.Add(t.uri + " " + t.application);
                    }
                    else
                    {
                        ret.Add(t.uri);
                    }
                }
                return ret.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Wraps strings as targets that carry only a URI. Null input gives a list with an empty
        /// target array rather than a null one.
        /// </summary>
        public Tordalor.PresenceApi.Serialization.listtype SerializeList(string name, string[] targets)
        {
            var listTargetsWrap = new List<Tordalor.PresenceApi.Serialization.targettype>();
            if (targets != null)
            {
                foreach (var target in targets)
                {
                    Tordalor.PresenceApi.Serialization.targettype item = new Tordalor.PresenceApi.Serialization.targettype();
                    item.uri = target;
                    listTargetsWrap.Add(item);
                }
            }

            var listItem = new Tordalor.PresenceApi.Serialization.listtype() { name = name, target = listTargetsWrap.ToArray() };
            return listItem;
        }

        /// <summary>
        /// Builds routing XML from the current state. Every group is written, and the mode decides
        /// the flags and may override the forwardto or simultaneous_ring group.
        /// </summary>
        public string Serialize(UserEndpoint userEndpoint)
        {
            // fill 'works hours only'
            string[] flags = null;

            // Groups are rebuilt from Lists through GetTargetGroup, so any application text ends
            // up inside the target URI.
            var teamGroup = SerializeList("team", GetTeamCallGroup());
            var delegatesGroup = SerializeList("delegates", GetDelegateGroup());
            var simultaneousGroup = SerializeList("simultaneous_ring", GetSimultaneousRingGroup());
            var breakthroughGroup = SerializeList("breakthrough", GetBreakthroughGroup());
            var forwardToGroup = SerializeList("forwardto", GetForwardTo());
            string forwardToPhoneCalc = TargetPhoneOrUri;

            // These blocks each replace the flags, and at most one matches the mode. NotInitedJet
            // matches none and leaves flags null.
            if (CallForwardingMode == CallForwardingModes.TurnOff)
            {
                flags = new string[] { "" };
            }

            if (CallForwardingMode == CallForwardingModes.ForwardToVocemail)
            {
                flags = new string[] { "forward_immediate" };
                // Voicemail forwarding writes the "forwardto" group with no targets.
                forwardToGroup.target = null; // no need for extra 'forwardto' group
            }

            if (CallForwardingMode == CallForwardingModes.ForwardToTarget)
            {
                // The "forwardto" group is replaced by the single current target. A value without
                // "sip:" gets ";user=phone" appended, mirroring the suffix removed by the
                // constructor.
                flags = new string[] { "enablecf", "forward_immediate" };

                targettype forwardToPhoneTarget = new targettype();
                if (forwardToPhoneCalc.StartsWith("sip:"))
                {
                    forwardToPhoneTarget.uri = forwardToPhoneCalc;
                }
                else
                {
                    forwardToPhoneTarget.uri = forwardToPhoneCalc + ";user=phone";
                }
                forwardToGroup.target = new[] { forwardToPhoneTarget };
            }

            if (CallForwardingMode == CallForwardingModes.ForwardToDelegates)
            {
                flags = new string[] { "delegate_ring", "forward_audio_app_invites", "skip_primary" };
            }

            if (CallForwardingMode == CallForwardingModes.SimultaneousRingWithTarget)
            {
                // Same target handling as ForwardToTarget, written into the "simultaneous_ring"
                // group instead.
                flags = new string[] { "simultaneous_ring" };

                targettype simultaneousPhoneTarget = new targettype();
                if (forwardToPhoneCalc.StartsWith("sip:"))
                {
                    simultaneousPhoneTarget.uri = forwardToPhoneCalc;
                }
                else
                {
                    simultaneousPhoneTarget.uri = forwardToPhoneCalc + ";user=phone";
                }
                simultaneousGroup.target = new[] { simultaneousPhoneTarget };
            }

            if (CallForwardingMode == CallForwardingModes.SimultaneousRingWithTeam)
            {
                flags = new string[] { "team_ring" };
            }

            if (CallForwardingMode == CallForwardingModes.SimultaneousRingWithDelegates)
            {
                flags = new string[] { "delegate_ring", "forward_audio_app_invites" };
            }

            // Work hours are written by appending to the last flag rather than adding an element.
            // For example, {"delegate_ring","forward_audio_app_invites"} ends with
            // "forward_audio_app_invites work_hours", and TurnOff's { "" } becomes { " work_hours"
            // }.
            if (WorkHoursOnly && flags != null && flags.Length > 0)
            {
                // concat with existing
                flags[flags.Length - 1] += " work_hours";
            }

            // Fixed document header; none of these values come from the instance state.
            var routing = new routingtype();
            routing.name = "rtcdefault";
            routing.preamble = new preambletype();
            routing.version = "2";
            routing.minSupportedClientVersion = "4.0.0.0";

            var flagsItem = new flagstype();
            flagsItem.name = "clientflags";
            flagsItem.value = flags;

            // All four wait items are always written. "user" takes WaitBeforeForward, and the
            // others take the values parsed by the constructor or copied by SetMode.
            var waitTotalItem = new waittype();
            waitTotalItem.name = "total";
            waitTotalItem.seconds = string.Format("{0}", WaitTotal);

            var waitItem = new waittype();
            waitItem.name = "user";
            waitItem.seconds = string.Format("{0}", WaitBeforeForward);

            var waitTeam1Item = new waittype();
            waitTeam1Item.name = "team1";
            waitTeam1Item.seconds = string.Format("{0}", WaitTeam1);

            var waitTeam2Item = new waittype();
            waitTeam2Item.name = "team2";
            waitTeam2Item.seconds = string.Format("{0}", WaitTeam2);

            // Preamble order: flags, the four waits, then the forwardto, team, delegates,
            // simultaneous_ring and breakthrough groups.
            routing.preamble.Items = new object[] { flagsItem, waitTotalItem, waitItem, waitTeam1Item, waitTeam2Item, forwardToGroup, teamGroup, delegatesGroup, simultaneousGroup, breakthroughGroup };

            var ret = HttpUtils.XmlSerializerCache.Instance.SerializeToString(routing, true, false);
            return ret;
        }

        /// <summary>
        /// Returns null without an endpoint or without a target value. Otherwise it delegates to
        /// TordalorRemotePresenceManager and returns its result even when that result is empty,
        /// logging a warning in that case.
        /// </summary>
        public string ResolveNotifTarget(UserEndpoint userEndpoint, string rawTarget)
        {
            if (userEndpoint != null && !string.IsNullOrEmpty(TargetPhoneOrUri))
            {
                var ret = TordalorRemotePresenceManager.ResolveNotifTarget(userEndpoint, rawTarget);
                if (string.IsNullOrEmpty(ret))
                {
                    log.Warn("Failed to find target notification for '{0}'", rawTarget);
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Same guard and pass-through as ResolveNotifTarget, using the manager's number
        /// normalization instead.
        /// </summary>
        public string NormalizeDialedNumber(UserEndpoint userEndpoint, string rawTarget)
        {
            if (userEndpoint != null && !string.IsNullOrEmpty(TargetPhoneOrUri))
            {
                var ret = TordalorRemotePresenceManager.NormalizeDialedNumber(userEndpoint, rawTarget);
                if (string.IsNullOrEmpty(ret))
                {
                    log.Warn("Failed to normalize dialed number for '{0}'", rawTarget);
                }
                return ret;
            }
            return null;
        }
    }
}
