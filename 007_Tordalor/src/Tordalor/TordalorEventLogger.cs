using NLog;
using System;

namespace Tordalor
{
    /// <summary>
    /// Windows Event Logger (thread safe singleton, lazy init)
    /// </summary>
    public sealed class TordalorEventLogger
    {
        /// <summary>
        /// Events go through this named logger, so NLog rules that match "TordalorEventLog" decide
        /// which targets receive them.
        /// </summary>
        private static NLog.Logger logger = LogManager.GetLogger("TordalorEventLog");
        /// <summary>
        /// Volatile so the unlocked null check in Instance sees a fully constructed object written
        /// by another thread.
        /// </summary>
        private static volatile TordalorEventLogger _instance = null;
        private static object _syncRoot = new object();
        /// <summary>
        /// Targets see the id and category under these property names, so renaming either constant
        /// changes what the NLog configuration must reference.
        /// </summary>
        private const string EventId = "EventId";
        private const string Category = "CategoryValue";

        /// <summary>
        /// Constructor
        /// </summary>
        private TordalorEventLogger()
        {
        }

        /// <summary>
        /// instance
        /// </summary>
        public static TordalorEventLogger Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from creating two
                // instances.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new TordalorEventLogger();
                        }
                    }
                }
                return _instance;
            }
        }

        #region Log functions
        /// <summary>
        /// Info
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Info(int desc, string msg, params object[] args)
        {
            // Takes a raw int id for callers with no EventLogFailureDesc member; the enum
            // overloads cast to the same int, so both paths land in the same EventId property.
            WriteEventLog(desc, LogLevel.Info, null, msg, args);
        }
        /// <summary>
        /// Info
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Info(EventLogFailureDesc desc, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Info, null, msg, args);
        }
        /// <summary>
        /// Info
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Info(EventLogFailureDesc desc, short category, string msg, params object[] args)
        {
            // The category is passed through as a short; overloads without one record category 0.
            WriteEventLog((int)desc, LogLevel.Info, null, category, msg, args);
        }
        /// <summary>
        /// Info
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="ex"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Info(EventLogFailureDesc desc, Exception ex, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Info, ex, msg, args);
        }
        /// <summary>
        /// Info
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="ex"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Info(EventLogFailureDesc desc, Exception ex, short category, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Info, ex, category, msg, args);
        }

        /// <summary>
        /// Warn
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Warn(int desc, string msg, params object[] args)
        {
            WriteEventLog(desc, LogLevel.Warn, null, msg, args);
        }
        /// <summary>
        /// Warn
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Warn(EventLogFailureDesc desc, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Warn, null, msg, args);
        }
        /// <summary>
        /// Warn
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Warn(EventLogFailureDesc desc, short category, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Warn, null, category, msg, args);
        }
        /// <summary>
        /// Warn
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="ex"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Warn(EventLogFailureDesc desc, Exception ex, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Warn, ex, msg, args);
        }
        /// <summary>
        ///  Warn
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="ex"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Warn(EventLogFailureDesc desc, Exception ex, short category, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Warn, ex, category, msg, args);
        }

        /// <summary>
        /// Error
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Error(int desc, string msg, params object[] args)
        {
            WriteEventLog(desc, LogLevel.Error, null, msg, args);
        }
        /// <summary>
        /// Error
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Error(EventLogFailureDesc desc, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Error, null, msg, args);
        }
        /// <summary>
        /// Error
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Error(EventLogFailureDesc desc, short category, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Error, null, category, msg, args);
        }
        /// <summary>
        /// Error
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="ex"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Error(EventLogFailureDesc desc, Exception ex, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Error, ex, msg, args);
        }
        /// <summary>
        /// Error
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="ex"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Error(EventLogFailureDesc desc, Exception ex, short category, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Error, ex, category, msg, args);
        }

        /// <summary>
        /// Fatal
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Fatal(int desc, string msg, params object[] args)
        {
            WriteEventLog(desc, LogLevel.Fatal, null, msg, args);
        }
        /// <summary>
        /// Fatal
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Fatal(EventLogFailureDesc desc, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Fatal, null, msg, args);
        }
        /// <summary>
        /// Fatal
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Fatal(EventLogFailureDesc desc, short category, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Fatal, null, category, msg, args);
        }
        /// <summary>
        /// Fatal
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="ex"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Fatal(EventLogFailureDesc desc, Exception ex, string msg, params object[] args)
        {
            WriteEventLog((int)desc, LogLevel.Fatal, ex, msg, args);
        }
        /// <summary>
        /// Fatal
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="ex"></param>
        /// <param name="category"></param>
        /// <param name="msg"></param>
        /// <param name="args"></param>
        public void Fatal(EventLogFailureDesc desc, short category, Exception ex, string msg, params object[] args)
        {
            // Here the category comes before the exception, unlike the other category overloads;
            // callers must match this order.
            WriteEventLog((int)desc, LogLevel.Fatal, ex, category, msg, args);
        }

        /// <summary>
        /// Overloads without a category funnel here and record category 0.
        /// </summary>
        private void WriteEventLog(int id, LogLevel level, Exception ex, string msg, params object[] args)
        {
            WriteEventLog(id, level, ex, 0, msg, args);
        }
        private void WriteEventLog(int id, LogLevel level, Exception ex, short category, string msg, params object[] args)
        {
            // msg and args go to NLog unformatted, so NLog does the placeholder substitution, and
            // a null ex simply means no exception is attached.
            LogEventInfo logEventInfo = new LogEventInfo(level, "TordalorEventLog", null, msg, args, ex);
            // Set on every event, including category 0, so targets can always rely on both
            // properties being present.
            logEventInfo.Properties[EventId] = id;
            logEventInfo.Properties[Category] = category;
            logger.Log(logEventInfo);
        }
        #endregion
    }
}
