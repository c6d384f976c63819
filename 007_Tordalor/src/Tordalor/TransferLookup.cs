/*
 * Process-wide registry of calls waiting to be established for a transfer. AddCall stores a
 * TransferCallInfo under a new integer key, and that key is later handed to TryGetAndRemoveCall to
 * claim the entry. A cleanup timer on the shared timer wheel fires 60 seconds after it is started,
 * removes entries older than 60 seconds and begins terminating their calls. It re-arms itself only
 * while a younger entry remains. The dictionary and key counter are static but are created and
 * used through the lazily built Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;

using ThreadSafeDict;
using NLog;

namespace Tordalor
{
	public sealed class TransferLookup
	{
		private static Logger log = LogManager.GetCurrentClassLogger();

		#region Singleton elements
		private static volatile TransferLookup _instance = null;
		private static object _syncRoot = new Object();

		#endregion Singleton elements

		/// <summary>
		/// Keys come from Interlocked.Increment, so concurrent AddCall calls get distinct keys
		/// starting at 1.
		/// </summary>
		private static int _callIndex = 0; // to be incremented

		private static TimeSpan _maxTransferWait = TimeSpan.FromSeconds(60);
		private static ThreadSafeDictionary<int, TransferCallInfo> _callToEstablishDict;

		private TimerItem _cleanupTimer;

		public int AddCall(TransferCallInfo transferCallInfo)
		{
			int callIndex = Interlocked.Increment(ref _callIndex);
			log.Info("Adding transfer call to table with key: '{0}'", callIndex);
			_callToEstablishDict.Add(callIndex, transferCallInfo);

			// start the cleanup timer if not already started
			_cleanupTimer.Start();
			
			return callIndex;
		}

		/// <summary>
		/// On success the entry leaves the table, so cleanup will no longer terminate its call. On
		/// a miss, transferCallInfo is null and false is returned.
		/// </summary>
		public bool TryGetAndRemoveCall(int callIndex, out TransferCallInfo transferCallInfo)
		{
			if (_callToEstablishDict.TryGetValue(callIndex, out transferCallInfo))
			{
				// as thread safe
				_callToEstablishDict.RemoveSafe(callIndex);
				log.Info("Found and removed transfer call with key: '{0}'", callIndex);
				return true;
			}
			transferCallInfo = null;
			log.Warn("Transfer call not found. Key: '{0}'", callIndex);
			return false;
		}

		private TransferLookup()
		{
			_callToEstablishDict = new ThreadSafeDictionary<int, TransferCallInfo>();

			// init cleanup timer as not started
			_cleanupTimer = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, _maxTransferWait);
			_cleanupTimer.Expired +=_cleanupTimer_Expired;
		}

		/// <summary>
		/// Works on a snapshot of the keys and re-checks each one, since entries can be removed
		/// concurrently. Example: an entry 70 seconds old is past the limit, so it is removed and
		/// its call terminated. An entry 30 seconds old only sets doRestartTimer, which keeps
		/// cleanup running.
		/// </summary>
		void _cleanupTimer_Expired(object sender, EventArgs e)
		{
			TimerItem ti = sender as TimerItem;

			// grab a list of current keys
			List<int> keys = new List<int>(_callToEstablishDict.Keys);
			DateTime nowUtc = DateTime.UtcNow;
			DateTime cleanUpLimitUtc = nowUtc - _maxTransferWait;

			// set when an entry is still too young to clean up
			Boolean doRestartTimer = false;

			log.Debug("Transfer cleanup timer woke up with {0} keys found", keys.Count);

			foreach (int key in keys)
			{
				// The TransferCallInfo might have been removed by another path
				// and terminated there, in that case we do nothing and continue
				TransferCallInfo transferCallInfo = null;
				if (_callToEstablishDict.TryGetValue(key, out transferCallInfo))
				{
					if (transferCallInfo.createDateTimeUtc < cleanUpLimitUtc)
					{
						log.Warn("Transfer cleanup will try to delete this old entry");
						// Termination starts only when this Remove succeeds.
						if (_callToEstablishDict.Remove(key))
						{
							// actually remove it
							transferCallInfo.CallToEstablish.BeginTerminate(CleanupCallTerminate, transferCallInfo.CallToEstablish);
							log.Info("Transfer cleanup removed entry and started call termination");
						}
						else
						{
							log.Warn("Transfer cleanup remove fail ??");
						}
					}
					else
					{
						doRestartTimer = true;
						log.Info("Transfer cleanup not removing entry yet");
					}
				}
			}

			// restart the cleanup timer while entries remain
			if (doRestartTimer)
			{
				ti.Start();
			}
			return;
		} // _cleanupTimer_Expired

		#region Singleton implementation
		/// <summary>
		/// Double-checked locking on the volatile field makes the private constructor run once.
		/// </summary>
		public static TransferLookup Instance 
		{
			get 
			{
				if (_instance == null) 
				{
					lock (_syncRoot) 
					{
						if (_instance == null) 
						{
							_instance = new TransferLookup();
						}
					}
				}
				
				return _instance;
			}
		}
		#endregion Singleton implementation

		/// <summary>
		/// Completes the BeginTerminate started by cleanup. AsyncState carries the call that was
		/// passed there.
		/// </summary>
		private void CleanupCallTerminate(IAsyncResult ar)
		{
			(ar.AsyncState as AudioVideoCall).EndTerminate(ar);
			log.Info("Transfer cleanup terminated call");
		}
	}

	/// <summary>
	/// Records its creation time in UTC, which the cleanup timer compares with now minus 60
	/// seconds.
	/// </summary>
	public class TransferCallInfo
	{
		private AudioVideoCall _callToEstablish;
		private string _dstUri;
		private DateTime _createDateTimeUtc;

		public TransferCallInfo( AudioVideoCall callToEstablish, string dstUri )
		{
			_callToEstablish = callToEstablish;
			_dstUri = dstUri;
			_createDateTimeUtc = DateTime.UtcNow;
		}

		public AudioVideoCall CallToEstablish
		{
			get
			{
				return _callToEstablish;
			}
		}

		public string DstUri
		{
			get
			{
				return _dstUri;
			}
		}

		public DateTime createDateTimeUtc
		{
			get
			{
				return _createDateTimeUtc;
			}

		}
	}
	
}
