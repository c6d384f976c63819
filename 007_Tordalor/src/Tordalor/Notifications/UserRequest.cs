/*
 * Holds one client request's parameters: identity fields set by the constructor, plus optional
 * settings that handlers fill in afterward, with defaults chosen in the constructor.
 */
using Microsoft.Rtc.Collaboration.Presence;
using System.Collections.Generic;

namespace Tordalor.Notifications
{
  public class UserRequest
  {
    public string User { get; private set; }
    public string NotifUrl { get; private set; }
    public int Expires { get; private set; }
    public string ReqMethod { get; private set; }
    public string ReqId { get; private set; }
    /// <summary>
    /// When true, GetContactListNotifier.StartRequest rejects the request if contact notifications
    /// are already active, instead of refreshing.
    /// </summary>
    public bool ContactListChangesOnly { get; set; }
    public int ContactListSerialNum { get; set; }
    public bool SyncRegisterResponce { get; set; }
    public bool DisableInstantMessages { get; set; }
    public string InstantMessageText { get; set; }
    public string InstantMessageDestinationUri { get; set; }
    public bool NotifyOnSuccess { get; set; }
    public ICollection<PresenceCategory> PublishStates { get; set; }
    public string[] ContactUris { get; set; }
    public string AvailableExtendedAction { get; set; }
    /// <summary>
    /// PresenceNotifier copies this into presence notification bodies; it defaults to an empty
    /// string, not null.
    /// </summary>
    public string ContextTag { get; set; }
    public bool WakeupNotifEnable { get; set; }

    public UserRequest(string user, string notifUrl, int expires, string reqMethod, string reqId) {
      User = user;
      NotifUrl = notifUrl;
      Expires = expires;
      ReqMethod = reqMethod;
      ReqId = reqId;
      ContactListChangesOnly = false;
      // The serial number defaults to -1. PublishStates starts null, and the instant message text
      // and destination are left null.
      ContactListSerialNum = -1;
      SyncRegisterResponce = false;
      PublishStates = null;
      DisableInstantMessages = false;
      NotifyOnSuccess = false;
      AvailableExtendedAction = "";
      ContextTag = "";
      WakeupNotifEnable = false;
    }
  }
}
