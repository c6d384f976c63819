/*
 * Loads the OcsEndpoint, FreeSwitchEndpoint and General sections from the executable's
 * configuration file into one lazily built, process-wide object. The first read of Instance builds
 * it under a lock. A missing section raises ConfigurationErrorsException, which is logged as fatal
 * and rethrown, so nothing is cached and the next read tries again. Refresh drops the cached
 * object so the file is read again, and Save writes the opened configuration back.
 */
using System;
using System.Configuration;
using NLog;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Sip;
using Tordalor.HttpApi;
using System.Net.Sockets;
using Tordalor.Utils;


namespace Tordalor
{
    public sealed class AppConfig
    {
        private OcsEndpointConfig _ocsEndpointConfig;
        private FreeSwitchEndpointConfig _fsEndpointConfig;
        private GeneralConfig _generalConfig;
        private System.Configuration.Configuration _configuration;

        public OcsEndpointConfig OcsEndpointConfig { get { return _ocsEndpointConfig; } }
        public FreeSwitchEndpointConfig FsEndpointConfig { get { return _fsEndpointConfig; } }
        public GeneralConfig GeneralConfig { get { return _generalConfig; } }
        public System.Configuration.Configuration Configuration { get { return _configuration; } }

        private AppConfig()
        {
            // ConfigurationUserLevel.None opens the application-wide file beside the executable,
            // not a per-user file; the object is kept so Save writes back through it.
            _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            string sectionName = "OcsEndpoint";
            _ocsEndpointConfig = (OcsEndpointConfig)_configuration.GetSection(sectionName);
            // GetSection returns null for an undeclared section and casting null succeeds, so this
            // check is what turns a missing section into an error; sections are checked in this
            // order, so the first missing one is reported.
            if (_ocsEndpointConfig == null)
            {
                throw new System.Configuration.ConfigurationErrorsException(String.Format("Configuration section '{0}' not found", sectionName));
            }

            sectionName = "FreeSwitchEndpoint";
            _fsEndpointConfig = (FreeSwitchEndpointConfig)_configuration.GetSection(sectionName);
            if (_fsEndpointConfig == null)
            {
                throw new System.Configuration.ConfigurationErrorsException(String.Format("Configuration section '{0}' not found", sectionName));
            }

            sectionName = "General";
            _generalConfig = (GeneralConfig)_configuration.GetSection(sectionName);
            if (_generalConfig == null)
            {
                throw new System.Configuration.ConfigurationErrorsException(String.Format("Configuration section '{0}' not found", sectionName));
            }
        }

        /// <summary>
        /// Force reloading config from file
        /// </summary>
        public void Refresh()
        {
            // Clears the shared static field, not this object: holders of this instance keep its
            // values, and only the next Instance read builds a new one from the file.
            _instance = null;
        }

        // Execute once after every restart
        public void GetRemoteConfigInfo()
        {
            var adminApi = new AdminApiGetConfiguration();
            try
            {
                // Blocks until the query ends; any failure is logged at Info level and swallowed,
                // so the caller carries on without the remote settings.
                adminApi.EndQuery(adminApi.BeginQuery(1024, null, null));
            }
            catch (Exception ex)
            {
                log.InfoException(String.Format("Can't get admin configuration for '{0}'", Environment.MachineName), ex);
            }
        }

        /// <summary>
        /// Singleton instance
        /// </summary>
        private static volatile AppConfig _instance = null;
        private static object _syncRoot = new Object();
        // Reuse previously allocated log for avoiiding shut down deadlock (processing subscribe stmt while shutting down)
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public static AppConfig Instance
        {
            get
            {
                // The unlocked check keeps later reads lock-free, volatile makes it see a
                // reference published by another thread, and the second check inside the lock
                // stops two threads that both saw null from building twice.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                _instance = new AppConfig();
                            }
                            catch (ConfigurationErrorsException ex)
                            {
                                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ConfigError, ex, "Configuration error");
                                throw;
                            }
                        }
                    }
                }

                return _instance;
            }
        }

        public void Save()
        {
            // Full mode writes every property of every section, not only changed ones.
            _configuration.Save(ConfigurationSaveMode.Full);
        }
    }
}
