using NLog;
using System;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Internal.Configuration;
using Microsoft.Rtc.Signaling;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Tordalor.Utils;

namespace Tordalor
{
    /// <summary>
    /// Process-wide collaboration platform. Startup tries settings discovered from the server
    /// first, then settings saved to disk by an earlier discovered run.
    /// </summary>
    public sealed class LyncPlatform : PlatformCommon
    {
        CollaborationPlatform _collabPlatform;
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private LyncPlatform()
        {
        }

        /// <summary>
        /// Singleton instance
        /// </summary>
        private static volatile LyncPlatform _instance = null;
        private static object _syncRoot = new Object();

        /// <summary>
        /// Double-checked locking: the volatile field and the second null test inside the lock
        /// ensure only one instance is built, even when threads race on first access.
        /// </summary>
        public static LyncPlatform Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new LyncPlatform();
                        }
                    }
                }

                return _instance;
            }
        }

        private AutoResetEvent _waitForAutoProvisionEndpoint = new AutoResetEvent(false);
        private ApplicationEndpointSettings _autoProvisionedAppEndpointSettings;
        private string _defaultDomain; // May be null in which case we default to host of Auto provisioned app contact
        public ApplicationEndpointSettings AppEndpointSettings { get { return _applicationEndpointSettings; } }

        protected override bool _isAutoProvisionedAppEndpoint { get { return true; } }

        /// <summary>
        /// Any exception from the discovery path, including the 30 second endpoint timeout, leads
        /// to the saved-settings path. Only when both paths fail does the second exception
        /// propagate.
        /// </summary>
        public override void InitializePlatform()
        {
            // First we can try to initialize settings through platform callback
            // If this fails we will Init the platform manually with settings saved during a previous auto provision run

            try
            {
                InitializeAutoProvisionPlatform();
            }
            catch (Exception ex)
            {
                log.Warn("Error Initializing auto provisioned platform. Trying manual init.", ex);
                try
                {
                    InitializeManualServerPlatform();
                }
                catch (Exception ex2)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.CollabPlatformFailure, ex2, "Failed to init platform manually as well. Terminating");
                    throw;
                }
            }
        }

        private void InitializeAutoProvisionPlatform()
        {
            string applicationId = "tordalor";
            var settings = new ProvisionedApplicationPlatformSettings(UserAgent, applicationId);
            log.Info("Try to initialize platform with application ID '{0}'", applicationId);

            _collabPlatform = new CollaborationPlatform(settings);

            // This handler is run when the auto provisioned user is ready. We don't want to wait
            //we get a new thread that will initilize the application endpoint listeners when needed
            _collabPlatform.RegisterForApplicationEndpointSettings(this.AutoProvisionApplicationEndpoint);

            //EndStartup behaves differently if called within ProvisioningFailure. 
            _collabPlatform.ProvisioningFailed += new EventHandler<ProvisioningFailedEventArgs>(_collabPlatform_ProvisioningFailed);
            // Both handlers above are attached before BeginStartup, so neither can fire before it
            // is in place.
            try
            {
                _collabPlatform.EndStartup(_collabPlatform.BeginStartup(null, null));
            }
            catch (Exception ex)
            {
                log.WarnException("CollaborationPlatform startup error. Verify Lync server is provisioned for '"+ applicationId +"' application ID by running PS 'Get-CsTrustedApplication'", ex);
                throw;
            }
            log.Info("Successfully initialized application ID '{0}' on '{1}' listening on '{2}'", applicationId, _collabPlatform.Localhost, _collabPlatform.ActiveListeningIPEndpoint.ToString());

            //Let's save automatic provisioning info
            AppEndpointReadyOrRestarted += SaveAutoProvisionData;

            // Saving is subscribed only after startup succeeded, so the file is written from a
            // working discovered run and rewritten on every ready or restart event. The discovery
            // callback must signal within 30 s (30000 ms). Otherwise the thrown timeout sends
            // InitializePlatform to the saved-settings path.
            if( !_waitForAutoProvisionEndpoint.WaitOne(30000))
            {
                string error = String.Format("Timeout waiting for auto provisioned application endpoints\n"
                    + "Verify configuration by running PS 'Get-CsTrustedApplicationEndpoint -ApplicationId {0}'", applicationId);
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, error);
                _collabPlatform.EndShutdown(_collabPlatform.BeginShutdown(null, null));
                throw new OperationTimeoutException(error);
            }
            return;
        }

        /// <summary>
        /// Persists the discovered endpoint settings with the current listening port and
        /// certificate serial, so a later run can start without discovery. Any failure is only
        /// logged and endpoint startup continues, including a connection manager that is not a
        /// RealTimeServerTlsConnectionManager.
        /// </summary>
        private void SaveAutoProvisionData(object sender, AppEndpointReadyOrRestartedArgs e)
        {
            try
            {
                //#Question# listenPort will be changed according to current listenPort after startup. Is it correct?
                var serverConnectionManager = e.ApplicationEndpoint.InnerEndpoint.ConnectionManager as RealTimeServerTlsConnectionManager;
                string certSnString = CertByteArrayToString(serverConnectionManager.GetLocalCertificateSerialNumber());
                AutoProvisionSerializer.Save(new AutoProvisionedSettings(this._autoProvisionedAppEndpointSettings,
                    serverConnectionManager.ListeningPort, certSnString));
            }
            catch (Exception ex)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.ProvisionedSettingsFailure, ex, "Error saving auto provisioned settings");
            }
        }

        /// <summary>
        /// Fallback start from the file written by SaveAutoProvisionData. It needs that file and a
        /// valid certificate with the saved serial in the local machine store. Without either, the
        /// process stops.
        /// </summary>
        private void InitializeManualServerPlatform()
        {
            // Using auto provision data with manual init.
            // Temporary hack in order to skip problem with security in Lync Servers 2013 SP1/
            // We will load auto provsion data from back-up written to disk during an auto provision run
            AutoProvisionedSettings savedSettings;
            try
            {
                savedSettings = AutoProvisionSerializer.Load();
            }
            catch (Exception ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LoadingInfoFailure, ex, "Error loading saved auto provision info");
                throw;
            }

            this._autoProvisionedAppEndpointSettings = savedSettings.AppEndpointSettings;
            var cert = GetCertBySerialNumber(savedSettings.CertificateSerialNumberString);

            if (cert == null)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.CertificateFailure, "Cannot find certificate. Aborting");
                // Ends the process with exit code 1 instead of throwing, so InitializePlatform's
                // handler never runs for this case.
                System.Environment.Exit(1);
            }
            
            //## see http://msdn.microsoft.com/en-us/library/system.net.dns.gethostentry(v=vs.110).aspx
            string realListenUri;
            try
            {
                // The resolved host name of localhost becomes the name the platform listens under.
                realListenUri = Dns.GetHostEntry("localhost").HostName;
            }
            catch (SocketException e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.DnsLocalhostError, e, "Dns.GetHostEntry(\"localhost\") error");
                throw;
            }
            // Same port as the last discovered run, taken from the saved file.
            int listenPort = savedSettings.ListenPort;

            log.Info("OcsEndpoint initializing platform on '{0}', port {1}", realListenUri, listenPort);
            ServerPlatformSettings platformSettings = null;
            try
            {
                platformSettings = new ServerPlatformSettings(UserAgent, realListenUri, listenPort, null, cert);
                //#Question# Will the address in settings file be overwritten by auto provisioned address?
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.InitServerPaltformSettingsFailure, e, "Error initializing ServerPlatformSettings");
                throw;
            }

            try
            {
                _collabPlatform = new CollaborationPlatform(platformSettings);
                _collabPlatform.EndStartup(_collabPlatform.BeginStartup(null, null));

                //#Question# Why not save auto provisioned data for manual initialization?
            }
            catch (Exception e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.CollabPlatformFailure, e, "CollaborationPlatform startup error");
                throw;
            }

            // Initialize default domain to auto provisioned app endpoint domain if not overridden in config
            _defaultDomain = AppConfig.Instance.OcsEndpointConfig.sipDefaultDomain;
            if (String.IsNullOrEmpty(_defaultDomain))
            {
                try
                {
                    var endPointSipUri = new SipUriParser(this._autoProvisionedAppEndpointSettings.OwnerUri);
                    _defaultDomain = endPointSipUri.Host;
                    log.Info("Using default SIP domain: '{0}'. Change configuration if needed", _defaultDomain);
                }
                catch (Exception e)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, e,
                        "Error parsing Auto provisioned application endpoint '{0}'", this._autoProvisionedAppEndpointSettings.OwnerUri);
                    throw;
                }
            }
            return;
        }

        // This event will be called when provisioning fails
        void _collabPlatform_ProvisioningFailed(object sender, ProvisioningFailedEventArgs e)
        {
            log.WarnException("Collaboration platform provisioning failed event received", e.Exception);
        }

        /// <summary>
        /// Discovery callback. Only the first settings are taken; a later discovery while settings
        /// are held is logged and ignored.
        /// </summary>
        private void AutoProvisionApplicationEndpoint(object sender, ApplicationEndpointSettingsDiscoveredEventArgs args)
        {
            // Set global setting for connection settings we got
            if (this._applicationEndpointSettings != null)
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.ApplicationEndpointFailure, "Auto provisioned application endpoint '{0}' request already received. Ignoring request for '{1}",
                                            _applicationEndpointSettings.OwnerUri, args.ApplicationEndpointSettings.OwnerUri);
                return;
            }
            // Stored before the signal below, so AppEndpointSettings is already set when
            // InitializeAutoProvisionPlatform resumes.
            this._autoProvisionedAppEndpointSettings = args.ApplicationEndpointSettings;
            _defaultDomain = AppConfig.Instance.OcsEndpointConfig.sipDefaultDomain;
            // A parse failure is rethrown before the signal, so the waiting thread is never
            // released and startup ends on the 30 second timeout.
            if (String.IsNullOrEmpty(_defaultDomain))
            {
                try
                {
                    var endPointSipUri = new SipUriParser(args.ApplicationEndpointSettings.OwnerUri);
                    _defaultDomain = endPointSipUri.Host;
                    log.Info("Using default SIP domain: '{0}'. Change configuration if needed", _defaultDomain);
                }
                catch (Exception e)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.ApplicationEndpointFailure, e,
                        "Error parsing Auto provisioned application endpoint '{0}'", args.ApplicationEndpointSettings.OwnerUri);
                    throw;
                }
            }
            // Now we signal the main thread that we are ready to initialize the endpoint
            // We want the collaboration platform time-out event in _collabPlatform.EndStartup not to wait for completion of 
            // endpoint startup
            _waitForAutoProvisionEndpoint.Set();
            InitApplicationEndpoint();
        }

        public string DefaultDomain { get { return _defaultDomain; } }

        public override CollaborationPlatform CollabPlatform { get { return _collabPlatform; } }

        /// <summary>
        /// Implement callback defined in base class
        /// </summary>
        protected override ApplicationEndpointSettings _applicationEndpointSettings { get { return this._autoProvisionedAppEndpointSettings; } }

        /// <summary>
        /// Searches the LocalMachine personal store. validOnly is true, so expired or untrusted
        /// certificates never match. Returns the first match, or null when none is found or the
        /// lookup throws.
        /// </summary>
        public static X509Certificate2 GetCertBySerialNumber(string certSerialNumberString)
        {
            try
            {
                X509Store store = new X509Store(StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection cerCollection = store.Certificates.Find(X509FindType.FindBySerialNumber, certSerialNumberString, true);

                // Let's close the certificate store.
                store.Close();

                if (cerCollection.Count == 0)
                {
                    return null;
                }

                return cerCollection[0];
            }
            catch (Exception ex)
            {
                //#Question# Write event with the right category? Use logger directly?
                log.WarnException(String.Format("Error finding certificate by serial number '{0}'", certSerialNumberString), ex);
                return null;
            }
        }
    }
}
