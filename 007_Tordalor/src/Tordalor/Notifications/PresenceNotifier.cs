/*
 * Queries the presence state of a set of targets through a UCMA application endpoint and forwards
 * the changes as HTTP notifications, grouped by notification server. StartGetPresenceRequest
 * stores the instance's single UserRequest and starts a "state" presence query. Each batch of
 * remote presence notifications goes to PresenceNotificationReceived. It uses UpdatePresenceState
 * and PresenceUpdateStateArgs to collect one list of target elements per server, then
 * SendPresenceNotifications sends one notification per server. When the query ends,
 * GetPresenceRequestCompleted reports OK or Failed to the client. The stored UserRequest supplies
 * the ContextTag attached to every outgoing presence notification.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using NLog;
using System.Collections.Generic;
using HttpUtils;
using Tordalor.PresenceApi;
using System;
using System.Text;

namespace Tordalor.Notifications
{
  /// <summary>
  /// Holds one target's presence along with the dictionary for the whole batch; each target in a
  /// batch gets the same dictionary instance, so AddNotifiersToSend adds to it.
  /// </summary>
  public class PresenceUpdateStateArgs : EventArgs {
    public string TargetUri { get; private set; }
    public PresenceAvailability PresenceAvailability { get; private set; }
    public string ActivityToken { get; private set; }

    public Dictionary<string, List<TargetPresenceElement>> NotifsToSend { get; private set; }

    public PresenceUpdateStateArgs(string targetUri, PresenceAvailability availability, string activityToken, Dictionary<string, List<TargetPresenceElement>> notifsToSend) {
      this.TargetUri = targetUri;
      this.PresenceAvailability = availability;
      this.ActivityToken = activityToken;
      this.NotifsToSend = notifsToSend;
    }

    /// <summary>
    /// Builds one TargetPresenceElement, storing availability as the enum's name, and appends that
    /// same instance to each server's list, creating a list the first time a server is seen. For
    /// example, servers {A,B} and two targets leave two elements in each of A's and B's lists; a
    /// server listed twice gets the element twice.
    /// </summary>
    public void AddNotifiersToSend(string[] notifServers) {
      TargetPresenceElement ta = new TargetPresenceElement();
      ta.Target = TargetUri;
      ta.Availability = PresenceAvailability.ToString();
      ta.ActivityToken = ActivityToken;
      foreach (var s in notifServers) {
        List<TargetPresenceElement> list;
        if (!NotifsToSend.TryGetValue(s, out list)) {
          list = new List<TargetPresenceElement>();
          NotifsToSend.Add(s, list);
        }
        list.Add(ta);
      }
    }
  }

  public class PresenceNotifier
  {
    private static Logger log = LogManager.GetCurrentClassLogger();

    public ApplicationEndpoint ApplicationEndpoint { get; private set; }
    public NotificationSender NotificationSender { get; private set; }

    /// <summary>
    /// Only one request for each PresenceNotifier instance is supposed to be used.
    /// </summary>
    public UserRequest UserRequest { get; private set; }

    /// <summary>
    /// NotifServers on this sender supplies the servers that UpdatePresenceState routes every
    /// target to.
    /// </summary>
    public PresenceNotifier(ApplicationEndpoint applicationEndpoint, string[] notifUrls) {
      ApplicationEndpoint = applicationEndpoint;
      NotificationSender = new NotificationSender(notifUrls);
    }

    public void StartGetPresenceRequest(IEnumerable<string> targets, UserRequest userReq) {
      // Created before the try so the catch can still report failure against the caller's request.
      UserReqState state = new UserReqState(userReq, ApplicationEndpoint);
      try {
        // One request per instance; a second call is rejected. That exception is caught below and
        // the caller gets a failure result notification.
        if (UserRequest == null)
          UserRequest = userReq;
        else {
          string err = "Error the object already used by enother request 'GetPresence'";
          log.Warn(err);
          throw new InvalidOperationException(err);
        }
        string[] categoryNames = { "state" };
        // PresenceNotificationReceived handles the incoming presence data, and
        // GetPresenceRequestCompleted receives state back through ar.AsyncState.
        ApplicationEndpoint.PresenceServices.BeginPresenceQuery(targets, categoryNames, PresenceNotificationReceived, GetPresenceRequestCompleted, state);
      }
      catch (Exception ex) {
        string err = "GetPresence failed on BeginPresenceQuery()";
        log.WarnException(err, ex);
        CommonNoticications.SendAsyncResultNotif(state.UserReq, ResponseStatus.Failed, err);//sending response to client - failure
      }
    }

    /// <summary>
    /// The base version sends each target to every server GetServers currently returns; an override
    /// can change the routing by filling e.NotifsToSend differently.
    /// </summary>
    protected virtual void UpdatePresenceState(ref PresenceUpdateStateArgs e) {
      var notifServers = NotificationSender.NotifServers.GetServers();
      e.AddNotifiersToSend(notifServers);
    }

    private void GetPresenceRequestCompleted(IAsyncResult ar) {
      UserReqState state = ar.AsyncState as UserReqState;
      try {
        // EndPresenceQuery surfaces any query failure as an exception, which turns the client
        // response into Failed.
        ApplicationEndpoint.PresenceServices.EndPresenceQuery(ar);
        CommonNoticications.SendAsyncResultNotif(state.UserReq, ResponseStatus.OK, null);//sending response to client - success
      }
      catch (Exception ex) {
        string err = "GetPresence failed on EndPresenceQuery error";
        log.WarnException(err, ex);
        CommonNoticications.SendAsyncResultNotif(state.UserReq, ResponseStatus.Failed, err);//sending response to client - failure
      }
    }

		public void PresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e) {
			// Keyed by server URL and case-insensitive, so URLs that differ only in case share one
			// list; built fresh for each event, so each batch is sent on its own.
			Dictionary<string, List<TargetPresenceElement>> notifsToSend = new Dictionary<string, List<TargetPresenceElement>>(StringComparer.OrdinalIgnoreCase);

			foreach (RemotePresentityNotification notification in e.Notifications)
			{
        string targetUri = notification.PresentityUri;
				// Entries without aggregated state are logged and skipped, not sent.
				if (null == notification.AggregatedPresenceState) {
					log.Warn("Received non-state notification for '{0}'", targetUri);
					continue;
				}

				// Only state changes for others
				if (!targetUri.Equals(ApplicationEndpoint.OwnerUri, StringComparison.OrdinalIgnoreCase))
				{
          var targetAvailability = notification.AggregatedPresenceState.Availability;
          // When there is no Activity the token is null and is sent as null.
          string targetActivityToken = null != notification.AggregatedPresenceState.Activity ? notification.AggregatedPresenceState.Activity.ActivityToken : null;
					log.Info("Received new state notification target: '{0}', state: '{1}', activity: '{2}'",
						targetUri, targetAvailability, targetActivityToken);

          PresenceUpdateStateArgs arg = new PresenceUpdateStateArgs(targetUri, targetAvailability, targetActivityToken, notifsToSend);
          UpdatePresenceState(ref arg);
				}
			}

      // Runs even when nothing was collected; an empty dictionary sends nothing.
      SendPresenceNotifications(notifsToSend);
		}

    private void SendPresenceNotifications(Dictionary<string, List<TargetPresenceElement>> notifsToSend) {
      if (notifsToSend.Count > 0) {
        foreach (var serverElements in notifsToSend) {
          HttpPresenceNotif presNotif = new HttpPresenceNotif(serverElements.Key);
          CommonNotifBody presenceBody = new CommonNotifBody();
          presenceBody.NotifType = NotifType.PresenceNotif;
          TargetPresenceArrayRsp presArrayList = new TargetPresenceArrayRsp();
          presenceBody.TargetPresenceArrayRsp = presArrayList;
          // ContextTag is set only once a request has been started through
          // StartGetPresenceRequest.
          if (UserRequest != null) {
            presArrayList.ContextTag = UserRequest.ContextTag;
          }
          presArrayList.TargetPresenceArray = serverElements.Value.ToArray();
          // Builds a readable summary of the elements for the detailed send, with capacity
          // estimated at 100 characters per element.
          var sb = new StringBuilder(100 * presArrayList.TargetPresenceArray.Length);
          foreach (var element in presArrayList.TargetPresenceArray) {
            sb.AppendFormat("<target='{0}', availability='{1}', activityToken='{2}'>", element.Target, element.Availability, element.ActivityToken);
          }
          // A single-URL sender makes this body go only to its own server, not to every configured
          // URL.
          NotificationSender notifSender = new NotificationSender(new string[] { presNotif.Url });
          notifSender.SendNotifDetailed(presenceBody.NotifType, presenceBody, sb.ToString());
          log.Info("Started http presence state notification to '{0}'", presNotif.Url);
        }
      }
    }
  }
}
