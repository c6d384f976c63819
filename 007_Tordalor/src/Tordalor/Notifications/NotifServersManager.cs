/*
 * Tracks notification server URLs, each with an expiry time, in a thread-safe dictionary whose
 * keys compare case-insensitively. AddOrUpdateServer creates an entry or extends its expiry.
 * ExpireServers removes every entry whose expiry has passed and raises NotifServersExipred with
 * their URLs. ServerInfo also keeps the previously recorded expiry, so callers can tell whether
 * the expiry changed since it was last saved.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreadSafeDict;

namespace Tordalor.Notifications
{
	internal class ServerInfo
	{
		public DateTime ExpireTimeUtc { get; private set; }
		public DateTime ExpireTimeUtc_PrevDb { get; private set; }

		public ServerInfo(int expireMinutes) {
			this.ExpireTimeUtc_PrevDb = DateTime.MinValue;
			this.ExpireTimeUtc = DateTime.MinValue;
			// Both times start at MinValue, so after this Refresh the previous time is still
			// MinValue and a new entry counts as changed right away.
			Refresh(expireMinutes);
		}

		public bool IsNeedUpdateExpityItemDb()
		{
			return this.ExpireTimeUtc_PrevDb != this.ExpireTimeUtc;
		}

		/// <summary>
		/// Reports the new expiry ticks once per change. After returning true it marks the value as
		/// recorded, so a second call returns false with zero until Refresh runs again.
		/// </summary>
		public bool GetRefreshExpiryTime(out long expiryUtcTics) {
			if (ExpireTimeUtc_PrevDb != ExpireTimeUtc) {
				expiryUtcTics = ExpireTimeUtc.Ticks;
				ExpireTimeUtc_PrevDb = ExpireTimeUtc;
				return true;
			}
			expiryUtcTics = 0;
			return false;
		}

		public void Refresh(int expireMinutes) {
			ExpireTimeUtc_PrevDb = ExpireTimeUtc;
			ExpireTimeUtc = DateTime.UtcNow.AddMinutes(expireMinutes);
		}

		/// <summary>
		/// Rounds down: 90 seconds left gives 1, and an expiry already passed gives 0.
		/// </summary>
		public int RemainExpiryMunutes() {
			if (ExpireTimeUtc.Ticks > DateTime.UtcNow.Ticks) {
				return (int)TimeSpan.FromTicks(ExpireTimeUtc.Ticks - DateTime.UtcNow.Ticks).TotalMinutes;
			}
			else {
                            return 0;
			}
		}
	}

  public class NotifServersManager
  {
    private ThreadSafeDictionary<string, ServerInfo> _notifServers;

    public DateTime GetServerExpireTimeUtc(string notifServer) {
      ServerInfo si;
      if (_notifServers.TryGetValue(notifServer, out si)) {
        return si.ExpireTimeUtc;
      }
      return DateTime.MinValue;
    }

    public NotifServersManager() {
      _notifServers = new ThreadSafeDictionary<string, ServerInfo>(StringComparer.OrdinalIgnoreCase);
    }

    public event EventHandler<NotifServersExipredEventArgs> NotifServersExipred;

    public string[] GetServers() {
      return _notifServers.Keys.ToArray();
    }

    public void AddOrUpdateServer(string notifServer, int expireMinutes)
    {
      ServerInfo servInfo;
      if (_notifServers.TryGetValue(notifServer, out servInfo))
      {
        servInfo.Refresh(expireMinutes);
      }
      else
      {
        servInfo = new ServerInfo(expireMinutes);
        _notifServers.Add(notifServer, servInfo);
      }
    }

    public bool RemoveServer(string notiServer)
    {
      return _notifServers.Remove(notiServer);
    }

    public void ExpireServers()
    {
      DateTime now = DateTime.UtcNow;
      List<string> expiredServers = new List<string>();
      // Keys are copied first so removal inside the loop does not touch the collection being
      // enumerated; TryGetValue covers a key removed in the meantime.
      foreach (string ns in _notifServers.Keys.ToArray())
      {
        ServerInfo servInfo;
        if (_notifServers.TryGetValue(ns, out servInfo) && servInfo.ExpireTimeUtc < now)
        {
          _notifServers.Remove(ns);
          expiredServers.Add(ns);
        }
      }

      if (NotifServersExipred != null && expiredServers.Count > 0)
        NotifServersExipred(this, new NotifServersExipredEventArgs(expiredServers.ToArray()));
    }

    public int NotifServersCount {
      get { return _notifServers.Count; }
    }
  }

public class NotifServersExipredEventArgs : EventArgs
{
    public string[] ExpiredServers { get; private set; }
    public NotifServersExipredEventArgs(string[] expiredServers) {
      this.ExpiredServers = expiredServers;
    }
}
}
