/*
 * Keeps one user endpoint's contact list subscribed through ContactGroupServices and forwards each
 * contact-group notification as an HTTP notification to the URLs held by its NotificationSender.
 * The constructor hooks three endpoint events through SetCallbacks(true). StartRequest then begins
 * either a subscription or a refresh, and the matching completion callback reports OK or Failed
 * for the originating UserRequest. Incoming notifications pass a filter in
 * ContactGroupNotification and are turned into a ContactListNotif by SendContactListNotif. The
 * handlers are unhooked when the endpoint terminates, when the subscription drops to Terminated or
 * Idle, or when a completion runs with no owner set.
 */
using Tordalor.PresenceApi;
using System;
using Microsoft.Rtc.Collaboration;
using NLog;
using Microsoft.Rtc.Collaboration.Contacts;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration.ContactsGroups;
using Microsoft.Rtc.Collaboration.Presence;
using HttpUtils;

namespace Tordalor.Notifications
{
  public class GetContactListNotifier
  {
    private static Logger log = LogManager.GetCurrentClassLogger();

    public string User { get; private set; }
    public UserEndpoint UserEndpoint { get; set; }
    public NotificationSender NotificationSender { get; private set; }
    /// <summary>
    /// A public delegate field rather than an event, so other code can assign or clear it; it
    /// receives the delta number before each contact list post.
    /// </summary>
    public EventHandler<UpdateSerialNumberArgs> UpdateSerialNumber;
    public object Owner { get; private set; }

    public void SetOwner(object owner) {
      Owner = owner;
    }

    /// <summary>
    /// Counts notifications handed to SendContactListNotif, including those it skips for lack of
    /// URLs; zero lets the first full notification through.
    /// </summary>
    public int NofificationCounter { get; private set; }

    public GetContactListNotifier(object owner, string user, UserEndpoint userEndpoint, string[] notifUrls)
    {
      Owner = owner;
      User = user;
      UserEndpoint = userEndpoint;
      NofificationCounter = 0;
      NotificationSender = new NotificationSender(notifUrls);

      // Handlers are attached before any subscription starts, so notifications from the first
      // subscribe are caught.
      SetCallbacks(true);
    }

    /// <summary>
    /// An idle service gets a new subscription. An active one is refreshed, unless the request
    /// wants changes only, which throws OperationFailureException and starts nothing. Begin errors
    /// are logged and rethrown, so no result notification is sent for them.
    /// </summary>
    public void StartRequest(UserRequest getContactListRequest) {
      UserReqState state = new UserReqState(getContactListRequest, UserEndpoint);

      if (UserEndpoint.ContactGroupServices.CurrentState == CollaborationSubscriptionState.Idle) {
        try {
          UserEndpoint.ContactGroupServices.BeginSubscribe(CgsSubscribeCompleted, state);
        }
        catch (Exception ex) {
          log.WarnException("ContactGroupServices.BeginSubscribe error", ex);
          throw;
        }
      }
      else {
        if (getContactListRequest.ContactListChangesOnly) {
          throw new OperationFailureException("Ignoring request for contact list because user is already registered for notifications and changesOnly was specified");
        }
        else {
          log.Debug("Refreshing contact list because changesOnly wasn't specified");
          try {
            UserEndpoint.ContactGroupServices.BeginRefresh(CgsRefreshCompleted, state);
          }
          catch (Exception ex) {
            log.WarnException("ContactGroupServices.BeginRefresh error", ex);
            throw;
          }
        }
      }
    }

    private void userEndpoint_StateChanged(object sender, LocalEndpointStateChangedEventArgs e)
    {
        if (e.State == LocalEndpointState.Terminated)
            SetCallbacks(false);
    }

    private void CgsSubscriptionStateChange(object sender, PresenceSubscriptionStateChangedEventArgs e)
    {
      // Terminated and Idle both mean no subscription remains; the warning is skipped while the
      // endpoint is terminating or terminated.
      if (e.State == CollaborationSubscriptionState.Terminated || e.State == CollaborationSubscriptionState.Idle)
      {
        LocalEndpoint endpoint = (sender as ContactGroupServices).SubscriberEndpoint;
        if (endpoint.State != LocalEndpointState.Terminating && endpoint.State != LocalEndpointState.Terminated)
        {
          log.Warn("User '{0}' contact group state changed '{1}' -> '{2}' while UserEndpoint state is '{3}'",
            endpoint.OwnerUri, e.PreviousState, e.State, endpoint.State);
        }
        SetCallbacks(false);
      }
    }

    private void CgsSubscribeCompleted(IAsyncResult ar)
    {
      UserReqState state = ar.AsyncState as UserReqState;
      ContactGroupServices cgs = (state.State as UserEndpoint).ContactGroupServices;

      try {
        // With no owner the handlers are removed before EndSubscribe, so no later contact
        // notifications are relayed; the result is still reported to the client.
        if (Owner == null)
          SetCallbacks(false);
        cgs.EndSubscribe(ar);
        CommonNoticications.SendAsyncResultNotif(state.UserReq, ResponseStatus.OK, null);
      }
      catch (Exception ex) {
        string err = "ContactGroupServices.EndSubscribe error";
        log.WarnException(err, ex);
        CommonNoticications.SendAsyncResultNotif(state.UserReq, ResponseStatus.Failed, err);
      }
    }

    /// <summary>
    /// Removing with a new delegate works because delegates to the same method on the same target
    /// compare equal. Removing an absent handler does nothing, so unhooking more than once is
    /// harmless.
    /// </summary>
    private void SetCallbacks(bool set)
    {
      if (set)
      {
        UserEndpoint.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(userEndpoint_StateChanged);
        UserEndpoint.ContactGroupServices.NotificationReceived += new EventHandler<ContactGroupNotificationEventArgs>(ContactGroupNotification);
        UserEndpoint.ContactGroupServices.SubscriptionStateChange += new EventHandler<PresenceSubscriptionStateChangedEventArgs>(CgsSubscriptionStateChange);
      }
      else
      {
        UserEndpoint.StateChanged -= new EventHandler<LocalEndpointStateChangedEventArgs>(userEndpoint_StateChanged);
        UserEndpoint.ContactGroupServices.NotificationReceived -= new EventHandler<ContactGroupNotificationEventArgs>(ContactGroupNotification);
        UserEndpoint.ContactGroupServices.SubscriptionStateChange -= new EventHandler<PresenceSubscriptionStateChangedEventArgs>(CgsSubscriptionStateChange);
      }
    }

    private void CgsRefreshCompleted(IAsyncResult ar)
    {
      UserReqState state = ar.AsyncState as UserReqState;
      ContactGroupServices cgs = (state.State as UserEndpoint).ContactGroupServices;

      try
      {
        if (Owner == null)
          SetCallbacks(false);
        cgs.EndRefresh(ar);
        CommonNoticications.SendAsyncResultNotif(state.UserReq, ResponseStatus.OK, null);
      }
      catch (Exception ex) {
        string err = "ContactGroupServices.EndRefresh error";
        log.WarnException(err, ex);
        CommonNoticications.SendAsyncResultNotif(state.UserReq, ResponseStatus.Failed, err);
      }
    }

    private void ContactGroupNotification(object sender, ContactGroupNotificationEventArgs e)
    {
      // Example: with an owner set, the first full notification (counter 0) is sent and the
      // counter becomes 1; a later full one is dropped while deltas still pass. Without an owner
      // every notification passes.
      if (Owner == null || !e.IsFullNotification || NofificationCounter == 0) {
        SendContactListNotif(e);
        ++NofificationCounter;
      }
    }

    private void SendContactListNotif(ContactGroupNotificationEventArgs arg) {
      // With no URLs nothing is built and UpdateSerialNumber is not raised.
      if (this.NotificationSender.NotifServers.NotifServersCount == 0)
        return;
      CommonNotifBody body = new CommonNotifBody();
      ContactListNotif cln = new ContactListNotif();
      body.ContactListNotif = cln;
      cln.User = this.User;
      cln.FullNotification = arg.IsFullNotification;
      cln.SerialNum = arg.DeltaNumber;
      cln.contacts = new ContactNotif[arg.Contacts.Count];
      for (int i = 0; i < arg.Contacts.Count; ++i) {
        ContactNotif cn = new ContactNotif();
        cln.contacts[i] = cn;
        cn.PublishOperation = arg.Contacts[i].Operation.ToString();
        cn.Uri = arg.Contacts[i].Item.Uri;
        // Group ids 1, 4 and 7 become "1, 4, 7"; a null or empty array gives an empty string.
        if (arg.Contacts[i].Item.GroupIds != null && arg.Contacts[i].Item.GroupIds.Length > 0) {
          string ids = arg.Contacts[i].Item.GroupIds[0].ToString();
          for (int j = 1; j < arg.Contacts[i].Item.GroupIds.Length; j++)
            ids += ", " + arg.Contacts[i].Item.GroupIds[j].ToString();
          cn.GroupIds = ids;
        }
        else
          cn.GroupIds = "";
      }
      cln.groups = new GroupNotif[arg.Groups.Count];
      for (int i = 0; i < arg.Groups.Count; ++i) {
        GroupNotif gn = new GroupNotif();
        cln.groups[i] = gn;
        gn.Id = arg.Groups[i].Item.GroupId;
        gn.Name = arg.Groups[i].Item.Name;
      }

      string details = string.Format("user='{0}', serialNum='{1}', isFullNotification='{2}', contactsCount='{3}'",
        body.ContactListNotif.User, body.ContactListNotif.SerialNum, body.ContactListNotif.FullNotification,
        body.ContactListNotif.contacts.Length);

      if (this.UpdateSerialNumber != null)
        UpdateSerialNumber.Invoke(this, new UpdateSerialNumberArgs(body.ContactListNotif.SerialNum));
      NotificationSender.SendNotifDetailed(NotifType.ContactList, body, details);
    }
  }
}
