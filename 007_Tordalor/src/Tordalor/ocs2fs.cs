/*
 * Runs the gateway's lifecycle and enforces its license. Start claims a machine-wide mutex and
 * initializes the license. It then builds, in dependency order, the FreeSwitch endpoint, the OCS
 * endpoint manager, music on hold, optional presence, the HTTP API and two watchdogs; Stop tears
 * them down and waits for active calls to end. Under a real license a periodic timer starts an
 * admin user-count query and a license recheck, and the query's completion re-arms the timer
 * unless the user limit is exceeded. When rechecks fail, a grace-cycle counter keeps the process
 * running for about the autonomic period, after which it stops its own service or exits.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Management;

using NLog;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;

using Tordalor.LicenseMgr;
using Tordalor.Recovery;
using Tordalor.Watchdog;

namespace Tordalor
{
    public class Ocs2Fs
    {
        public FreeSwitchEndpoint FsEndpoint
        {
            get { return _fsEndpoint; }
        }

        public OcsEndpointsMgr OcsEndpointsMgr
        {
            get { return _ocsEndPointsMgr; }
        }
        /// <summary>
        /// Setting the period recomputes the grace budget and restarts the expiration timer, which
        /// Start creates only under a real license. Example: 3600 gives a one-hour period, so the
        /// default seven-day autonomic time yields 168 cycles. A value of 0 makes the cycle
        /// division throw DivideByZeroException.
        /// </summary>
        public int LicenseCheckPeriodInSeconds
        {
            get
            {
                return (int)_licenseCheckPeriod.TotalSeconds;
            }

            set
            {
                _licenseCheckPeriod = new TimeSpan(0, 0, value);
                _remainingLicenseCheckGraceCycles = InitialLicenseCheckGraceCycles;
                _expirationCheckTimer.Reset(_licenseCheckPeriod);
                _expirationCheckTimer.Start();
            }
        }

        /// <summary>
        /// The value is in minutes; like the period setter, it resets the grace budget and restarts
        /// the timer. Example: 1440 minutes is one day, which with the default 12-hour period gives
        /// 2 cycles.
        /// </summary>
        public int AutonomicLicenseTimeInMinutes
        {
            get
            {
                return (int)_autonomicLicenseTime.TotalMinutes;
            }

            set
            {
                _autonomicLicenseTime = new TimeSpan(0, 0, value, 0, 0);
                _remainingLicenseCheckGraceCycles = InitialLicenseCheckGraceCycles;
                _expirationCheckTimer.Reset(_licenseCheckPeriod);
                _expirationCheckTimer.Start();
            }
        }
        /// <summary>
        /// Counts the check periods that fit in the autonomic time; integer division drops any
        /// remainder. With the defaults, 7 days / 12 hours = 14.
        /// </summary>
        private long InitialLicenseCheckGraceCycles
        {
            get
            {
                return (_autonomicLicenseTime.Ticks / _licenseCheckPeriod.Ticks);
            }
        }

        public string ServiceName
        {
            get;
            set;
        }

        private void CheckExpiration()
        {
            if (DateTime.Now > _expirationDate)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseExpired, "Evaluation license expired");
                LicenceViolationExit();
            }
        }

        public Recovery.RecoveryManager RecoveryManager
        {
            get { return _recoveryManager; }
        }

        public FsWatchdog FsWatchdog
        {
            get { return _fsWatchdog; }
        }

        public SelfWatchdog SelfWatchdog
        {
            get { return _selfWatchdog; }
        }

        public MusicOnHold.MohManager MohManager
        {
            get { return _mohManager; }
        }

        /// <summary>
        /// Seconds that WaitForCallsEnd gives calls to end before forcing them off; with 0 the wait
        /// returns at once with the event's current state.
        /// </summary>
        public int GraceWaitSecs
        {
            get; set;
        }

        /// <summary>
        /// Set when no calls remain, either by WaitForCallsEnd itself or by B2bCallEnded. It is
        /// auto-reset, so each signal releases one wait.
        /// </summary>
        private AutoResetEvent _waitForCallsEnd = new AutoResetEvent(false);
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        #region PrivateMembers

        /// <summary>
        /// Kept in a static field so the named mutex stays referenced, and therefore owned, while
        /// the process runs.
        /// </summary>
        private static Mutex _singleInstance;

        private TimeSpan _licenseCheckPeriod = new TimeSpan(hours: 12, minutes: 0, seconds: 0);
        private TimeSpan _autonomicLicenseTime = new TimeSpan(days:7, hours: 0, minutes: 0, seconds: 0, milliseconds:0);

        private TordalorLicenseMgr _tordalorLicenseMgr;
        private FreeSwitchEndpoint _fsEndpoint;
        private OcsEndpointsMgr _ocsEndPointsMgr;
        private static DateTime _expirationDate = new DateTime(2011, 06, 01);
        private HttpApi.HttpApi _httpApi;
        private PresenceApi.PresenceApi _presenceApi;
        private PresenceApi.ImFsSender _imFsSender;
        private TimerItem _expirationCheckTimer;
        /// <summary>
        /// Failed recheck cycles still tolerated. It is reset to InitialLicenseCheckGraceCycles
        /// whenever the license is refreshed and decremented once per failed cycle.
        /// </summary>
        private long _remainingLicenseCheckGraceCycles;
        private RecoveryManager _recoveryManager;
        private FsWatchdog _fsWatchdog;
        private SelfWatchdog _selfWatchdog;
        private MusicOnHold.MohManager _mohManager;
        /// <summary>
        /// Holds 0 or 1; InitGracefulShutdown switches it once with Interlocked so that only one
        /// shutdown request proceeds.
        /// </summary>
        private int _gracefulShutdownStarted;

        #endregion PrivateMember

        #region Construction

        public Ocs2Fs()
        {
            GraceWaitSecs = 0;
            _gracefulShutdownStarted = 0;
            // The field initializers have already set both TimeSpans, so the budget starts at 14
            // cycles.
            _remainingLicenseCheckGraceCycles = InitialLicenseCheckGraceCycles;
        }

        #endregion Construction

        #region PublicMemberFunctions

        public void Start()
        {
            string loc = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            log.Info("================= Starting '{0}' version '{1}' =================", loc, ver);

            // this is for not allowing two instances running simultaneously.
            bool createdNew;
            // The Global\ prefix makes the mutex visible across sessions; createdNew false means
            // another process already created it, so this one exits with -3.
            _singleInstance = new Mutex(true, @"Global\TORDALOR single instance mutex", out createdNew);
            if (!createdNew)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.InstanceAlreadyRunning, "An instance is already running. Terminating");
                Environment.Exit(-3);
            }

            // Installed before the endpoints are created so that their thread-pool exceptions
            // reach UcmaUnhandledExceptionHandler.
            InitUcmaUnhandledExceptionHandler();

            try
            {
                _tordalorLicenseMgr = TordalorLicenseMgr.Instance;
                // An empty LastLicenseError counts as a valid license: the autonomic expiry moves
                // to now plus the autonomic time, stored in the sortable "s" format, and the grace
                // budget is reset.
                if (string.IsNullOrEmpty(_tordalorLicenseMgr.LastLicenseError))
                {
                    string autonomicExpireDate = (DateTime.Now + _autonomicLicenseTime).ToString("s");
                    _tordalorLicenseMgr.SetLicenseAutonomicExpireDate(autonomicExpireDate);
                    _remainingLicenseCheckGraceCycles = InitialLicenseCheckGraceCycles;
                }
            }
            catch (Exception ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseException, ex, "Error initializing license");
                // A license failure aborts Start, so nothing after this point is built.
                throw ex;
            }

            {
                var apiState = new HttpApi.AdminApiUserCount();
                // First user-count check; its completion handler enforces MaxUsers and may stop
                // the process.
                apiState.BeginQuery(1024, AdminApiUserCountCompleted, apiState);
            }
            
            // Without a real license _expirationCheckTimer stays null, which
            // AdminApiUserCountCompleted checks before restarting it.
            if (_tordalorLicenseMgr.RealLicenseUsed)
            {
                _expirationCheckTimer = new TimerItem(
                    GlobalTimerWheel.Instance.TmrWheel, 
                    _licenseCheckPeriod);
                _expirationCheckTimer.Expired += _expirationCheckTimer_Expired;
                _expirationCheckTimer.Start();
            }

            AppConfig.Instance.GetRemoteConfigInfo();
            InitRecoveryManager();
            _fsEndpoint = new FreeSwitchEndpoint(this);
            _ocsEndPointsMgr = new OcsEndpointsMgr(this);

            // FreeSwitch initializes first because its FsAppEndpoint goes to the OCS manager as
            // the outgoing endpoint and to the music-on-hold manager.
            _fsEndpoint.Initialize();
            _ocsEndPointsMgr.Initialize();
            _ocsEndPointsMgr.SetOutEndpoint(_fsEndpoint.FsAppEndpoint);
            InitMohManager();

            // Incoming calls are accepted only after music on hold exists.
            _fsEndpoint.AcceptIncomingCalls();

            if (AppConfig.Instance.GeneralConfig.presenceApiEnabled)
            {
                _presenceApi = new PresenceApi.PresenceApi();
                _presenceApi.Start();
                _imFsSender = new PresenceApi.ImFsSender(_presenceApi, _ocsEndPointsMgr.FsSocketManager);
            }

            _httpApi = new HttpApi.HttpApi(this);
            // Receives null when presence is disabled.
            _httpApi.SetPresenceApi(_presenceApi);
            _httpApi.Start();
            // The watchdogs start last; FsWatchdog needs both the FreeSwitch endpoint and the OCS
            // manager's socket manager.
            InitFsWatchdog();
            InitSelfWatchdog();
        }
        /// <summary>
        /// A non-empty ServiceName, which OnStart sets before Start, means the process is stopped
        /// through the service control manager; without one it exits at once with -4.
        /// </summary>
        public void LicenceViolationExit()
        {
            TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseException, "License violation. Terminating");

            if (!string.IsNullOrEmpty(ServiceName))
            {
                StopMyService();
            }
            else
            {
                Environment.Exit(-4);
            }
        }
        void StopMyService()
        {
            TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.TordalorServiceStop, @"Stopping my service '{0}'", ServiceName);
            // Runs sc stop with double quotes removed from the name so the quoted argument stays
            // one token. It waits only for sc to return.
            using (var p = Process.Start("sc", "stop \"" + this.ServiceName.Replace("\"", string.Empty) + "\""))
            {
                p.WaitForExit();
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.TordalorServiceStop, @"Issued stop request for my service '{0}'", ServiceName);
            }
        }
        /// <summary>
        /// Each tick starts a user-count query, whose completion re-arms the timer, and then
        /// rechecks the license. On success the autonomic expiry is refreshed. On failure the
        /// license manager is rebuilt; if that also fails, one grace cycle is spent, or, with none
        /// left, the process stops.
        /// </summary>
        void _expirationCheckTimer_Expired(object sender, EventArgs e)
        {
            var apiState = new HttpApi.AdminApiUserCount();
            apiState.BeginQuery(1024, AdminApiUserCountCompleted, apiState);

            bool checkExpirationFailed = false;
            try
            {
                _tordalorLicenseMgr.CheckExpiration();
            }
            catch (Exception ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseException, ex, "Cannot relogin to license (expired?)");
                checkExpirationFailed = true;
            }
            if (checkExpirationFailed)
            {
               
                // A budget still at its initial value marks the first failure since the last
                // refresh, so it is recomputed from the stored autonomic expiry. Example: 30 hours
                // left with a 12-hour period gives 30/12 = 2, plus 1, so 3 cycles. If the expiry
                // can't be read, the initial budget stays.
                if(_remainingLicenseCheckGraceCycles == InitialLicenseCheckGraceCycles)
                {
                    // we should calculate it at the first
                    try
                    {
                        DateTime autonomicDate = _tordalorLicenseMgr.GetExpireTime();
                        _remainingLicenseCheckGraceCycles = (autonomicDate - DateTime.Now).Ticks / _licenseCheckPeriod.Ticks + 1;
                    }
                    catch (Exception expireEx)
                    {
                        string msg = "Can not read / decode LicenseAutonomicExpireDate.";
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseException, msg, expireEx);
                    }
                }
                log.Debug("_remainingLicenseCheckGraceCycles is '{0}'", _remainingLicenseCheckGraceCycles);
                try
                {
                    // If the rebuild succeeds, the expiry and budget are refreshed just as after a
                    // normal successful check.
                    InitLicense();
                    SetLicenseAutonimic();
                }
                catch (Exception ex)
                {
                    log.Debug("_remainingLicenseCheckGraceCycles is '{0}'", _remainingLicenseCheckGraceCycles);
                    if (_remainingLicenseCheckGraceCycles > 0)
                    {
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.LicenseExpired, "Cannot relogin to license (expired?). More details: '{0}'", ex.Message);
                            // Remaining run time is the cycles times the period. Example: 3 cycles
                            // of 12 hours is 36 hours, shown as 1.12:0:0.
                            TimeSpan remainingTime = TimeSpan.FromTicks(_licenseCheckPeriod.Ticks * _remainingLicenseCheckGraceCycles);
                            DateTime expireTime = DateTime.Now + remainingTime;
                            _tordalorLicenseMgr.RemainRunTimeStr = string.Format("*** NOTE *** License will expire at {0} (remaining time {1}.{2}:{3}:{4})",
                                 expireTime.ToString("F"), remainingTime.Days, remainingTime.Hours, remainingTime.Minutes, remainingTime.Seconds);
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.LicenseExpired, _tordalorLicenseMgr.RemainRunTimeStr);

                            // for decrease one 
                            _remainingLicenseCheckGraceCycles -= 1;
                        }
                    }
                    else
                    {
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseExpired, "License expired. Terminating. More details '{0}'", ex.Message);
                        LicenceViolationExit();
                    }
                }

            }
            else
            {
                SetLicenseAutonimic();
            }
        }
        /// <summary>
        /// Moves the stored autonomic expiry to now plus the autonomic time and restores the full
        /// grace budget; both paths of the timer handler end here when the license is good.
        /// </summary>
        void SetLicenseAutonimic()
        {
            string autonomicExpireDate = (DateTime.Now + _autonomicLicenseTime).ToString("s");
            _tordalorLicenseMgr.SetLicenseAutonomicExpireDate(autonomicExpireDate);
            log.Debug("LicenseAutonomicExpireDate is '{0}'", autonomicExpireDate);
            _remainingLicenseCheckGraceCycles = InitialLicenseCheckGraceCycles;
            log.Debug("_remainingLicenseCheckGraceCycles is '{0}'", _remainingLicenseCheckGraceCycles);
        }
        /// <summary>
        /// Exceptions from either call propagate to the timer handler, which counts them as a
        /// failed cycle.
        /// </summary>
        void InitLicense()
        {
            _tordalorLicenseMgr.CleanTordalorLicenseMgr();
            _tordalorLicenseMgr = TordalorLicenseMgr.GetInstance();
        }

        /// <summary>
        /// totalUsers stays 0 when the query fails, which skips every limit check below.
        /// </summary>
        void AdminApiUserCountCompleted(IAsyncResult ar)
        {
            var apiState = ar.AsyncState as HttpApi.AdminApiUserCount;
            int totalUsers = 0;
            try
            {
                apiState.EndQuery(ar);
                totalUsers = apiState.TotalUsers;
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.AdminUserFailure, e, "Error getting admin user count");
            }

            if (totalUsers > 0)
            {
                // Exceeding MaxUsers stops the process and returns before the timer is re-armed.
                if (totalUsers > _tordalorLicenseMgr.MaxUsers)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LicenseException, "Admin total users {0} exceeds license limit {1}. Terminating", totalUsers, _tordalorLicenseMgr.MaxUsers);
                    LicenceViolationExit();
                    return;
                }
                else
                {
                    // The fatal threshold is tested first, so it wins when both match. Example:
                    // MaxUsers 100 and 95 users leave 5 free; with fatal 2 and error 10 this logs
                    // an error, and with fatal 5 it logs a fatal.
                    if (AppConfig.Instance.GeneralConfig.freeLicenseThresholdEnable)
                    {
                        int freeUsersInLicense = _tordalorLicenseMgr.MaxUsers - totalUsers;
                        if (freeUsersInLicense <= AppConfig.Instance.GeneralConfig.freeLicenseFatalThreshold)
                        {
                            TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.FreeLicenseThersHold2Fatal, "ThersHold2: System have {0} free users license", freeUsersInLicense);
                        }
                        else if (freeUsersInLicense <= AppConfig.Instance.GeneralConfig.freeLicenseErrorThreshold)
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.FreeLicenseThersHold1Error, "ThersHold1: System have {0} free users license", freeUsersInLicense);
                        }
                    }
                }
            }
            // Re-arms the recheck timer after every query within the limit, including failed
            // queries.
            if (_expirationCheckTimer != null)
            {
                _expirationCheckTimer.Start();
            }
        }

        void InitRecoveryManager()
        {
            _recoveryManager = new RecoveryManager();
            _recoveryManager.Init();
        }
        void TerminateRecoveryManager()
        {
            if (_recoveryManager != null)
            {
                _recoveryManager.Terminate();
            }
        }

        void InitMohManager()
        {
            _mohManager = new MusicOnHold.MohManager(_fsEndpoint.FsAppEndpoint);
            _mohManager.Init();
        }
        void TerminateMohManager()
        {
            if (_mohManager != null)
            {
                _mohManager.Terminate();
            }
        }
        void InitFsWatchdog()
        {
            _fsWatchdog = new FsWatchdog(_fsEndpoint.FsAppEndpoint, _ocsEndPointsMgr.FsSocketManager);
            _fsWatchdog.Start();
        }
        void TerminateFsWatchdog()
        {
            if (_fsWatchdog != null)
            {
                _fsWatchdog.Stop();
            }
        }
        void InitSelfWatchdog()
        {
            _selfWatchdog = new SelfWatchdog();
            _selfWatchdog.Start();
        }
        
        void TerminateSelfWatchdog()
        {
            if (_selfWatchdog != null)
            {
                _selfWatchdog.Stop();
            }
        }
        
        /// <summary>
        /// The watchdogs stop first, then the HTTP API, recovery and music on hold. WaitForCallsEnd
        /// runs while the endpoints still exist so calls can end; only then are the endpoints, the
        /// license manager and presence terminated. Null checks let Stop run after a partial Start.
        /// </summary>
        public void Stop()
        {
            TerminateSelfWatchdog();
            TerminateFsWatchdog();
            if (_httpApi != null)
            {
                _httpApi.Stop();
            }
            TerminateRecoveryManager();
            TerminateMohManager();
            WaitForCallsEnd();
            if (_ocsEndPointsMgr != null)
            {
                _ocsEndPointsMgr.Terminate();
            }
            if (_fsEndpoint != null)
            {
                _fsEndpoint.Terminate();
            }
            if (_tordalorLicenseMgr != null)
            {
                _tordalorLicenseMgr.Terminate();
            }
            if(_presenceApi != null)
            {
                // _imFsSender is created together with _presenceApi, so it is set here, and it is
                // terminated before the API it uses.
                _imFsSender.Terminate();
                _presenceApi.Stop();
            }
            log.Info("Application is now stopped. Goodbye");
        }

        /// <summary>
        /// Sets _waitForCallsEnd once the tracker reports no active calls; earlier endings only log
        /// the remaining count.
        /// </summary>
        void B2bCallEnded(object sender, EventArgs e)
        {
            int activeCallsCount = TordalorCallTracker.Instance.ActiveCallsCount;
            if (activeCallsCount <= 0)
            {
                log.Info("Last call ended");
                _waitForCallsEnd.Set();
            }
            else
            {
                log.Info("Call ended, {0} calls remaining", activeCallsCount);
            }
        }

        /// <summary>
        /// Blocks new calls on both sides and then waits for active calls to end. The handler is
        /// attached before the count is read, and the event is set directly when nothing is active.
        /// Example: GraceWaitSecs 30 waits up to 30,000 ms; on timeout all calls are terminated and
        /// up to 5 more seconds are allowed.
        /// </summary>
        public void WaitForCallsEnd()
        {
            if (_fsEndpoint != null)
            {
                _fsEndpoint.BlockIncomingCalls = true;
            }
            if(_ocsEndPointsMgr != null)
            {
                _ocsEndPointsMgr.BlockIncomingCalls = true;
            }
            TordalorCallTracker.Instance.CallEnded += B2bCallEnded;
            if (TordalorCallTracker.Instance.ActiveCallsCount > 0)
            {
                _waitForCallsEnd.Reset();
            }
            else
            {
                _waitForCallsEnd.Set();
            }
            if (GraceWaitSecs > 0)
            {
                log.Warn("Waiting {0} seconds for all calls to end", GraceWaitSecs);
            }
            else
            {
                log.Warn("No grace period for calls to end");
            }
            if (!_waitForCallsEnd.WaitOne(GraceWaitSecs * 1000))
            {
                log.Warn("Timeout waiting for graceful end of all calls");
                TordalorCallTracker.Instance.StartTerminateAllCalls();
                if (!_waitForCallsEnd.WaitOne(1000 * 5))
                {
                    log.Warn("Timeout waiting for force termination of all calls");
                }
                else
                {
                    log.Info("All calls forcefully terminated");
                }
            }
            TordalorCallTracker.Instance.CallEnded -= B2bCallEnded;
        }

        /// <summary>
        /// Returns true only for the first caller; the flag is never cleared, so every later
        /// request is refused.
        /// </summary>
        public bool InitGracefulShutdown()
        {
            if (Interlocked.CompareExchange(ref _gracefulShutdownStarted, 1, 0) != 0)
            {
                log.Warn("Graceful shutdown already in progress");
                return false;
            }
            return true;
        }

        public void GracefulShutdown(object gs)
        {
            Thread.Sleep(3000);
            // gs must hold a boxed int grace period in seconds, or the cast throws
            // InvalidCastException.
            int gracePeriod = (int)gs;
            GraceWaitSecs = gracePeriod;
            WaitForCallsEnd();
            // Cleared so that the Stop that follows waits with no grace period.
            GraceWaitSecs = 0;

            string svcName = null;
            int svcCount = 0;
            int pid;
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                pid = currentProcess.Id;
                // WMI lists the services hosted by this process id; the last name seen is kept,
                // and the count shows whether that match is unique.
                string query = String.Format(@"SELECT Name FROM Win32_Service WHERE ProcessId ='{0}'", pid);
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", query))
                {
                    foreach (ManagementObject wmiObject in searcher.Get())
                    {
                        using (wmiObject)
                        {
                            svcName = (string)wmiObject[@"Name"];
                            ++svcCount;
                        }
                    }
                }
            }

            // With no service, the components are stopped and the process exits with 0. A single
            // service is stopped through ServiceController, which delivers OnStop to it. More than
            // one is reported, and the process exits with -1.
            if (string.IsNullOrEmpty(svcName))
            {
                Stop();
                Environment.Exit(0);
            }
            else if (svcCount == 1)
            {
                try
                {
                    using (ServiceController mySvc = new ServiceController(svcName))
                    {
                        log.Warn(@"Stopping my service '{0}', per http request", svcName);
                        mySvc.Stop();
                        log.Warn(@"Stopped my service '{0}', per http request", svcName);
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException(string.Format(@"Error stopping service '{0}'", svcName), ex);
                }
            }
            else
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.MultipleServicesError, @"Found multiple ({0}) services for pid {1}??", svcCount, pid);
                Environment.Exit(-1);
            }
        }
        private void InitUcmaUnhandledExceptionHandler()
        {
            UnhandledExceptionManager.VerifyAndIgnoreUnhandledThreadPoolException = UcmaUnhandledExceptionHandler;
        }
        /// <summary>
        /// Logs the stack trace of each exception in the inner chain, plus the detection trace of
        /// any RealTimeException. It returns true for all exceptions except SelfWatchdogException,
        /// which returns false so that it is not ignored.
        /// </summary>
        private bool UcmaUnhandledExceptionHandler(Exception ex, WaitCallback method, object state)
        {
            var sb = new StringBuilder("Unhandled UCMA threadpool exception (ignored) at:");
            Exception e = ex;
            while (e != null)
            {
                sb.AppendLine(e.StackTrace);
                RealTimeException me = e as RealTimeException;
                if (me != null)
                {
                    sb.Append("Detected at: ")
                    .AppendLine(me.DetectionStackTrace);
                }
                e = e.InnerException;
                if (e != null)
                {
                    sb.Append("Inner exception :");
                }
            }

            TordalorEventLogger.Instance.Error(EventLogFailureDesc.UcmaUnhandledException, ex, sb.ToString());
            if(ex is SelfWatchdogException)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
#endregion PublicMemberFunctions
    }
}
