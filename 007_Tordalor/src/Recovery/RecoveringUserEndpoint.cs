/*
 * Keeps one UCMA UserEndpoint for a single owner URI established, and re-establishes it on other
 * registrars after it fails. StartInit picks the first registrar from RecoveryManager, and
 * StartInitInternal builds the endpoint, hooks its events and begins establishing it.
 * UserEndpointEstablishCompleted then either reports success through EndpointInitOrRecovered or
 * sends the failure to RecoverOrTerminate or BeginTerminate. Recovery terminates the failed
 * endpoint and waits on a TimerItem from RecoveryManager's timer wheel. RecoveryWaitExpired then
 * tries the registrar from GetNextRegistrar, repeating until the configured window since the first
 * failure runs out.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration;
using System.Linq;
using Tordalor;

namespace Tordalor.Recovery
{
	/// <summary>
	/// _userEndpoint is replaced by each StartInitInternal call, so the async callbacks take the
	/// endpoint they finish from AsyncState or sender instead of the field.
	/// </summary>
	public class RecoveringUserEndpoint
	{
		static private Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Both limits are static initializers, read from configuration once when the type is first
		/// used, so later configuration changes do not reach running recoveries.
		/// </summary>
		static private TimeSpan _maxRecoveryTryTime = TimeSpan.FromMinutes(AppConfig.Instance.GeneralConfig.recoveryMaxTryMinutes);
		static private int _interRecoveryWaitSeconds = AppConfig.Instance.GeneralConfig.recoveryWaitBetweenRecoveriesSecs;

		private string _ownerUri;
		private CollaborationPlatform _platform;
		private UserEndpoint _userEndpoint;
		private UserEndpointSettings _userEndpointSettings;
		private string _lastExceptionStr;
		private string _currentServer;
		private int _currentPort;
		private bool _isConnectedToPrimary;
		private string _preferredServer;
		private RecoveryManager _recoveryManager;
		private HostPortEntry[] _recoveryRegistrars;
		/// <summary>
		/// Position in _recoveryRegistrars of the registrar GetNextRegistrar hands out next;
		/// reaching the array length triggers a fresh fetch.
		/// </summary>
		private int _nextRegistrarIndex;
		/// <summary>
		/// Pending wait between recovery attempts: set by Recover2, cleared when it expires or when
		/// BeginTerminate stops it.
		/// </summary>
		private TimerItem _recoveryTimer;
		private ServiceState _userServiceState;
		/// <summary>
		/// False until the first successful establish has been reported, which lets
		/// EndpointInitOrRecovered handlers tell the initial success from a recovery.
		/// </summary>
		private bool _recovered;

		// Start time of the current recovery attempt.
		private DateTime _recoveryStart = DateTime.MinValue;

		public string OwnerUri { get { return _ownerUri; } }
		public CollaborationPlatform Platform { get { return _platform; } }

		public event EventHandler<SetUserEndpointSettingsArgs> SetUserEndpointSetting;
		public event EventHandler<EndpointInitOrRecoveredArgs> EndpointInitOrRecovered;
		public event EventHandler<EndpointPreEstablishEventArgs> EndpointPreEstablish;
		public event EventHandler<RegistrarStateChangedEventArgs> RegistrarStateChanged;
		public event EventHandler Terminated;

		public string LastExceptionStr { get { return _lastExceptionStr; } }
		public string CurrentServer { get { return _currentServer; } }
		public int CurrentPort { get { return _currentPort; } }
		public bool IsConnectedToPrimary { get { return _isConnectedToPrimary; } }
		public string PreferredServer { get { return _preferredServer; } }
		public RecoveryManager RecoveryManager { get { return _recoveryManager; } }
		public HostPortEntry[] RecoveryRegistrars { get { return _recoveryRegistrars; } }
		/// <summary>
		/// DateTime.MinValue means no recovery is running; RecoverOrTerminate sets the start on the
		/// first failure and a successful establish resets it.
		/// </summary>
		public DateTime RecoveryStart
		{
			get { return _recoveryStart; }
		}
		public ServiceState UserServiceState { get { return _userServiceState; } }

		public RecoveringUserEndpoint(RecoveryManager recoveryManager, CollaborationPlatform platform, string ownerUri, string prefrredServer)
		{
			_recoveryManager = recoveryManager;
			_platform = platform;
			_ownerUri = ownerUri;
			_preferredServer = prefrredServer;
			_userServiceState = ServiceState.Unknown;
		}

		public void StartInit()
		{
			string host;
			int port;

			try
			{
				// Null and 0 are passed for the current server and port because nothing is
				// registered yet. A null or empty result makes the indexing throw, which sends
				// control to the fallback below.
				HostPortEntry[] registrars = _recoveryManager.GetUserSortedRegistrars(_ownerUri, _preferredServer, null, 0);
				
				host = registrars[0].Host;
				port = registrars[0].Port;
				_recovered = false;
			}
			catch (Exception ex)
			{
				log.WarnException(string.Format("Error getting registrars for '{0}'", _ownerUri), ex);
				// Falls back to the preferred server on a fixed port; if _preferredServer is null
				// or empty, StartInitInternal uses DNS SRV discovery instead.
				host = _preferredServer;
				port = 5061;
			}

			StartInitInternal(host, port);
		}

		private void StartInitInternal(string host, int port)
		{
			// Create user endpoint settings
			try
			{
				// An empty host selects the settings constructor without a server, so the platform
				// finds the registrar itself and the port is ignored.
				if (String.IsNullOrEmpty(host))
				{
					log.Info("Trying to initialize '{0}' using DNS SRV discovery", _ownerUri);
					_userEndpointSettings = new UserEndpointSettings(_ownerUri);
				}
				else
				{
					log.Info("Trying to initialize '{0}' on '{1}:{2}'", _ownerUri, host, port);
					_userEndpointSettings = new UserEndpointSettings(_ownerUri, host, port);
				}

				// Optional -- do caller's code before creating user endpoints
				if (SetUserEndpointSetting != null)
				{
					// Handlers run before the UserEndpoint is built from these settings, so any
					// change they make to the settings object applies to this endpoint.
					SetUserEndpointSetting(this, new SetUserEndpointSettingsArgs(_userEndpointSettings));
				}

				// Create the user endpoint and associate it with the collaboration platform
				_userEndpoint = new UserEndpoint(_platform, _userEndpointSettings);
			}
			catch (Exception ex)
			{
				TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.InitUserEndpointFailure, ex, "Error initializing UserEndpoint");
				// From StartInit this reaches the caller; from RecoveryWaitExpired it is caught
				// there and ends recovery.
				throw;
			}

			// Hook user endpoint events
			HookEvents(true);
			try
			{
				// Events are hooked before this point and BeginEstablish runs after it, so
				// handlers see the new endpoint before any establish traffic, and no state or
				// registration change during establishment is missed.
				if (EndpointPreEstablish != null)
				{
					EndpointPreEstablish(this, new EndpointPreEstablishEventArgs(_userEndpoint));
				}

				// Begin establishing the user endpoint
				if (_recoveryManager.RegisterCustHeaders != null && _recoveryManager.RegisterCustHeaders.Count() > 0)
				{
					// RecoveryManager's custom headers go with the registration only when the
					// collection is non-empty; otherwise the overload without headers is used.
					_userEndpoint.BeginEstablish(_recoveryManager.RegisterCustHeaders, UserEndpointEstablishCompleted, _userEndpoint);
				}
				else
				{
					_userEndpoint.BeginEstablish(UserEndpointEstablishCompleted, _userEndpoint);
				}
			}
			catch (Exception ex)
			{
				log.WarnException("UserEndpoint.BeginEstablish error", ex);
				// The endpoint is terminated and the exception still propagates, so the caller
				// decides whether to retry.
				BeginTerminate(TerminateCompleted, null);
				throw;
			}
		}

		private void TerminateCompleted(IAsyncResult ar)
		{
			EndTerminate(ar);

			log.Debug("'{0}' is now terminated and will not try to recover", _ownerUri);
		}

		private void HookEvents(bool enable)
		{
			// Does nothing when no endpoint has been created yet, for example when
			// StartInitInternal failed while constructing it.
			if (_userEndpoint == null) return;

			SipEndpoint sipEndpoint = _userEndpoint.InnerEndpoint as SipEndpoint;

			if (enable)
			{
				_userEndpoint.StateChanged += UserEndpointStateChanged;
				sipEndpoint.RegistrationStateChanged += RegistrationStateChanged;
			}
			else
			{
				_userEndpoint.StateChanged -= UserEndpointStateChanged;
				sipEndpoint.RegistrationStateChanged -= RegistrationStateChanged;
			}
		}

		private void RegistrationStateChanged(object sender, RegistrationStateChangedEventArgs e)
		{
			SipEndpoint sipEp = sender as SipEndpoint;
			log.Debug("RegistrationStateChanged, user endpoint - '{0}', PreviousState - '{1}',State - '{2}',previous userServiceState - '{3}', current userServiceState '{4}'", _userEndpoint.OwnerUri, e.PreviousState, e.State, _userServiceState, e.UserServicesState);

			ServiceState prevUserServiceState = _userServiceState;

			// If we have a known non-zero state then update it and compare with previous
			if (e.UserServicesState != ServiceState.Unknown)
			{
				_userServiceState = e.UserServicesState;
			}

			if (e.State == RegistrationState.Registered)
			{
				// Extract registrar's is-primary
				bool oldIsConnectedToPrimary = _isConnectedToPrimary;
				bool tmpIsConnectedToPrimary;
				// When the presence-state header is missing or carries no usable value, the
				// previous primary flag is kept.
				if ((e.MessageData != null) && (e.MessageData.SignalingHeaders != null) && TryGetIsConnectedToPrimaryFlag(e.MessageData.SignalingHeaders, out tmpIsConnectedToPrimary))
				{
					_isConnectedToPrimary = tmpIsConnectedToPrimary;
				}

				// Check for registrar change
				if ((_currentServer != sipEp.Server) || (_currentPort != sipEp.ServerPort) || (oldIsConnectedToPrimary != _isConnectedToPrimary))
				{
					// Only a different server, port or primary flag counts as a change. Example:
					// re-registering to the same host and port while is-connected-to-primary flips
					// from yes to no still writes the DB and raises the event. The DateTime.Now
					// stored with the row is what RecoveryDb sorts a user's registrars by, newest
					// first.
					int oldCurrentPort = _currentPort;
					string oldCurrentServer = _currentServer;

					// Update state
					_currentServer = sipEp.Server;
					_currentPort = sipEp.ServerPort;

					// Update the DB
					_recoveryManager.RecoveryDb.SetUserRegistrar(
						new RecoveryDbRegistrarEntry(_ownerUri, _currentServer, _currentPort, _isConnectedToPrimary, DateTime.Now));

					if (RegistrarStateChanged != null)
					{
						// The new state is passed first and the previous state second.
						RegistrarStateChanged(this, new RegistrarStateChangedEventArgs(
							new RegistrarState(_currentServer, _currentPort, _isConnectedToPrimary, _userServiceState),
							new RegistrarState(oldCurrentServer, oldCurrentPort, oldIsConnectedToPrimary, prevUserServiceState)));
					}

					if (e.UserServicesState == ServiceState.Unavailable)
					{
						log.Warn("User '{0}' changed registration to '{1}:{2}' is-primary: {3}, ({4}). UserServicesState is Unavailable!",
							sipEp.OwnerUri, sipEp.Server, sipEp.ServerPort, _isConnectedToPrimary, e.Reason);

					}
					else
					{
						log.Info("User '{0}' changed registration to '{1}:{2}' is-primary: {3}, ({4}). UserServicesState is {5}",
						sipEp.OwnerUri,
						sipEp.Server,
						sipEp.ServerPort,
						_isConnectedToPrimary,
						e.Reason,
						e.UserServicesState);

					}
				}
			}
			else
			{
				// Outside the Registered state only changes in service state are logged; nothing
				// is stored and no event is raised.
				if ((_userServiceState != ServiceState.Unknown) && (_userServiceState != prevUserServiceState))
				{
					if (_userServiceState == ServiceState.Available)
					{
						log.Info("User '{0}' UserServicesState changed to '{1}'", _ownerUri, _userServiceState);
					}
					else
					{
						log.Warn("User '{0}' UserServicesState changed to '{1}'", _ownerUri, _userServiceState);
					}
				}
			}
		}

		//
		// Callback from user endpoint's establish connection
		//
		private void UserEndpointEstablishCompleted(IAsyncResult ar)
		{
			UserEndpoint userEndpoint = ar.AsyncState as UserEndpoint;
			// Catch order decides the outcome: RegisterException and unexpected exceptions end the
			// endpoint for good, while other RealTimeException failures go to RecoverOrTerminate
			// for another attempt.
			try
			{
				// Complete our side of the establishment
				userEndpoint.EndEstablish(ar);
			}
			catch (RegisterException regEx)
			{
				if (regEx.DiagnosticInformation != null)
				{
					log.WarnException(
						string.Format("'{0}' RegisterException. Reason: '{1}', error: {2}, source: {3}. Will ***NOT*** try to restart",
						userEndpoint.OwnerUri,
						regEx.DiagnosticInformation.Reason,
						regEx.DiagnosticInformation.ErrorCode,
						regEx.DiagnosticInformation.Source),
					regEx);
				}
				else
				{
					log.WarnException(string.Format("'{0}' RegisterException. Will ***NOT*** try to restart", userEndpoint.OwnerUri), regEx);
				}

				// LastExceptionStr keeps this flattened chain until a later establish succeeds.
				_lastExceptionStr = ExceptionForamtter.FormatUserEndpointException(regEx);

				BeginTerminate(TerminateCompleted, null);
				return;
			}
			catch (RealTimeException realtimeEx)
			{
				log.WarnException(string.Format("'{0}' userEndpoint.EndEstablish error", userEndpoint.OwnerUri), realtimeEx);
				_lastExceptionStr = ExceptionForamtter.FormatUserEndpointException(realtimeEx);

				// Terminate the endoint and try again in a moment...
				RecoverOrTerminate();
				return;
			}
			catch (Exception ex)
			{
				log.WarnException(string.Format("'{0}' userEndpoint.EndEstablish unexpected error. Will ***NOT*** try to restart", userEndpoint.OwnerUri), ex);
				_lastExceptionStr = ExceptionForamtter.FormatUserEndpointException(ex);

				BeginTerminate(TerminateCompleted, null);
				return;
			}

			// Clearing _recoveryRegistrars makes the next failure fetch a fresh sorted list, and
			// resetting _recoveryStart lets RecoverOrTerminate open a new time window.
			_lastExceptionStr = null;
			_recoveryRegistrars = null;
			_recoveryStart = DateTime.MinValue;

			if (EndpointInitOrRecovered != null)
			{
				EndpointInitOrRecovered(this, new EndpointInitOrRecoveredArgs(_userEndpoint, _recovered));
			}

			// Set after the event, so the first success reports false and every later one reports
			// true.
			_recovered = true;
		}

		//
		// Handle unhandled user-endpoint termination
		//
		private void UserEndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
		{
			UserEndpoint userEndpoint = sender as UserEndpoint;
			log.Debug("User endpoint '{0}' state changed '{1}' --> '{2}' ({3})",
				userEndpoint.OwnerUri,
				e.PreviousState,
				e.State,
				e.Reason);

			// Unhooking stops this dead endpoint from calling back into the object while recovery
			// replaces it.
			if (e.State == LocalEndpointState.Terminated)
			{
				HookEvents(false);
				log.Warn("Unexpected termination of user endpoint '{0}'", userEndpoint.OwnerUri);
				RecoverOrTerminate();
			}
		}

		//
		// Start endpoints termination
		//
		public IAsyncResult BeginTerminate(AsyncCallback userCallback, object state)
		{
			// unhook events
			HookEvents(false);

			// Events are unhooked first so the endpoint's own Terminated state change cannot reach
			// UserEndpointStateChanged and start a recovery. Stopping and detaching the timer
			// keeps a pending wait from starting a new endpoint after termination.
			if (_recoveryTimer != null)
			{
				_recoveryTimer.Stop();
				_recoveryTimer.Expired -= RecoveryWaitExpired;
				_recoveryTimer = null;
			}

			Utilities.AsyncResultNoResult asyncResult = new Utilities.AsyncResultNoResult(userCallback, state);
			// The endpoint being terminated travels in the result, so
			// UserEndpointTerminateCompleted ends that same instance.
			asyncResult.Data = _userEndpoint;

			_userEndpoint.BeginTerminate(UserEndpointTerminateCompleted, asyncResult);

			return asyncResult;
		}
		public void EndTerminate(IAsyncResult ar)
		{
			// Complete our side of the termination
			(ar as Utilities.AsyncResultNoResult).EndInvoke();
		}

		private void UserEndpointTerminateCompleted(IAsyncResult ar)
		{
			Utilities.AsyncResultNoResult asyncResult = ar.AsyncState as Utilities.AsyncResultNoResult;
			(asyncResult.Data as UserEndpoint).EndTerminate(ar);

			log.Debug("'{0}' is now terminated and will not try to recover", _ownerUri);

			// Optional -- cleanup after the endpoints are terminited
			if (Terminated != null)
			{
				// Terminated handlers run before the wrapper is marked complete.
				Terminated(this, EventArgs.Empty);
			}

			asyncResult.SetAsCompleted(null, false);
		}

		//
		// Returns true of the accepted contact has indidated that it has has connected to the primary registrar
		//
		static private bool TryGetIsConnectedToPrimaryFlag(IEnumerable<SignalingHeader> signalingHeaders, out bool isConnectedToPrimary)
		{
			// The first presence-state header that parses and carries a non-empty
			// is-connected-to-primary parameter decides. Example: "YES" gives true and "no" gives
			// false; in both cases the method returns true as found.
			foreach (SignalingHeader header in signalingHeaders)
			{
				if (header.Name.Equals("presence-state", StringComparison.OrdinalIgnoreCase))
				{
					SignalingHeaderParser hp = null;
					StringDictionary hparams = null;

					try
					{
						hp = new SignalingHeaderParser(header);
					}
					catch (Exception ex)
					{
						log.WarnException("Error parsing 'presence-state' header", ex);
						// A header that fails to parse stops the search, so later headers are
						// skipped and the result is not found.
						break;
					}

					hparams = hp.GetParameters();
					if (hparams != null)
					{
						string primaryStr = hparams["is-connected-to-primary"];
						if (!string.IsNullOrEmpty(primaryStr))
						{
							isConnectedToPrimary = primaryStr.Equals("yes", StringComparison.OrdinalIgnoreCase);
							return true;
						}
					}
				}
			}

			isConnectedToPrimary = false;
			return false;
		}

		private HostPortEntry GetNextRegistrar()
		{
			// The cached list is used in order. When it is missing or used up, a new sorted list
			// is fetched with the current server and port, and the index restarts at 0. Example:
			// with three registrars, attempts use indexes 0, 1 and 2, and the fourth attempt
			// fetches again.
			if (_recoveryRegistrars == null || _nextRegistrarIndex >= _recoveryRegistrars.Count())
			{
				_recoveryRegistrars = _recoveryManager.GetUserSortedRegistrars(_ownerUri, _preferredServer, _currentServer, _currentPort);
				_nextRegistrarIndex = 0;
				if (_recoveryRegistrars == null || _recoveryRegistrars.Count() == 0)
				{
					// RecoveryWaitExpired treats null as the end of recovery.
					return null;
				}
			}

			return _recoveryRegistrars[_nextRegistrarIndex++];
		}

		private void RecoverOrTerminate()
		{
			// unhook events
			HookEvents(false);

			// Application shutdown or the userRecoveryDisable setting turns any failure into a
			// final termination.
			if (_recoveryManager.IsTerminating || AppConfig.Instance.GeneralConfig.userRecoveryDisable)
			{
				log.Debug("Disabling recovery of '{0}' because either application is terminating or userRecoveryDisable is enabled in configuration", _ownerUri);
				BeginTerminate(TerminateCompleted, null);
			}
			else
			{
				// Record the start of our reconvery attempt
				if (_recoveryStart == DateTime.MinValue)
				{
					// Set only on the first failure of a series, so repeated attempts share one
					// window measured from that failure.
					_recoveryStart = DateTime.Now;
				}

				// The endpoint is terminated directly, not through BeginTerminate, so Terminated
				// is not raised and the object stays alive for the next attempt.
				_userEndpoint.BeginTerminate(Recover2, _userEndpoint);
			}
		}

		private void Recover2(IAsyncResult ar)
		{
			UserEndpoint userEndpoint = ar.AsyncState as UserEndpoint;
			userEndpoint.EndTerminate(ar);

			// Next(10) adds 0 to 9 seconds. Example: with 30 configured seconds, the wait lies
			// between 30 and 39 seconds.
			int rand = new Random().Next(10);
			// start a timer
			TimeSpan timeout = TimeSpan.FromSeconds(_interRecoveryWaitSeconds + rand);
			_recoveryTimer = new TimerItem(_recoveryManager.TimerWheel, timeout);
			_recoveryTimer.Expired += RecoveryWaitExpired;
			log.Info("'{0}' waiting {1} seconds before next recovery", _ownerUri, timeout.TotalSeconds);
			_recoveryTimer.Start();
		}

		private void RecoveryWaitExpired(object sender, EventArgs e)
		{
			(sender as TimerItem).Expired -= RecoveryWaitExpired;
			// The handler was detached from the sender first, so this timer calls back only once.
			_recoveryTimer = null;

			// The window is checked only when a wait ends. Example: with a 10-minute limit, a
			// timer expiring 9:55 after the first failure still starts an attempt, while one
			// expiring at 10:05 aborts.
			if (DateTime.Now - _recoveryStart > _maxRecoveryTryTime)
			{
				log.Warn("Recovery attempt time of {0} exceeded for '{1}'. Aborting recovery", _maxRecoveryTryTime, _ownerUri);

				BeginTerminate(TerminateCompleted, null);
				return;
			}

			HostPortEntry hostEntry = GetNextRegistrar();
			if (hostEntry == null)
			{
				log.Warn("Unexpected '{0}' null recovery registrar. Aborting recovery", _ownerUri);

				BeginTerminate(TerminateCompleted, null);
				return;
			}

			log.Info("Trying to recover '{0}' with registrar '{1}:{2}", _ownerUri, hostEntry.Host, hostEntry.Port);

			// Start a new connection
			try
			{
				// A synchronous failure here ends recovery instead of scheduling another wait.
				StartInitInternal(hostEntry.Host, hostEntry.Port);
			}
			catch (Exception ex)
			{
				log.WarnException(string.Format("Error starting recovery of '{0}'. Aborting recovery", _ownerUri), ex);

				BeginTerminate(TerminateCompleted, null);
				return;
			}
		}
	}

	/// <summary>
	/// Walks from the given exception through each InnerException, writing one message per line and
	/// adding DiagnosticInformation at FailureResponseException levels; returns null if building
	/// the text throws.
	/// </summary>
	class ExceptionForamtter
	{
		static private Logger log = LogManager.GetCurrentClassLogger();

		public static string FormatUserEndpointException(Exception ex)
		{
			try
			{
				Exception currEx = ex;
				// This is only the starting capacity; the builder grows as lines are added.
				StringBuilder sb = new StringBuilder(ex.Message.Length + 10);

				while (currEx != null)
				{
					sb.AppendLine((string)currEx.Message);

					// FailureResponseException.ToString() crashes for other exception types
					if (currEx is FailureResponseException)
					{
						FailureResponseException currFrEx = (FailureResponseException)currEx;
						if (currFrEx.DiagnosticInformation != null)
						{
							sb.AppendLine(currFrEx.DiagnosticInformation.ToString());
						}
					}

					currEx = currEx.InnerException;
				}

				return sb.ToString();
			}
			catch (Exception ex2)
			{
				log.WarnException("Exception while getting exception info!", ex2);
				return null;
			}
		}
	}

}
