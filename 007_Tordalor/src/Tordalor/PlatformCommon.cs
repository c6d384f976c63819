/*
 * Manages the lifecycle of a single UCMA application endpoint on top of a collaboration platform
 * that a derived class supplies. Subscribing to AppEndpointReadyOrRestarted triggers the first
 * establish attempt, and each successful establish raises the event with a flag that tells a
 * restart apart from the first start. A retryable failure terminates the endpoint, and the
 * Terminated state change arms a timer that calls InitApplicationEndpoint again, until a
 * configured maximum retry time has passed since the first failed attempt. Shared state such as
 * the init state, the success count and the current endpoint is guarded by _syncRoot, and
 * _shuttingDown stops further restarts. The class also reads the loaded UCMA file version to
 * switch version-dependent settings, and caches the validity dates of the local TLS certificate.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Tordalor
{
    /// <summary>
    /// Event payload carrying the endpoint that was just established and whether an earlier
    /// establish had already succeeded.
    /// </summary>
    public class AppEndpointReadyOrRestartedArgs : EventArgs
    {
        public ApplicationEndpoint ApplicationEndpoint { get; private set; }
        public bool IsRestart { get; private set; }

        public AppEndpointReadyOrRestartedArgs(ApplicationEndpoint appEndpoint, bool isRestart)
        {
            ApplicationEndpoint = appEndpoint;
            IsRestart = isRestart;
        }
    }

    public abstract partial class PlatformCommon
    {
        protected ApplicationEndpoint _applicationEndpoint;
        public abstract CollaborationPlatform CollabPlatform { get; }

        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A delegate to get incoming calls on platform app endpoint or 3pcc app endpoint
        /// </summary>
        /// <param name="appEndpoint"></param>
        /// <param name="e"></param>
        /// <returns>true if call is being handled</returns>
        public delegate bool AppEndpointCallHandler(ApplicationEndpoint appEndpoint, CallReceivedEventArgs<Microsoft.Rtc.Collaboration.AudioVideo.AudioVideoCall> e);

        private enum InitState
        {
            InitNone,
            InitInProgress,
            InitComplete
        }
        /// <summary>
        /// Moves from InitNone to InitInProgress on the first subscription, and to InitComplete
        /// after the first successful establish; it never goes back.
        /// </summary>
        private InitState _initState;
        /// <summary>
        /// Count of successful establishes; 1 means the first start, and higher values mean
        /// restarts.
        /// </summary>
        private int _initCount;
        /// <summary>
        /// Maximum time, taken from configuration at type load, that establish may keep failing
        /// before the process gives up.
        /// </summary>
        private static TimeSpan _maxAppEndpointStartRetryTime = TimeSpan.FromMinutes(AppConfig.Instance.GeneralConfig.recoveryAppEndpointMaxTryMinutes);
        private static TimeSpan _appEndpointRetryIntervalSecs = TimeSpan.FromSeconds(AppConfig.Instance.GeneralConfig.recoveryAppEndpointRetryIntervalSecs);
        /// <summary>
        /// Time of the first attempt in the current run of retries, or DateTime.MinValue when no
        /// run is active; it is kept across retries and reset on success.
        /// </summary>
        private DateTime _appEndpointInitStartTimeUtc;
        /// <summary>
        /// Set to 1 with Interlocked while an establish is pending, and cleared when the establish
        /// callback runs, so overlapping init requests are dropped.
        /// </summary>
        private int _appEndpointStartInProgress;
        private byte[] _certificateSerialNumber;
        private DateTime _certNotBefore;
        private DateTime _certNotAfter;
        private List<AppEndpointCallHandler> _AppEndpointCallHandlerList;
        private FileVersionInfo _ucmaVersion;
        private bool _isSessionTimerBugFixed;
        private bool _isSessionTimerBugFixedInitialized;
        private bool _shuttingDown;

        public int InitCount => _initCount;

        private event EventHandler<AppEndpointReadyOrRestartedArgs> _appEndpointReadyEventHandler;
        /// <summary>
        /// Only the first subscriber starts initialization; later subscribers are queued until it
        /// completes, or are called at once if it already has.
        /// </summary>
        public event EventHandler<AppEndpointReadyOrRestartedArgs> AppEndpointReadyOrRestarted
        {
            add
            {
                // The same lock is held when establish completes, so a new subscriber is either in
                // the list when the event fires or sees InitComplete here and is invoked directly.
                lock (_syncRoot)
                {
                    _appEndpointReadyEventHandler += value;

                    if(_initState == InitState.InitComplete)
                    {
                        // Late subscribers get the current endpoint immediately; for example, with
                        // _initCount == 2 they receive IsRestart = true.
                        value.Invoke(this, new AppEndpointReadyOrRestartedArgs(_applicationEndpoint, _initCount > 1));
                    }
                    else if(_initState == InitState.InitInProgress)
                    {
                        // A subscriber added during the first attempt is only stored; it is
                        // invoked by AppEndpointEstablishCompleted.
                        return;
                    }
                    else // _initState == InitState.None
                    {
                        _initState = InitState.InitInProgress;

                        // For an auto-provisioned endpoint this accessor only marks init as in
                        // progress and starts no establish itself.
                        if (!_isAutoProvisionedAppEndpoint)
                        {
                            InitApplicationEndpoint();
                        }
                    }
                }
            }

            remove
            {
                lock (_syncRoot)
                {
                    _appEndpointReadyEventHandler -= value;
                }
            }
        }

        public string UserAgent { get; private set; }

        public FileVersionInfo UcmaVersion => _ucmaVersion;

        /// <summary>
        /// Computed from the UCMA version on first read and cached; when the version is unknown the
        /// value is false.
        /// </summary>
        public bool IsSessionTimerBugFixed
        {
            get
            {
                if (!_isSessionTimerBugFixedInitialized)
                {
                    _isSessionTimerBugFixed = GetSessionTimerBugFixedVal(_ucmaVersion);
                    _isSessionTimerBugFixedInitialized = true;
                }
                return _isSessionTimerBugFixed;
            }
        }

        protected abstract ApplicationEndpointSettings _applicationEndpointSettings { get; }

        protected abstract bool _isAutoProvisionedAppEndpoint { get; }

        private object _syncRoot = new object(); // used for locking

        /// <summary>
        /// The order matters: the UCMA version is read before the user agent and platform are set
        /// up, and CollabPlatform must be usable once InitializePlatform returns because the TLS
        /// manager lookup reads it next. InitializePlatform runs before any constructor body of a
        /// derived class.
        /// </summary>
        public PlatformCommon()
        {
            _applicationEndpoint = null;
            _appEndpointInitStartTimeUtc = DateTime.MinValue; // exact value not important
            _AppEndpointCallHandlerList = new List<AppEndpointCallHandler>();

            _ucmaVersion = GetUcmaVersion();

            InitUserAgent();

            InitializePlatform();

            RealTimeServerTlsConnectionManager tlsManager = CollabPlatform.ConnectionManager as RealTimeServerTlsConnectionManager;
            // The failure hook is attached only when the connection manager is a server TLS
            // manager; otherwise TLS failures are not logged here.
            if (tlsManager != null)
            {
                tlsManager.IncomingTlsNegotiationFailed += tlsManager_IncomingTlsNegotiationFailed;
            }

            _certificateSerialNumber = null;
            _certNotAfter = _certNotAfter = DateTime.MinValue;
        }

        private void InitUserAgent()
        {
            string userAgent = AppConfig.Instance.OcsEndpointConfig.userAgent;
            if (String.IsNullOrEmpty(userAgent))
            {
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                userAgent = $"TORDALOR({version})";
                // The fallback agent is TORDALOR(version) with any spaces removed.
                userAgent = userAgent.Replace(" ", string.Empty);
            }

            UserAgent = userAgent;
        }
        public abstract void InitializePlatform();

        /// <summary>
        /// Only logs the failed incoming TLS negotiation; the connection itself is left to the
        /// platform.
        /// </summary>
        private void tlsManager_IncomingTlsNegotiationFailed(object sender, ErrorEventArgs e)
        {
            TordalorEventLogger.Instance.Error(EventLogFailureDesc.TlsNegotiationFailure, e.GetException(), "TLS negotiation failed");
        }

        /// <summary>
        /// Starts an asynchronous establish of a new endpoint; the result arrives in
        /// AppEndpointEstablishCompleted, and later state changes arrive in
        /// AppEndpointStateChanged, which drives the retry loop.
        /// </summary>
        protected void InitApplicationEndpoint()
        {
            if(Interlocked.CompareExchange(ref _appEndpointStartInProgress, 1, 0) != 0)
            {
                log.Warn("Request to initialize application endpoint while previous init is still in progress. Ignoring init request");
                return;
            }

            // Only the first attempt of a run sets the start time, so the retry limit is measured
            // from the first failure and not from the latest attempt.
            if (_appEndpointInitStartTimeUtc == DateTime.MinValue)
            {
                // first init attempt - set start time
                _appEndpointInitStartTimeUtc = DateTime.UtcNow;
            }

            log.Info("Initializing application endpoint '{0}'", _applicationEndpointSettings.OwnerUri);

            // The list is cleared before adding, so repeated attempts on the shared settings
            // object do not pile up duplicate "state" entries.
            _applicationEndpointSettings.Presence.RemotePresenceSubscriptionCategories.Clear();
            _applicationEndpointSettings.Presence.RemotePresenceSubscriptionCategories.Add("state");
            
            try
            {
                _applicationEndpointSettings.UseRegistration = true;

                // Provisioning data query is turned off only when the UCMA version is unknown or
                // older than 4.0.7577.199, and configuration does not enable provisioning data.
                if (!IsProvisioningDataQueryDisabledBuxFixed(_ucmaVersion) && !AppConfig.Instance.GeneralConfig.appEndpointProvisioningDataEnabled)
                {
                    _applicationEndpointSettings.ProvisioningDataQueryDisabled = true;
                }

                var appEndpoint = new ApplicationEndpoint(CollabPlatform, _applicationEndpointSettings);
                // The handler is attached before BeginEstablish so the Establishing transition is
                // also seen.
                appEndpoint.StateChanged += AppEndpointStateChanged;

                appEndpoint.BeginEstablish(AppEndpointEstablishCompleted, appEndpoint);
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, e, "Application endpoint BeginEstablish error");
                // A failure to build or start the endpoint is treated as unrecoverable, and the
                // process exits with code -1 without retrying.
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Look for UCMA assembly and return the file version (referred VSO BUG 1557327)
        /// </summary>
        /// <returns></returns>
        private static FileVersionInfo GetUcmaVersion()
        {
            // Scans the assemblies already loaded in the AppDomain and returns the file version of
            // the first one with this name, compared without case; it returns null if none is
            // loaded or the lookup throws.
            string ucmaAssemblyName = "Microsoft.Rtc.Collaboration";
            try
            {
                Assembly[] currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly a in currentAssemblies)
                {
                    if (a.GetName().Name.Equals(ucmaAssemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(a.Location);
                        log.Info("UCMA version is: '{0}'", fileVersion.ProductVersion);
                        return fileVersion;
                    }
                }

                TordalorEventLogger.Instance.Error(EventLogFailureDesc.AssemblyNotFound, "'{0}' assembly not found (?)", ucmaAssemblyName);
                return null;
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.UcmaFileVersionFailure, e, "Error getting UCMA file version");
                return null;
            }
        }

        /// <summary>
        /// Returns false for an unknown version, so the caller then disables the provisioning data
        /// query unless configuration enables it.
        /// </summary>
        private static bool IsProvisioningDataQueryDisabledBuxFixed(FileVersionInfo ucmaFileVersion)
        {
            // this bug fix is included by VSO BUG 1553793
            if (ucmaFileVersion == null)
            {
                return false;
            }

            return IsVersionEqualOrHigher(ucmaFileVersion, 4, 0, 7577, 199);
        }

        private static bool GetSessionTimerBugFixedVal(FileVersionInfo ucmaFileVersion)
        {
            // VSO bug 1763029
            if (ucmaFileVersion == null)
            {
                return false;
            }

            return IsVersionEqualOrHigher(ucmaFileVersion, 4, 0, 7577, 203);
        }

        private static bool IsVersionEqualOrHigher(FileVersionInfo version, int major, int minor, int build, int privatePart)
        {
            // format := "major.minor.build.private"
            if (
                (version.FileMajorPart > major) ||
                ((version.FileMajorPart == major) && (version.FileMinorPart > minor)) ||
                ((version.FileMajorPart == major) && (version.FileMinorPart == minor) && (version.FileBuildPart > build)) ||
                ((version.FileMajorPart == major) && (version.FileMinorPart == minor) && (version.FileBuildPart == build) && (version.FilePrivatePart >= privatePart)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only starts termination; the actual restart happens through the Terminated state change
        /// and the retry timer. If BeginTerminate throws, the retry clock is reset and a new
        /// establish starts at once.
        /// </summary>
        public void RestartAppEndpoint()
        {
            log.Info("Start terminating application endpoint before restart");

            try
            {
                _applicationEndpoint.BeginTerminate(AppEndpointTerminated, _applicationEndpoint);
            }
            catch(Exception e)
            {
                log.WarnException("Exception in ApplicationEndpoint.BeginTerminate. Shouldn't happen!", e);
                _appEndpointInitStartTimeUtc = DateTime.MinValue;
                InitApplicationEndpoint();
            }
        }

        /// <summary>
        /// Only completes the terminate call; restarting is left to AppEndpointStateChanged.
        /// </summary>
        private void AppEndpointTerminated(IAsyncResult ar)
        {
            ApplicationEndpoint appEndpoint = ar.AsyncState as ApplicationEndpoint;

            try
            {
                // we don't really care of terminate succeeded or not
                appEndpoint.EndTerminate(ar);
            }
            catch (Exception e)
            {
                log.WarnException("Exception in ApplicationEndpoint.EndTerminate. Shouldn't happen!", e);
            }

            log.Info("Application endpoint terminated.");
        }

        private void AppEndpointEstablishCompleted(IAsyncResult ar)
        {
            ApplicationEndpoint appEndpoint = ar.AsyncState as ApplicationEndpoint;

            // The in-progress flag is cleared before EndEstablish, so a retry started later can
            // pass the Interlocked guard whatever the outcome here.
            _appEndpointStartInProgress = 0;

            try
            {
                appEndpoint.EndEstablish(ar);
            }
            catch (RegisterException e)
            {
                // Indicates that the endpoint failed to complete registration, most likely caused by a certificate error.
                // This is not expected to succeed after retries - fail immediately and exit process
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, e, "Error registering application endpoint. Aborting");
                throw; // rethrow, will be handled by outer unhandled exception handler
            }
            catch (AuthenticationException e)
            {
                // Most likely cause if the application endpoint user is not allowed with presence for remote users
                // This is not expected to succeed after retries - fail immediately and exit process
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, e, "Error remote presence application endpoint. Aborting");
                throw; // rethrow, will be handled by outer unhandled exception handler
            }
            catch (RealTimeException e)
            {
                // Terminate the endpoint; the terminated state triggers a delayed restart
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.ApplicationEndpointFailure, e, "Error establishing application endpoint. Retry in {0} seconds", _appEndpointRetryIntervalSecs.TotalSeconds);

                // For example, with a 10-minute limit and a first attempt at 12:00, a failure seen
                // at 12:11 rethrows instead of retrying.
                if (DateTime.UtcNow - _appEndpointInitStartTimeUtc > _maxAppEndpointStartRetryTime)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, e, "Giving up trying to start application endpoint after {0} minutes. Terminating", _maxAppEndpointStartRetryTime.TotalMinutes);
                    throw; // rethrow, will be handled by outer unhandled exception handler
                }

                // Terminating the failed endpoint moves it to Terminated, and
                // AppEndpointStateChanged then schedules the next InitApplicationEndpoint after
                // the retry interval.
                appEndpoint.BeginTerminate(
                    asyncResult =>
                    {
                        appEndpoint.EndTerminate(asyncResult);
                    },
                    null
                    );

                return;
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, e, "Unexpected exception end establishing application endpoint. Aborting");
                throw; // rethrow, will be handled by outer unhandled exception handler
            }
            
            // start OK
            log.Info("Application endpoint '{0}' initialized OK", appEndpoint.OwnerUri);
            // The retry clock is reset so a later outage starts a fresh maximum retry window.
            _appEndpointInitStartTimeUtc = DateTime.MinValue;

            lock (_syncRoot)
            {
                bool isRestart;
                // The post-increment compares the old count: on the first success 0 becomes 1 and
                // isRestart is false; on the next success 1 becomes 2, which is logged as restart
                // #2.
                if (_initCount++ > 0)
                {
                    log.Info("Application endpoint restart #{0} completed", _initCount);
                    isRestart = true;
                }
                else
                {
                    isRestart = false;
                }

                if (_appEndpointReadyEventHandler != null)
                {
                    // Subscribers are invoked while the lock is held and before
                    // _applicationEndpoint is updated, so during the event they must take the
                    // endpoint from the event args.
                    _appEndpointReadyEventHandler(this, new AppEndpointReadyOrRestartedArgs(appEndpoint, isRestart));
                }

                _applicationEndpoint = appEndpoint;
                // InitComplete makes later subscribers be invoked directly from the add accessor.
                _initState = InitState.InitComplete;
            } // lock
        }

        /// <summary>
        /// Establishing and Established are only logged at info level. Any other state is reported
        /// as an error unless shutdown is in progress, and Terminated ends this endpoint's part in
        /// the retry loop.
        /// </summary>
        private void AppEndpointStateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            ApplicationEndpoint appEndpoint = sender as ApplicationEndpoint;

            string msg = $"Application endpoint '{appEndpoint.OwnerUri}' state '{e.PreviousState}' -> '{e.State}' ('{e.Reason}')";

            if ((e.State == LocalEndpointState.Established) || (e.State == LocalEndpointState.Establishing))
            {
                log.Info(msg);
                return;
            }

            if (!_shuttingDown)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.ApplicationEndpointFailure, msg);
            }

            if (e.State == LocalEndpointState.Terminated)
            {
                // The endpoint is discarded after termination, so its handler is removed; each new
                // endpoint gets its own subscription in InitApplicationEndpoint.
                appEndpoint.StateChanged -= AppEndpointStateChanged;

                if (_shuttingDown)
                {
                    // no more restarts
                    return;
                }

                log.Warn("Waiting {0} seconds before restarting application endpoint", _appEndpointRetryIntervalSecs);
                // A one-shot delay on the global timer wheel spaces out restart attempts by the
                // configured retry interval.
                TimerItem delayStart = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, _appEndpointRetryIntervalSecs);
                delayStart.Expired += DelayStartApplicationEndpoint;
                delayStart.Start();
            }
        }

        /// <summary>
        /// Detaches itself from the timer before starting a new establish, so each timer triggers
        /// at most one init.
        /// </summary>
        private void DelayStartApplicationEndpoint(object sender, EventArgs e)
        {
            var delayStart = sender as TimerItem;
            delayStart.Expired -= DelayStartApplicationEndpoint;
            InitApplicationEndpoint();
        }

        /// <summary>
        /// Searches the default personal store of the local machine for a certificate whose
        /// GetSerialNumber bytes match; it returns null if the store cannot be opened or nothing
        /// matches.
        /// </summary>
        private static X509Certificate2 FindCertBySerialNumber(byte[] serial)
        {
            X509Store store = new X509Store(StoreLocation.LocalMachine);

            try
            {
                store.Open(OpenFlags.ReadOnly);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.CertificateFailure, e, "Error opening certificate store");
                return null;   
            }
            
            // The loop stops at the first match, and the store is closed on both the found and the
            // not-found paths.
            X509Certificate2Collection certificates = store.Certificates;
            X509Certificate2 cert = null;

            foreach (X509Certificate2 x in certificates)
            {
                // the "X509Certificate.GetSerialNumber" API return value is the REVERSE of the serial number of the original certificate
                // ex 1F 2E 74 .. will show as .. 74 2E 1F
                if (ArrayEquals(serial, x.GetSerialNumber()))
                {
                    cert = x;
                    break;
                }
            }

            store.Close();
            return cert;
        }

        /// <summary>
        /// Asks the connection manager which certificate serial is in use and queries the store
        /// only when it differs from the cached serial; if the lookup fails, the previously cached
        /// dates remain in place.
        /// </summary>
        private void RefreshCertInfo()
        {
            // there is no locking vs AppEndpointEstablishCompleted changes but it is non critical that a call
            // will occur during a certificate change. Shouldn't happen.
            byte[] lastUsedSerialNumber = CollabPlatform.ConnectionManager.GetLocalCertificateSerialNumber();
            
            if (!ArrayEquals(lastUsedSerialNumber, _certificateSerialNumber))
            {
                X509Certificate2 cert = FindCertBySerialNumber(lastUsedSerialNumber);
                
                if (cert != null)
                {
                    // A copy of the serial is cached so the next comparison runs against a stable
                    // value.
                    _certificateSerialNumber = (byte[])cert.GetSerialNumber().Clone();
                    _certNotBefore = cert.NotBefore;
                    _certNotAfter = cert.NotAfter;
                }
            }
        }

        /// <summary>
        /// Returns the start of validity of the certificate now in use, or DateTime.MinValue if it
        /// was never found.
        /// </summary>
        public DateTime GetCertNotBefore()
        {
            RefreshCertInfo();
            return _certNotBefore;
        }

        /// <summary>
        /// Returns the end of validity of the certificate now in use, refreshed the same way as
        /// GetCertNotBefore.
        /// </summary>
        public DateTime GetCertNotAfter()
        {
            RefreshCertInfo();
            return _certNotAfter;
        }

        public static string CertByteArrayToString(byte[] ba)
        {
            // the X509Certificate.GetSerialNumber API returns the serial number of the certificate REVERSED.
            // for example, for a certificate with serial number of 1F 2E 74 10 ... the API will return 
            // ..10 74 2E 1F
            // so we want to revert it before printing it
            List<byte> reversedSN = new List<byte>(ba);
            reversedSN.Reverse();

            // Each byte becomes two lowercase hex digits, so input bytes 10 74 2E 1F give the
            // string "1f2e7410".
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in reversedSN)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Setting _shuttingDown under the lock first makes the Terminated state change skip its
        /// error log and restart timer.
        /// </summary>
        public void PlatformShutdown()
        {
            lock (_syncRoot)
            {
                _shuttingDown = true;
                if (CollabPlatform != null)
                {
                    try
                    {
                        IAsyncResult ar;

                        if (_applicationEndpoint != null)
                        {
                            log.Info("Starting application endpoint termination");
                            ar = _applicationEndpoint.BeginTerminate(null, null);
                            // After 20 seconds only a warning is logged; EndTerminate below still
                            // blocks until termination finishes.
                            if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
                            {
                                log.Warn("Timeout waiting for application endpoint termination. Blocking until terminated");
                            }
                            _applicationEndpoint.EndTerminate(ar);
                            log.Info("Application endpoint is terminated");
                        }

                        log.Info("Starting platform shutdown");
                        ar = CollabPlatform.BeginShutdown(null, null);

                        bool bExitWithoutWaitingForPlatformTerminate = false;
                        // The platform shutdown gets two 30-second waits; if both time out,
                        // EndShutdown is skipped so the caller is not blocked further.
                        if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                        {
                            log.Warn("Timeout waiting for platform shutdown. Waiting a little more..");
                            if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                            {
                                TordalorEventLogger.Instance.Error(EventLogFailureDesc.TimeoutPlatformShutdownFailure, "Timeout waiting for platform shutdown. Exiting without waiting for platform termination");
                                bExitWithoutWaitingForPlatformTerminate = true;
                            }
                        }

                        if (!bExitWithoutWaitingForPlatformTerminate)
                        {
                            CollabPlatform.EndShutdown(ar);
                            log.Info("The platform is now shutdown.");
                        }
                    }
                    catch (Exception e)
                    {
                        // Shutdown errors are logged as warnings and not rethrown, so the caller
                        // can continue exiting.
                        log.WarnException("CollaborationPlatform shutdown error", e);
                    }
                }
            }
        }
    }
}
