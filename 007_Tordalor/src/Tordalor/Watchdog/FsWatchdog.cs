/*
 * Periodically inspects the process behind the TORDALOR-Switch Windows service and kills it when
 * it looks unhealthy. Start arms a timer on the global timer wheel, and each expiry runs FsCheck.
 * FsCheck takes a ServiceProcessInfo snapshot, tracks the process id, and resets the per-process
 * counters through ClearState when the process is gone or its pid changes. It then runs the
 * resource checks (CPU, private bytes, handles, threads, stuck service status), sends SIP OPTIONS
 * probes to the external and internal profiles, and sends an "api version" command through the
 * socket manager. Probe state is shared with asynchronous completion callbacks under _syncRoot,
 * and reaching a configured error count calls KillFs with the pid the probe was started for.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections.Generic;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration;
using FreeSwitchSocket;

namespace Tordalor.Watchdog
{
    /// <summary>
    /// Thresholds are static and are read from AppConfig once, when the type is initialised. The
    /// endpoint, the socket manager and all per-process counters belong to the instance.
    /// </summary>
    public class FsWatchdog
    {
        /// <summary>
        /// Used as bit flags in _pendingMessages. Internal and External are 1 and 2, so both can be
        /// OR'ed together, and None means no probe is waiting for a reply.
        /// </summary>
        public enum FsProfileTarget
        {
            None = 0,
            Internal = 1,
            External = 2
        }

        /// <summary>
        /// Passed as AsyncState to BeginSendMessage. The callback uses it to know which profile
        /// answered, which endpoint to call EndSendMessage on, and which pid to kill: the pid from
        /// when the probe was sent, not whatever is running when the reply arrives.
        /// </summary>
        private class SendMessageState
        {
            public int FsPid { get; private set; }
            public RealTimeEndpoint Endpoint { get; private set; }
            public FsProfileTarget Target { get; private set; }

            public SendMessageState(int fsPid, RealTimeEndpoint endpoint, FsProfileTarget target)
            {
                FsPid = fsPid;
                Endpoint = endpoint;
                Target = target;
            }
        }

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Start refuses to run the watchdog if this is below 10 seconds.
        /// </summary>
        private static TimeSpan _fsCheckInterval = TimeSpan.FromSeconds(60);
        private static string _fsServiceName = "TORDALOR-Switch";

        /// <summary>
        /// Length in seconds of the CPU measuring window. Zero turns the CPU check off.
        /// </summary>
        private static int _minCpuMeasureSecs = AppConfig.Instance.GeneralConfig.fsWdMaxCpuSecs;
        private static TimeSpan _minCpuMeasureTime = TimeSpan.FromSeconds(_minCpuMeasureSecs);
        /// <summary>
        /// The configured percent is divided by the core count using integer division. For example,
        /// 80 with 4 cores gives 20. A configured value below the core count gives 0, and
        /// IsCpuLoadOk treats 0 as disabled.
        /// </summary>
        private static long _maxCpuTimePercent = (AppConfig.Instance.GeneralConfig.fsWdMaxCpuPercent / Environment.ProcessorCount);

        private static uint _maxHandles = (uint)AppConfig.Instance.GeneralConfig.fsWdMaxHandles;

        /// <summary>
        /// The cast applies to the MB value before the multiplications, so the conversion is done
        /// in 64 bits. For example, 512 becomes 536,870,912 bytes. A value of zero turns the memory
        /// check off.
        /// </summary>
        private static ulong _maxPrivateBytes = (ulong)AppConfig.Instance.GeneralConfig.fsWdMaxPrivateMemMB * 1024 * 1024;

        private static uint _maxThreads = (uint)AppConfig.Instance.GeneralConfig.fsWdMaxThreads;

        /// <summary>
        /// Hour window used by ShouldUseNightThreshold. _nightThresholdPercent scales the memory,
        /// handle and thread limits during those hours, and 0 turns night scaling off.
        /// </summary>
        private static int _nightHourStart = AppConfig.Instance.GeneralConfig.wdNightHourStart;
        private static int _nightHourEnd = AppConfig.Instance.GeneralConfig.wdNightHourEnd;
        private static uint _nightThresholdPercent = (uint)AppConfig.Instance.GeneralConfig.wdNightThresholdPercent;

        /// <summary>
        /// FsCheck restarts this in its finally block, so each interval is counted from the end of
        /// the previous check.
        /// </summary>
        private TimerItem _timer;

        /// <summary>
        /// Pid seen on the previous tick. Zero means the process was not running or has not been
        /// seen yet.
        /// </summary>
        private int _prevFsPid;
        /// <summary>
        /// CPU baseline: the snapshot timestamp and the cumulative CPU time at the start of the
        /// current window. DateTime.MinValue means there is no baseline yet.
        /// </summary>
        private DateTime _cpuStartMeasureTime;
        private TimeSpan _cpuInitialTime;
        /// <summary>
        /// Only used in the hourly debug status line.
        /// </summary>
        private long _lastCpuPercent;

        /// <summary>
        /// MinValue makes the first healthy check log its status at once.
        /// </summary>
        private DateTime _lastLogTime = DateTime.MinValue;
        private static TimeSpan _minLoggingInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Zero turns the stuck-service-status check off.
        /// </summary>
        private static TimeSpan _maxPendingServiceStatusTime = TimeSpan.FromSeconds(AppConfig.Instance.GeneralConfig.fsWdMaxServicePendingSecs);
        /// <summary>
        /// Last service status seen and the snapshot time when it changed. The starting value
        /// Stopped means the first Running snapshot counts as a change.
        /// </summary>
        private DateTime _lastServiceStatusChangeTime;
        private ServiceControllerStatus _prevServiceStatus = ServiceControllerStatus.Stopped;

        private ApplicationEndpoint _fsAppEndpoint;
        private FreeSwitchSocketManager _fsSocketManager;

        /// <summary>
        /// Per-profile limits and consecutive failure counts. A limit of 0 stops that profile from
        /// being probed.
        /// </summary>
        private Dictionary<FsProfileTarget, int> _maxFsSipErrors;
        private Dictionary<FsProfileTarget, int> _curFsSipErrors;
        /// <summary>
        /// Flags of the profiles whose OPTIONS reply is still outstanding. It is guarded by
        /// _syncRoot because SendMessageCompleted runs on another thread.
        /// </summary>
        private FsProfileTarget _pendingMessages;

        /// <summary>
        /// Send time of the outstanding socket command, where MinValue means none is outstanding.
        /// Also holds the count of consecutive timeouts and the limit at which the process is
        /// killed; a limit of 0 turns the socket test off.
        /// </summary>
        private DateTime _lastSentFsCmdTime;
        private int _curFsCmdErrors;
        private int _maxFsCmdErrors;

        public ApplicationEndpoint FsAppEndpoint { get { return _fsAppEndpoint; } }
        public FreeSwitchSocketManager FsSocketManager { get { return _fsSocketManager; } }

        /// <summary>
        /// These return the live dictionaries, so callers see, and can change, the same values the
        /// watchdog uses.
        /// </summary>
        public Dictionary<FsProfileTarget, int> MaxFsSipErrors { get { return _maxFsSipErrors; } }
        public Dictionary<FsProfileTarget, int> CurFsSipErrors { get { return _curFsSipErrors; } }

        /// <summary>
        /// Guards _pendingMessages and _curFsSipErrors between the timer thread and the SIP
        /// completion callbacks.
        /// </summary>
        private object _syncRoot = new object();

        /// <summary>
        /// Both arguments are required. Limits are read from config and counters start at zero.
        /// Nothing is checked until Start is called.
        /// </summary>
        public FsWatchdog(ApplicationEndpoint fsAppEndpoint, FreeSwitchSocketManager fsSocketManager)
        {
            if (fsAppEndpoint == null || fsSocketManager == null)
            {
                throw new ArgumentNullException("Null arguments FsWatchdog ctor");
            }

            _fsAppEndpoint = fsAppEndpoint;
            _fsSocketManager = fsSocketManager;

            _maxFsSipErrors = new Dictionary<FsProfileTarget, int>();
            _maxFsSipErrors[FsProfileTarget.Internal] = AppConfig.Instance.GeneralConfig.fsWdMaxInternalSipFailures;
            _maxFsSipErrors[FsProfileTarget.External] = AppConfig.Instance.GeneralConfig.fsWdMaxExternalSipFailures;
            _curFsSipErrors = new Dictionary<FsProfileTarget, int>();
            _curFsSipErrors[FsProfileTarget.Internal] = 0;
            _curFsSipErrors[FsProfileTarget.External] = 0;
            _pendingMessages = FsProfileTarget.None;

            _lastSentFsCmdTime = DateTime.MinValue;
            _curFsCmdErrors = 0;
            _maxFsCmdErrors = AppConfig.Instance.GeneralConfig.fsWdMaxSocketFailures;
        }

        /// <summary>
        /// When disabled by config or when the interval is too small, this returns without creating
        /// a timer. Stop then does nothing, because _timer stays null.
        /// </summary>
        public void Start()
        {
            if (AppConfig.Instance.GeneralConfig.fsWdDisable == true)
            {
                log.Info("TORDALOR switch watchdog disabled by configuration");
                return;
            }

            if (_fsCheckInterval < TimeSpan.FromSeconds(10))
            {
                log.Warn("FS WD interval '{0}' too small. WD disabled", _fsCheckInterval);
                return;
            }

            log.Info("Starting TORDALOR Switch watchdog");

            _timer = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, _fsCheckInterval);
            _timer.Expired += FsCheck;

            _timer.Start();
        }

        /// <summary>
        /// Does nothing if Start never created a timer. Unhooking FsCheck after stopping means a
        /// later expiry will not run a check.
        /// </summary>
        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Expired -= FsCheck;
            }
        }

        /// <summary>
        /// Resets the counters tied to one process instance, so a new process is not judged on the
        /// previous one's CPU baseline or error counts. It leaves _pendingMessages, the
        /// service-status tracking and _lastCpuPercent unchanged.
        /// </summary>
        private void ClearState()
        {
            _cpuStartMeasureTime = DateTime.MinValue;
            _cpuInitialTime = TimeSpan.Zero;
            _curFsSipErrors[FsProfileTarget.Internal] = 0;
            _curFsSipErrors[FsProfileTarget.External] = 0;
            _lastSentFsCmdTime = DateTime.MinValue;
            _curFsCmdErrors = 0;
        }

        /// <summary>
        /// Returns false at the first failing check, in this order: CPU, private bytes, handles,
        /// threads, service status. A pid of 0 is reported as an error but returns true. A passing
        /// run logs the process status at most once per _minLoggingInterval.
        /// </summary>
        private bool IsFsProcssInfoOk(ServiceProcessInfo fsServiceProcessInfo)
        {
            if (fsServiceProcessInfo.ProcessId == 0)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.UnexpectedFSProcessId, "Unexpected FS ProcessId 0");
                return true; // Nothing to do for now
            }

            if (!IsCpuLoadOk(fsServiceProcessInfo))
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSCpuExceededThreshold, "FS CPU exceeded threshold");
                return false;
            }

            // Evaluated once, so all three limits use the same day or night decision within a
            // check.
            bool useNight = ShouldUseNightThreshold();

            if (_maxPrivateBytes > 0)
            {
                // Multiplying before dividing keeps integer precision. For example, a
                // 1,073,741,824-byte limit at 80% gives 858,993,459 bytes.
                ulong maxPrivateBytes = useNight ? _maxPrivateBytes * _nightThresholdPercent / 100 : _maxPrivateBytes;
                if (fsServiceProcessInfo.PrivateBytes > maxPrivateBytes)
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSBytesExceededThreshold, "FS current private bytes ({0}) exceeds threshold ({1}), night: {2}", fsServiceProcessInfo.PrivateBytes, maxPrivateBytes, useNight);
                    return false;
                }
            }

            if (_maxHandles > 0)
            {
                uint maxHandles = useNight ? _maxHandles * _nightThresholdPercent / 100 : _maxHandles;
                if (fsServiceProcessInfo.HandleCount > maxHandles)
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSHandlesExceededThreshold, "FS current handle count ({0}) exceeds threshold ({1}), night: {2}", fsServiceProcessInfo.HandleCount, maxHandles, useNight);
                    return false;
                }
            }

            if (_maxThreads > 0)
            {
                uint maxThreads = useNight ? _maxThreads * _nightThresholdPercent / 100 : _maxThreads;
                if (fsServiceProcessInfo.ThreadCount > maxThreads)
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSThreadExceededThreshold, "FS current thread count ({0}) exceeds threshold ({1}), night: {2}", fsServiceProcessInfo.ThreadCount, maxThreads, useNight);
                    return false;
                }
            }

            if (!IsServiceStatusOk(fsServiceProcessInfo))
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSServiceStatusStuck, "FS service status is stuck");
                return false;
            }

            // With the one-hour interval, a healthy process produces one debug line per hour at
            // most.
            if (DateTime.Now - _lastLogTime >= _minLoggingInterval)
            {
                log.Debug("TORDALOR Switch status: Private MB: {0}, Threads: {1}, Handles: {2}, CPU: {3}%", fsServiceProcessInfo.PrivateBytes / 1048576, fsServiceProcessInfo.ThreadCount, fsServiceProcessInfo.HandleCount, _lastCpuPercent);
                _lastLogTime = DateTime.Now;
            }

            return true; // No errors
        }

        /// <summary>
        /// The hour test is an OR, so the window can wrap past midnight. For example, a start of 22
        /// and an end of 5 match hours 22, 23 and 0 through 5. A night percent of 0 always gives
        /// false.
        /// </summary>
        public static bool ShouldUseNightThreshold()
        {
            int curHour = DateTime.Now.Hour;
            if (_nightThresholdPercent > 0 && (curHour >= _nightHourStart || curHour <= _nightHourEnd))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Measures average CPU over a window of at least _minCpuMeasureSecs. The first call only
        /// records a baseline, and calls inside the window keep that baseline and return true. When
        /// the window is long enough, the load is the CPU time consumed divided by elapsed time
        /// times the core count. For example, 96 s of CPU over 120 s on 4 cores gives
        /// 96*100/(120*4) = 20%.
        /// </summary>
        private bool IsCpuLoadOk(ServiceProcessInfo fsServiceProcessInfo)
        {
            if (_minCpuMeasureSecs == 0 || _maxCpuTimePercent == 0)
            {
                return true;
            }

            TimeSpan curCpu;
            try
            {
                curCpu = (fsServiceProcessInfo.KernelModeTime + fsServiceProcessInfo.UserModeTime);
            }
            catch (Exception e)
            {
                log.WarnException("Error reading FS process times", e);
                // Unreadable process times count as a pass, and the baseline is left untouched.
                return true;
            }

            // No baseline exists after construction, because default(DateTime) equals MinValue, or
            // after ClearState.
            if (_cpuStartMeasureTime == DateTime.MinValue)
            {
                _cpuInitialTime = curCpu;
                _cpuStartMeasureTime = fsServiceProcessInfo.TimeStamp;

                return true;
            }

            TimeSpan measureTime = fsServiceProcessInfo.TimeStamp - _cpuStartMeasureTime;
            if (measureTime < _minCpuMeasureTime)
            {
                return true;
            }

            TimeSpan cpuConsumed = curCpu - _cpuInitialTime;
            // The result is a percentage of the whole machine, and the integer division truncates
            // it.
            long cpuPercent = (cpuConsumed.Ticks * 100) / (measureTime.Ticks * Environment.ProcessorCount);
            if (cpuPercent > _maxCpuTimePercent)
            {
                // On failure, the baseline is not moved, so the next check measures from the same
                // starting point.
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.CPULoadExceededThreshold, "CPU load: {0} exceeds threshold: {1}", cpuPercent, _maxCpuTimePercent);
                return false;
            }

            // A passing window becomes the start of the next one, so the windows follow one
            // another without overlapping.
            _cpuStartMeasureTime = fsServiceProcessInfo.TimeStamp;
            _cpuInitialTime = curCpu;
            _lastCpuPercent = cpuPercent;

            return true;
        }

        /// <summary>
        /// A status counts as stuck only when the same StartPending, StopPending or PausePending
        /// status is seen at least _maxPendingServiceStatusTime after it first appeared. For
        /// example, with a 120 s limit, StopPending first seen at t=0 and still present at t=130
        /// returns false. Any status change restarts the timing.
        /// </summary>
        private bool IsServiceStatusOk(ServiceProcessInfo fsServiceProcessInfo)
        {
            if (_maxPendingServiceStatusTime == TimeSpan.Zero)
            {
                return true; // Disabled
            }

            if (fsServiceProcessInfo.ServiceStatus != _prevServiceStatus)
            {
                _prevServiceStatus = fsServiceProcessInfo.ServiceStatus;
                _lastServiceStatusChangeTime = fsServiceProcessInfo.TimeStamp;
                return true;
            }

            if ((fsServiceProcessInfo.TimeStamp - _lastServiceStatusChangeTime) < _maxPendingServiceStatusTime)
            {
                return true;
            }

            bool isStateOk;

            // Check this way to keep same OK state in case of sudden new statuses in .NET assembly
            switch (fsServiceProcessInfo.ServiceStatus)
            {
                case ServiceControllerStatus.Stopped:
                case ServiceControllerStatus.Running:
                case ServiceControllerStatus.Paused:
                    isStateOk = true;
                    // Stable service state
                    break;

                case ServiceControllerStatus.StartPending:
                case ServiceControllerStatus.StopPending:
                case ServiceControllerStatus.PausePending:
                    isStateOk = false;
                    break;

                // ContinuePending, along with any status not listed, falls here and is accepted.
                default:
                    isStateOk = true;
                    // Unknown status
                    break;
            }

            if (!isStateOk)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSServiceStatusStuck, "FS service is stuck in state '{0}' for '{1}'", fsServiceProcessInfo.ServiceStatus, fsServiceProcessInfo.TimeStamp - _lastServiceStatusChangeTime);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts one probe round. Under the lock, the round is skipped if any earlier reply is
        /// still outstanding; otherwise it sets a flag for each profile with a non-zero limit.
        /// Outside the lock, it begins one asynchronous OPTIONS per flagged profile, and
        /// SendMessageCompleted clears each flag.
        /// </summary>
        private void TestFsSipOptions(int fsPid)
        {
            if (_fsAppEndpoint == null)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.ApplicationEndpointFailure, "FS app endpoint is null. Cannot test SIP");
                return;
            }

            lock (_syncRoot)
            {
                // A slow reply therefore stops probing both profiles, and this warning is repeated
                // on each tick until the reply arrives.
                if (_pendingMessages != FsProfileTarget.None)
                {
                    // No OPTIONS responses yet
                    log.Warn("FS WD pending messages exist: {0}. Skipping SIP test", _pendingMessages);
                    return;
                }

                if (_maxFsSipErrors[FsProfileTarget.External] > 0)
                {
                    _pendingMessages |= FsProfileTarget.External;
                }
                if (_maxFsSipErrors[FsProfileTarget.Internal] > 0)
                {
                    _pendingMessages |= FsProfileTarget.Internal;
                }

                if (_pendingMessages == FsProfileTarget.None)
                {
                    return; // SIP tests disabled
                }
            }

            RealTimeEndpoint innerEndpoint = _fsAppEndpoint.InnerEndpoint;
            RealTimeAddress rtAddr = new RealTimeAddress("sip:fs-test@fs.org");
            // Copied so the two send blocks below decide from one value.
            FsProfileTarget pendingTargets = _pendingMessages;

            if ((pendingTargets & FsProfileTarget.External) == FsProfileTarget.External)
            {
                SendMessageState sendState = new SendMessageState(fsPid, innerEndpoint, FsProfileTarget.External);
                try
                {
                    SendMessageOptions smo = new SendMessageOptions();
                    // No ConnectionContext is set for the external profile, so the endpoint's
                    // default connection is used.
                    innerEndpoint.BeginSendMessage(MessageType.Options, rtAddr, smo, new AsyncCallback(SendMessageCompleted), sendState);
                }
                catch (Exception e)
                {
                    // A failure to start the send is only logged. It does not count toward the
                    // profile's error limit.
                    log.WarnException("Error sending SIP OPTIONS to FS external profile", e);
                    lock (_syncRoot)
                    {
                        _pendingMessages &= ~pendingTargets;
                    }
                    return;
                }
            }

            if ((pendingTargets & FsProfileTarget.Internal) == FsProfileTarget.Internal)
            {
                SendMessageState sendState = new SendMessageState(fsPid, innerEndpoint, FsProfileTarget.Internal);
                try
                {
                    SendMessageOptions smo = new SendMessageOptions();
                    string host = AppConfig.Instance.FsEndpointConfig.host;
                    int port = AppConfig.Instance.GeneralConfig.fsWdInternalProfilePort;
                    // The internal profile is reached through an explicit host from the FS
                    // endpoint config and a separately configured port.
                    smo.ConnectionContext = new ConnectionContext(host, port);
                    innerEndpoint.BeginSendMessage(MessageType.Options, rtAddr, smo, new AsyncCallback(SendMessageCompleted), sendState);
                }
                catch (Exception e)
                {
                    log.WarnException("Error sending SIP OPTIONS to FS internal profile", e);
                    lock (_syncRoot)
                    {
                        _pendingMessages &= ~FsProfileTarget.Internal;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// The flag is cleared before EndSendMessage, so the next round can probe whatever the
        /// outcome. Any SIP response, even a failure response, resets the count, because it shows
        /// the profile answers. Other exceptions add one. With a limit of 3, the third consecutive
        /// unanswered probe kills the pid stored in the send state.
        /// </summary>
        private void SendMessageCompleted(IAsyncResult ar)
        {
            SendMessageState sendState = ar.AsyncState as SendMessageState;
            FsProfileTarget target = sendState.Target;

            lock (_syncRoot)
            {
                _pendingMessages &= ~target;
            }

            try
            {
                sendState.Endpoint.EndSendMessage(ar);

                lock (_syncRoot)
                {
                    _curFsSipErrors[target] = 0;
                }
            }
            catch (FailureResponseException fre)
            {
                lock (_syncRoot)
                {
                    _curFsSipErrors[target] = 0;
                }
                log.WarnException(String.Format("FS Failure response {0} '{1}' to SIP OPTIONS message sent to '{2}' profile. Treating this as OK", fre.ResponseData.ResponseCode, fre.ResponseData.ResponseText, sendState.Target), fre);
            }
            catch (Exception e)
            {
                log.WarnException(String.Format("Error getting FS SIP OPTIONS response sent to '{0}' profile", sendState.Target), e);

                int curErr;
                lock (_syncRoot)
                {
                    // The pre-increment returns the new count, read while still under the lock.
                    curErr = (++_curFsSipErrors[target]);
                }
                if (curErr >= _maxFsSipErrors[target])
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSErrorsReachedThreshold, "FS SIP target '{0}' errors reached maximum value {1}", target, _maxFsSipErrors[target]);

                    KillFs(sendState.FsPid);
                }
                else
                {
                    log.Warn("FS SIP target '{0}' total errors {1}, maximum allowed {2}", target, curErr, _maxFsSipErrors[target]);
                }
            }
        }

        /// <summary>
        /// Keeps at most one command outstanding. If the previous command is still unanswered after
        /// 5 seconds, a timeout is counted and a new command is sent. If it is younger than that,
        /// the tick waits. With a limit of 3 and no replies, the ticks go: send, count 1 and
        /// resend, count 2 and resend, count 3 and kill.
        /// </summary>
        private void TestFsSocketManager(int fsPid)
        {
            if (_maxFsCmdErrors == 0)
            {
                return; // Test disabled
            }

            DateTime now = DateTime.Now;
            if (_lastSentFsCmdTime != DateTime.MinValue)
            {
                if ((now - _lastSentFsCmdTime) > TimeSpan.FromSeconds(5))
                {
                    log.Warn("FS WD timeout waiting for socket response. now: {0}, last sent time: {1}, diff: {2}", now, _lastSentFsCmdTime, (now - _lastSentFsCmdTime));
                    if (++_curFsCmdErrors >= _maxFsCmdErrors)
                    {
                        TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSErrorsReachedThreshold, "FS WD socket errors reached maximum value: {0}", _maxFsCmdErrors);

                        KillFs(fsPid);
                        // After the kill, no new command is sent. _lastSentFsCmdTime stays set
                        // until a reply or ClearState resets it.
                        return; // Prevent garbage
                    }
                    else
                    {
                        log.Warn("FS WD socket {0} errors, maximum alowed: {1}", _curFsCmdErrors, _maxFsCmdErrors);
                    }
                }
                else
                {
                    log.Warn("FS WD CMD no timeout yet. now: {0}, last sent time: {1}, diff: {2}", now, _lastSentFsCmdTime, (now - _lastSentFsCmdTime));
                    return;
                }
            }

            _lastSentFsCmdTime = now;

            // The callback receives no user data. It clears the pending marker only on success.
            FreeSwitchCommand fsCmd = new FreeSwitchCommand("api version\n\n", FsPresenceSendResult, null);
            _fsSocketManager.SendCommand(fsCmd);
        }

        /// <summary>
        /// Runs when the command completes. Success clears the pending marker, so the next tick
        /// sends a fresh command. A failure leaves it set, so the timeout check counts it once.
        /// </summary>
        private void FsPresenceSendResult(FreeSwitchCommand fsCmd, object userData)
        {
            if (fsCmd.Success)
            {
                _lastSentFsCmdTime = DateTime.MinValue;
                _curFsCmdErrors = 0;
            }
            else
            {
                log.Warn("Error sending FS WD command: '{0}'", fsCmd.Response);
            }
        }

        /// <summary>
        /// Looks the process up by pid, kills it, and waits up to 30 seconds for it to exit. Every
        /// failure is logged rather than thrown, including a pid that no longer exists, which makes
        /// GetProcessById throw. The Process object is disposed when the using block ends.
        /// </summary>
        private void KillFs(int pid)
        {
            log.Warn("FS WD kill pid {0} was called", pid);

            try
            {
                using (Process fsProcess = Process.GetProcessById(pid))
                {
                    log.Warn("FS WD trying to kill FS pid {0}", pid);
                    try
                    {
                        fsProcess.Kill();
                    }
                    catch (Exception e)
                    {
                        log.WarnException(String.Format("FS WD failed to kill FS pid {0}", pid), e);
                        return;
                    }

                    log.Warn("FS WD kill sent");

                    try
                    {
                        int waitTimeOut = 30 * 1000;
                        // A timeout only writes an event log error. Nothing here restarts the
                        // service.
                        if (fsProcess.WaitForExit(waitTimeOut))
                        {
                            log.Warn("FS is officially dead!");
                        }
                        else
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSExitError, "FS has not exited after {0} ms", waitTimeOut);
                        }
                    }
                    catch (Exception e)
                    {
                        log.WarnException("FS WD WaitForExit() for FS failed", e);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                log.WarnException(String.Format("FS WD kill failed to get FS process from pid {0}", pid), e);
            }
        }

        /// <summary>
        /// Timer handler. Every exception is caught and logged, and the finally block re-arms the
        /// timer even after an early return. The probes still run after a resource-check kill on
        /// the same tick, using the pid that was just killed.
        /// </summary>
        private void FsCheck(object sender, EventArgs e)
        {
            try
            {
                ServiceProcessInfo fsServiceProcessInfo;

                try
                {
                    fsServiceProcessInfo = new ServiceProcessInfo(_fsServiceName);
                }
                catch (Exception exc)
                {
                    log.WarnException("Error getting FS process info", exc);
                    return;
                }

                // A pid of 0 means the service has no running process. State is cleared and no
                // checks or probes run.
                if (fsServiceProcessInfo.ProcessId == 0)
                {
                    _prevFsPid = 0;
                    ClearState();

                    log.Info("FS process not running");
                    return;
                }

                int curFsPid = (int)fsServiceProcessInfo.ProcessId;
                // Coming from pid 0, the state was already cleared on that earlier tick or is
                // still fresh from construction, so only a message is logged. A direct switch from
                // one pid to another clears the state here.
                if (curFsPid != _prevFsPid)
                {
                    if (_prevFsPid == 0)
                    {
                        log.Info("FS is currently running with pid {0}", curFsPid);
                    }
                    else
                    {
                        ClearState();
                        log.Warn("FS switched pid {0} --> {1}", _prevFsPid, curFsPid);
                    }

                    _prevFsPid = curFsPid;
                }

                if (!IsFsProcssInfoOk(fsServiceProcessInfo))
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.FSProcessFailure, "FS process info check fail");

                    KillFs(curFsPid);
                }

                TestFsSipOptions(curFsPid);
                TestFsSocketManager(curFsPid);
            }
            catch (Exception ex)
            {
                log.WarnException("FsCheck unexpected exception", ex);
            }
            finally
            {
                // The timer is re-armed on success, on an early return and after a caught
                // exception.
                _timer.Start(); // Restart timer
            }
        }
    }
}
