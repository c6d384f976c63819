/*
 * Periodically checks this process's private memory and handle count against configured limits. At
 * night it applies a reduced percentage of each limit, using the same window as
 * FsWatchdog.ShouldUseNightThreshold. Start arms a 60-second timer whose handler throws
 * SelfWatchdogException when a limit is exceeded and otherwise restarts the timer; Stop detaches
 * the handler.
 */
using System;
using System.Diagnostics;
using Microsoft.Rtc.Signaling;

namespace Tordalor.Watchdog
{
    /// <summary>
    /// Thrown from the timer handler when a self check fails. It includes the serialization
    /// constructor expected of a [Serializable] exception.
    /// </summary>
    [Serializable]
    public class SelfWatchdogException : Exception
    {
        // Constructors
        public SelfWatchdogException() { }
        public SelfWatchdogException(string message) : base(message) { }
        public SelfWatchdogException(string message, Exception inner) : base(message, inner) { }
        protected SelfWatchdogException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    public class SelfWatchdog
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private static TimeSpan _checkInterval = TimeSpan.FromSeconds(60);

        private static int _nightThresholdPercent = AppConfig.Instance.GeneralConfig.wdNightThresholdPercent;

        private static int _maxSelfPrivateMB = AppConfig.Instance.GeneralConfig.selfWdMaxPrivateMemMB;
        /// <summary>
        /// Cast to long before multiplying, so large MB values do not overflow int: 4096 MB gives
        /// 4294967296 bytes. Zero disables the memory check.
        /// </summary>
        private static long _maxPrivateBytes = (long)_maxSelfPrivateMB * 1024 * 1024;

        private static int _maxHandles = AppConfig.Instance.GeneralConfig.selfWdMaxHandles;

        private TimerItem _timer;

        private DateTime _lastLogTime = DateTime.MinValue;
        private static TimeSpan _minLoggingInterval = TimeSpan.FromHours(1);

        public SelfWatchdog()
        {
        }

        public void Start()
        {
            if (AppConfig.Instance.GeneralConfig.selfWdDisable == true)
            {
                log.Info("Self watchdog disabled by configuration");
                return;
            }

            log.Info("Starting self watchdog");

            _timer = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, _checkInterval);
            _timer.Expired += SelfWatchdogCheck;

            _timer.Start();
        }

        /// <summary>
        /// On failure the exception is thrown before Start is called again, so this handler does
        /// not restart the timer.
        /// </summary>
        private void SelfWatchdogCheck(object sender, EventArgs e)
        {
            if (!IsProcessOk())
            {
                throw new SelfWatchdogException("Self WD check failed");
            }

            _timer.Start();
        }

        /// <summary>
        /// Returns false only when a limit is exceeded; errors while reading process information
        /// are logged and treated as OK.
        /// </summary>
        private bool IsProcessOk()
        {
            bool useNight = FsWatchdog.ShouldUseNightThreshold();

            try
            {
                using (Process selfProcess = Process.GetCurrentProcess())
                {
                    if (_maxPrivateBytes > 0)
                    {
                        // At night the limit becomes the configured percent of the daytime value:
                        // 1024 MB at 50 percent allows 512 MB.
                        long maxSelfPrivateBytes = (useNight ? _maxPrivateBytes * _nightThresholdPercent / 100 : _maxPrivateBytes);
                        if (selfProcess.PrivateMemorySize64 > maxSelfPrivateBytes)
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.SelfWDBytesExceedThreshold, "Self WD private bytes {0} exceed threshold {1}, night: {2}", selfProcess.PrivateMemorySize64, maxSelfPrivateBytes, useNight);
                            return false;
                        }
                    }

                    if (_maxHandles > 0)
                    {
                        // The product is computed in int and then widened to long: 20000 handles
                        // at 80 percent gives 16000.
                        long maxSelfHandles = (useNight ? _maxHandles * _nightThresholdPercent / 100 : _maxHandles);
                        if (selfProcess.HandleCount > maxSelfHandles)
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.SelfWDHandlesExceededThreshold, "Self WD max handles {0} exceeds threshold {1}, night: {2}", selfProcess.HandleCount, maxSelfHandles, useNight);
                            return false;
                        }
                    }

                    if (DateTime.Now - _lastLogTime >= _minLoggingInterval)
                    {
                        log.Debug("TORDALOR core status: Private MB: {0}, Threads: {1}, Handles: {2}", selfProcess.PrivateMemorySize64 / 1048576, selfProcess.Threads.Count, selfProcess.HandleCount);
                        _lastLogTime = DateTime.Now;
                    }
                }
            }
            catch (Exception e)
            {
                log.WarnException("Error getting self process info", e);
                return true;
            }

            return true;
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Expired -= SelfWatchdogCheck;
            }
        }
    }
}
