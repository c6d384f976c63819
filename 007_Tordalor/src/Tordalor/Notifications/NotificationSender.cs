/*
 * Sends a serialized CommonNotifBody by asynchronous HTTP POST to each URL held in its
 * NotifServersManager. SendNotifDetailed snapshots and logs the URLs, SendNotif serializes once
 * and starts one post per URL, and PostBytesCompleted ends each post and logs failures.
 */
using HttpUtils;
using NLog;
using System;
using System.Net.Sockets;
using ThreadSafeDict;

namespace Tordalor.Notifications
{
  public class NotificationSender
  {
    private static Logger log = LogManager.GetCurrentClassLogger();

    public NotifServersManager NotifServers { get; private set; }

    public NotificationSender() {
	    NotifServers = new NotifServersManager();
    }
    
    public NotificationSender(string[] notifServers)
    {
      NotifServers = new NotifServersManager();
      if (notifServers != null)
      {
        foreach (var ns in notifServers)
          NotifServers.AddOrUpdateServer(ns, -1);
      }
    }

    public void AddUrl(string url, int expireMinutes) {
      NotifServers.AddOrUpdateServer(url, expireMinutes);
    }
    
    public void AddUrl(string url) {
      NotifServers.AddOrUpdateServer(url, -1);
    }
    
    public void RemoveUrl(string url) {
      NotifServers.RemoveServer(url);
    }

    public void SendNotifDetailed(NotifType notifType, CommonNotifBody notifBody, string details) {
      var notifServers = NotifServers.GetServers();
      if (notifServers.Length == 0)
        return;
      string res = string.Format("Sending '{0}' to ", notifType);
      if (notifServers.Length == 1)
        res += "'" + notifServers[0] + "'";
      else {
        foreach (var url in notifServers)
          res += "'" + url + "'";
      }
      log.Debug(res);
      SendNotif(notifType, notifBody, notifServers);
    }

    private void SendNotif(NotifType notifType, CommonNotifBody notifBody, string[] notifServers) {
      // The type is written into the caller's body object before serialization, so that object is
      // changed too.
      notifBody.NotifType = notifType;
      byte[] bodyBytes = XmlSerializerCache.Instance.Serialize(notifBody);
      foreach (var notifServer in notifServers)
      {
        HttpPresenceNotif notifier = new HttpPresenceNotif(notifServer);
        try {
            // A failure while starting one post is logged, and the loop goes on to the remaining
            // URLs.
            notifier.BeginPostBytes(bodyBytes, 1024, PostBytesCompleted, notifier);
        }
        catch (Exception ex) {
          log.WarnException("Error sending notification", ex);
        }
      }
    }

    private void PostBytesCompleted(IAsyncResult ar) {
      HttpPresenceNotif self = ar.AsyncState as HttpPresenceNotif;
      try {
        self.EndPostBytes(ar);
      }
      catch (Exception ex) {
        log.WarnException("Error sending notification", ex);
      }
    }
  }
}
