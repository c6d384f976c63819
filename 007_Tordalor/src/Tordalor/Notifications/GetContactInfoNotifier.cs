/*
 * Fetches contact cards, out-of-office notes and personal notes for a list of contacts through a
 * one-time remote presence subscription, then posts them to notification URLs. GetContactInfo
 * creates a RemotePresenceView and attaches a OneTimeRpvContext, which holds the request and a
 * case-insensitive dictionary of pending targets. It hooks both event handlers and subscribes to
 * the contacts plus one extra configured target. Notifications become ContactInfoNotif items that
 * are sent on, and failed subscriptions send a per-contact failed result. Both handlers remove
 * handled targets from the shared dictionary; when at most one entry remains, the view is
 * terminated asynchronously and RpvTerminated sends an OK result.
 */
using System;
using System.Collections.Generic;
using NLog;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration.Presence;
using HttpUtils;
using System.Collections.ObjectModel;
using System.Web;

namespace Tordalor.Notifications
{
    public class GetContactInfoNotifier
    {
        /// <summary>
        /// Added as the first target of every view and kept in its target dictionary; both handlers
        /// skip its events, so it is never removed, which is why termination is triggered at a
        /// count of one rather than zero.
        /// </summary>
        private string _rpvDummyWorkaroundTarget; // "GetContactInfo shuld fail if subscribed targer is user's URI" workaround
        public string User { get { return UserEndpoint.OwnerUri; } }
        public NotificationSender NotificationSender { get; private set; }
        public UserEndpoint UserEndpoint { get; private set; }

        /// <summary>
        /// The NotificationSender built here from notifUrls supplies the default servers used when
        /// a notification has no request context.
        /// </summary>
        public GetContactInfoNotifier(UserEndpoint ep, string[] notifUrls, string RpvDummyWorkaroundTarget)
        {
            UserEndpoint = ep;
            _rpvDummyWorkaroundTarget = RpvDummyWorkaroundTarget;
            NotificationSender = new NotificationSender(notifUrls);
        }

        /// <summary>
        /// The handlers cast the view's ApplicationContext to OneTimeRpvContext, so any view passed
        /// here must carry that context or null.
        /// </summary>
        public void RegisterCallbacks(RemotePresenceView rpv)
        {
            rpv.PresenceNotificationReceived += new EventHandler<RemotePresentitiesNotificationEventArgs>(RpvPresenceNotificationReceived);
            rpv.SubscriptionStateChanged += new EventHandler<RemoteSubscriptionStateChangedEventArgs>(RpvSubscriptionStateChanged);
        }

        /// <summary>
        /// Each call builds its own view and returns once the subscription has started; results
        /// arrive later through the two handlers.
        /// </summary>
        public void GetContactInfo(UserRequest contactInfoRequest)
        {
            RemotePresenceView rpv = new RemotePresenceView(UserEndpoint);
            //Workaround for GetContactInfo error if got failed subscription of user URI

            Dictionary<string, string> targets = new Dictionary<string, string>(contactInfoRequest.ContactUris.Length + 1, StringComparer.OrdinalIgnoreCase);
            // The context shares this dictionary instance with the handlers, which remove answered
            // or failed URIs from it. It ignores case and is sized for the contacts plus the extra
            // target.
            OneTimeRpvContext context = new OneTimeRpvContext(contactInfoRequest, targets);

            List<RemotePresentitySubscriptionTarget> rpvTargets = new List<RemotePresentitySubscriptionTarget>(contactInfoRequest.ContactUris.Length + 1);
            // The context is set before subscribing so events raised by the subscription can
            // already find it.
            rpv.ApplicationContext = context;

            // Handlers are attached before StartSubscribingToPresentities so that no early
            // notification or state change is missed.
            RegisterCallbacks(rpv);
            rpvTargets.Add(new RemotePresentitySubscriptionTarget(_rpvDummyWorkaroundTarget));
            targets.Add(_rpvDummyWorkaroundTarget, null);
            foreach (string s in contactInfoRequest.ContactUris)
            {
                if (s != null)
                {
                    rpvTargets.Add(new RemotePresentitySubscriptionTarget(s));
                    // The indexer is used so repeated URIs collapse into one entry: "sip:a@x" and
                    // "SIP:A@x" give one dictionary key but two subscription targets. Null URIs
                    // are skipped entirely.
                    targets[s] = null;
                }
            }
            try
            {
                rpv.StartSubscribingToPresentities(rpvTargets);
            }
            catch (Exception e)
            {
                log.WarnException("Start SubscribingToPresentities error", e);
                // The error is logged and rethrown to the caller as is.
                throw;
            }
        }

        /// <summary>
        /// Only Failed states are acted on. Each failed contact target is dropped from the context
        /// and gets its own "failed" result notice. The extra target is skipped.
        /// </summary>
        private void RpvSubscriptionStateChanged(object sender, RemoteSubscriptionStateChangedEventArgs e)
        {
            RemotePresenceView rpv = sender as RemotePresenceView;

            // Declared outside the loop so a context found for one failure is reused for later
            // ones in the same batch; it is nulled after termination, so further failures in that
            // batch only log.
            OneTimeRpvContext context = null;

            foreach (KeyValuePair<RealTimeAddress, RemotePresentityStateChange> kpair in e.SubscriptionStateChanges)
            {
                log.Debug("Traget of GetCardInfo '{0}' changed state to '{1}'", kpair.Key.Uri, kpair.Value.State);

                if (kpair.Value.State == RemotePresentitySubscriptionState.Failed)
                {
                    if (kpair.Key.Uri.Equals(_rpvDummyWorkaroundTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (rpv.ApplicationContext != null)
                    {
                        context = (OneTimeRpvContext)rpv.ApplicationContext;
                    }

                    if (context != null)
                    {
                        context.Targets.Remove(kpair.Key.Uri);
                        string error = string.Format("can not access contact '{0}'", kpair.Key.Uri);
                        CommonNoticications.SendAsyncResultNotif(context.UserRequest, ResponseStatus.Failed, error);

                        // With contacts A and B the dictionary holds {extra, A, B}. A failing
                        // leaves 2 entries, and B failing leaves 1, which starts termination.
                        if (context.Targets.Count <= 1)
                        {
                            // Handlers are detached and the context cleared so late events from
                            // this view are ignored. Removal works with new delegates because
                            // delegate equality compares target and method.
                            context.Targets.Clear();
                            //remove context from rpv
                            rpv.SubscriptionStateChanged -= new EventHandler<RemoteSubscriptionStateChangedEventArgs>(RpvSubscriptionStateChanged);
                            rpv.PresenceNotificationReceived -= new EventHandler<RemotePresentitiesNotificationEventArgs>(RpvPresenceNotificationReceived);
                            rpv.ApplicationContext = null;
                            // The state carries the view and the request, so RpvTerminated can end
                            // the termination and report OK. A request whose contacts all fail
                            // thus gets one failed notice per contact, then OK.
                            rpv.BeginTerminate(new AsyncCallback(RpvTerminated), new RpvTerminatedState(rpv, context.UserRequest));
                            context = null;
                        }

                    }
                    else
                    {
                        // Reached when the context was already cleared by an earlier termination.
                        log.Info("User '{0}' subscription target '{1}' is terminated", User, kpair.Key.Uri);
                    }
                }
            }
        }

        private void RpvPresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
        {
            RemotePresenceView rpv = sender as RemotePresenceView;

            List<ContactInfoNotif> contactInfoNotifList = new List<ContactInfoNotif>(e.Notifications.Count);
            OneTimeRpvContext context = null;
            // Read once before the loop; the local stays set even after the context is cleared
            // below, so the whole batch still goes to the request's URL.
            if (rpv.ApplicationContext != null)
            {
                context = (OneTimeRpvContext)rpv.ApplicationContext;
            }

            foreach (RemotePresentityNotification notif in e.Notifications)
            {
                if (notif.PresentityUri.Equals(_rpvDummyWorkaroundTarget, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ContactInfoNotif contactInfoNotif = ContactInfoNotifItem(notif);

                if (contactInfoNotif != null)
                {
                    contactInfoNotifList.Add(contactInfoNotif);
                    // ApplicationContext is checked again because termination inside this loop
                    // clears it; later items in the batch are still collected, but nothing more is
                    // removed or terminated.
                    if (context != null && rpv.ApplicationContext != null)
                    {
                        // A URI missing from the dictionary, such as a repeat notification for an
                        // answered contact, is only logged.
                        if (!context.Targets.Remove(notif.PresentityUri))
                        {
                            log.Warn("One time rpv target '{0}' not found", notif.PresentityUri);
                        }
                        if (context.Targets.Count <= 1)
                        {
                            rpv.ApplicationContext = null;
                            rpv.BeginTerminate(new AsyncCallback(RpvTerminated), new RpvTerminatedState(rpv, context.UserRequest));
                        }

                    }
                }
            }


            // Nothing is sent for a batch made only of the extra target or of empty items. Without
            // a context, the default servers are used instead of the request's URL and tag.
            if (contactInfoNotifList.Count > 0)
            {
                if (context != null)
                {
                    SendContactInfoNotif(contactInfoNotifList, context.NotifUrl, context.ContextTag);
                }
                else
                {
                    SendContactInfoNotif(contactInfoNotifList);
                }
            }
        }

        /// <summary>
        /// If EndTerminate throws, no OK result is sent for the request.
        /// </summary>
        private void RpvTerminated(IAsyncResult ar)
        {

            RpvTerminatedState terminatedState = ar.AsyncState as RpvTerminatedState;

            terminatedState.RemotePresenceView.EndTerminate(ar);
            CommonNoticications.SendAsyncResultNotif(terminatedState.UserRequest, ResponseStatus.OK, null);
        }

        /// <summary>
        /// Returns null when the notification has no card and no notes, so empty items are never
        /// sent. Categories are passed along only to find the card's publish time.
        /// </summary>
        private ContactInfoNotif ContactInfoNotifItem(RemotePresentityNotification notif)
        {
            if (notif.ContactCard == null && notif.OutOfOfficeNote == null && notif.PersonalNote == null)
            {
                //if contatInfo is ampty, no need send notification
                return null;
            }

            ContactInfoNotif othContactInfoNotif = new ContactInfoNotif();

            if (notif.ContactCard != null)
            {
                othContactInfoNotif.ContactCard = new ContactCardNotif();
                InitContactCardNotif(othContactInfoNotif.ContactCard, notif.ContactCard, notif.Categories);
            }

            if (notif.OutOfOfficeNote != null)
            {
                othContactInfoNotif.OutOfOfficeNote = new NoteNotif();
                othContactInfoNotif.OutOfOfficeNote.Message = notif.OutOfOfficeNote.Message;
                // The note type enum is sent as its name string.
                othContactInfoNotif.OutOfOfficeNote.NoteType = notif.OutOfOfficeNote.NoteType.ToString();
            }

            if (notif.PersonalNote != null)
            {
                othContactInfoNotif.PersonalNote = new NoteNotif();
                othContactInfoNotif.PersonalNote.Message = notif.PersonalNote.Message;
                othContactInfoNotif.PersonalNote.NoteType = notif.PersonalNote.NoteType.ToString();
            }

            // True only for SourceNetwork.SameEnterprise; any other source gives false.
            othContactInfoNotif.IsSameEnterprise = notif.SourceNetwork == SourceNetwork.SameEnterprise;
            othContactInfoNotif.ContactUri = notif.PresentityUri;

            return othContactInfoNotif;
        }

        private void InitContactCardNotif(ContactCardNotif contactCardNotif, ContactCard contactCard, Collection<PresenceCategoryWithMetaData> metaDataCategories)
        {
            contactCardNotif.Company = contactCard.Company;
            contactCardNotif.Department = contactCard.Department;
            contactCardNotif.Description = contactCard.Description;
            contactCardNotif.DisplayName = contactCard.DisplayName;
            contactCardNotif.EmailAddress = contactCard.EmailAddress;
            contactCardNotif.IconUri = contactCard.IconUri;
            contactCardNotif.IsAllowedToShowPhoto = contactCard.IsAllowedToShowPhoto;
            contactCardNotif.IsAutomatedService = contactCard.IsAutomatedService;
            contactCardNotif.JobTitle = contactCard.JobTitle;
            contactCardNotif.OfficeLocation = contactCard.OfficeLocation;
            contactCardNotif.PersonalWebUrl = contactCard.PersonalWebUrl;

            // PhoneNumbers stays unset when the card has none, rather than becoming an empty
            // array.
            if (contactCard.PhoneNumbers != null && contactCard.PhoneNumbers.Count > 0)
            {
                contactCardNotif.PhoneNumbers = new PhoneNumberNotif[contactCard.PhoneNumbers.Count];

                for (int i = 0; i < contactCard.PhoneNumbers.Count; i++)
                {
                    PhoneNumberNotif phoneNotif = new PhoneNumberNotif();

                    phoneNotif.DisplayString = contactCard.PhoneNumbers[i].DisplayString;
                    phoneNotif.PhoneType = contactCard.PhoneNumbers[i].PhoneType;
                    phoneNotif.Uri = contactCard.PhoneNumbers[i].Uri;
                    contactCardNotif.PhoneNumbers[i] = phoneNotif;
                }
            }

            contactCardNotif.PhotoHashValue = contactCard.PhotoHashValue;
            contactCardNotif.PhotoUri = contactCard.PhotoUri;

            if (contactCard.PhysicalAddress != null)
            {
                PhysicalAddressNotif addressNotif = new PhysicalAddressNotif();

                addressNotif.AddressType = contactCard.PhysicalAddress.AddressType;
                addressNotif.CityCode = contactCard.PhysicalAddress.CityCode;
                addressNotif.Country = contactCard.PhysicalAddress.Country;
                addressNotif.State = contactCard.PhysicalAddress.State;
                addressNotif.Street = contactCard.PhysicalAddress.Street;
                addressNotif.ZipCode = contactCard.PhysicalAddress.ZipCode;

                contactCardNotif.PhysicalAddress = addressNotif;
            }

            contactCardNotif.PresentityType = contactCard.PresentityType;

            // find latest publish time form contact card metadata categopies
            DateTime latestCardPublishTime = DateTime.MinValue;
            // Keeps the latest PublishTime among categories named "contactCard" in any case. For
            // publish times t1 < t2, t2 wins; with no such category the value stays
            // DateTime.MinValue, whose Ticks is 0.
            foreach (PresenceCategoryWithMetaData category in metaDataCategories)
            {
                if (category.Category.CategoryName.Equals("contactCard", StringComparison.OrdinalIgnoreCase))
                {
                    if (category.PublishTime.CompareTo(latestCardPublishTime) > 0)
                    {
                        latestCardPublishTime = category.PublishTime;
                    }
                }
            }

            contactCardNotif.LatestPublishTicks = latestCardPublishTime.Ticks;
        }

        private void SendContactInfoNotif(List<ContactInfoNotif> contactInfoNotifList, string notifUrl, string contextTag)
        {
            // Wraps the request's single URL in an array for the general overload.
            SendContactInfoNotif(contactInfoNotifList, new string[] { notifUrl }, contextTag);
        }

        private void SendContactInfoNotif(List<ContactInfoNotif> contactInfoNotifList, string[] notifUrls, string contextTag)
        {

            NotifBody notifBody = new NotifBody();
            ContactInfoNotifList contactInfoNotifs = new ContactInfoNotifList();
            contactInfoNotifs.contactInfoNotifs = contactInfoNotifList.ToArray();
            contactInfoNotifs.User = User;
            // A null tag is sent as an empty string.
            contactInfoNotifs.ContextTag = contextTag != null ? contextTag : "";
            notifBody.ContactInfoNotifList = contactInfoNotifs;

            string notifDescription = string.Format("User='{0}', contactInfoNotifs.Count='{1}'", notifBody.ContactInfoNotifList.User, notifBody.ContactInfoNotifList.contactInfoNotifs.Length);
            // A new sender is built for the given URLs instead of reusing the shared
            // NotificationSender property.
            NotificationSender notifSender = new NotificationSender(notifUrls);
            notifSender.SendNotifDetailed(NotifType.ContactInfo, notifBody, notifDescription);
        }

        private void SendContactInfoNotif(List<ContactInfoNotif> contactInfoNotifList)
        {
            // Takes the server list from the shared sender; when it is empty the notification is
            // dropped without logging.
            string[] notifUrls = NotificationSender.NotifServers.GetServers();
            if (notifUrls.Length == 0)
            {
                return;
            }

            SendContactInfoNotif(contactInfoNotifList, notifUrls, null);
        }

        /// <summary>
        /// One logger is shared by all instances of the class.
        /// </summary>
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
    }
}
