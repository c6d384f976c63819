/*
 * Keeps an in-memory list of team call member URIs for one user endpoint, refreshed from the
 * owner's own "routing" presence category. The constructor subscribes to the endpoint's presence
 * notifications and state changes. Each routing notification is parsed as XML, and the target uri
 * attributes of the list named "team" replace the current list. Readers and the refresh all take
 * _syncRoot, so a lookup sees either the old list or the new one. Both handlers are removed when
 * the endpoint terminates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using NLog;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Tordalor.Intercept
{
    public class TeamCallGroup
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The prefix itself has no meaning; it only has to match the one bound to the routing
        /// namespace in ProcessRoutingCategoryNotification.
        /// </summary>
        private static string _myNs = "z";

        private static string _teamCallListXpath = string.Format("/{0}:routing/{0}:preamble/{0}:list[@name='team']",
            _myNs);

        /// <summary>
        /// Empty until the first routing notification with a team list arrives, so IsTeamCallMember
        /// returns false for everyone before then.
        /// </summary>
        private List<string> _teamCallMembers;

        public UserEndpoint UserEndpoint { get; private set; }

        private object _syncRoot = new Object();

        public TeamCallGroup(UserEndpoint userEndpoint)
        {
            UserEndpoint = userEndpoint;
            _teamCallMembers = new List<string>();
            userEndpoint.StateChanged += UserEndpointStateChanged;
            userEndpoint.LocalOwnerPresence.PresenceNotificationReceived += LocalOwnerPresenceNotificationReceived;
        }

        public string[] GetTeamCallMembers()
        {
            lock (_syncRoot)
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                return _teamCallMembers.ToArray();
            }
        }

        public bool IsTeamCallMember(string uri)
        {
            lock (_syncRoot)
            {
                // Uses a case-insensitive ordinal comparison of URIs.
                return _teamCallMembers.Contains(uri, StringComparer.OrdinalIgnoreCase);
            }
        }

        private void LocalOwnerPresenceNotificationReceived(object sender, LocalPresentityNotificationEventArgs e)
        {
            LocalOwnerPresence localOwnerPresence = sender as LocalOwnerPresence;
            string user = ((PublishSubscribeSession) localOwnerPresence).SubscriberEndpoint.OwnerUri;

            HandlePresenceCategoryNotifications(user, e.SelfUsageCategories);
        }

        private void HandlePresenceCategoryNotifications(string user, Collection<PresenceCategoryWithMetaData> categoryList)
        {
            foreach (var item in categoryList)
            {
                if (item.Name == "routing")
                {
                    ProcessRoutingCategoryNotification(item);
                }
            }
        }

        private void UserEndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            if (e.State == LocalEndpointState.Terminated)
            {
                UserEndpoint.LocalOwnerPresence.PresenceNotificationReceived -= LocalOwnerPresenceNotificationReceived;
                UserEndpoint.StateChanged -= UserEndpointStateChanged;
            }
        }

        private void ProcessRoutingCategoryNotification(PresenceCategoryWithMetaData routingCategory)
        {
            string notificationData = routingCategory.Category.GetCategoryDataXml();

            var categouryDataDoc = new XmlDocument();
            try
            {
                categouryDataDoc.LoadXml(notificationData);
                var xmlNsmgr = new XmlNamespaceManager(categouryDataDoc.NameTable);
                xmlNsmgr.AddNamespace(_myNs, "http://schemas.microsoft.com/02/2006/sip/routing");
                XmlNode teamCallListNode = categouryDataDoc.SelectSingleNode(_teamCallListXpath, xmlNsmgr);
                // A routing document without a team list leaves the current members unchanged.
                if (teamCallListNode == null)
                {
                    return;
                }

                lock (_syncRoot)
                {
                    // Cleared and refilled under one lock, so no reader sees a half-built list;
                    // targets without a uri attribute are skipped.
                    _teamCallMembers.Clear();
                    foreach (XmlNode targetNode in teamCallListNode.SelectNodes(_myNs + ":target", xmlNsmgr))
                    {
                        XmlAttribute uriAttribute = targetNode.Attributes["uri"];
                        if (uriAttribute != null)
                        {
                            string teamCallMemberUri = uriAttribute.Value;
                            _teamCallMembers.Add(teamCallMemberUri);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If LoadXml fails on malformed XML, the exception comes before the lock is taken,
                // so the previous list stays in place.
                log.WarnException("Error processing routing category notification", ex);
            }
        }
    }
}
