/*
 * Coordinates the presence service. It creates the target and user data stores and a timer wheel,
 * then waits for the platform's application endpoint. On the first ready event it starts the
 * remote presence view manager, the HTTP API and both expiry timers. On a restart it only replaces
 * the view manager. Stop shuts these down in reverse order.
 */
using Microsoft.Rtc.Signaling;
using Tordalor.Notifications;
using NLog;

namespace Tordalor.PresenceApi
{
    class PresenceApi
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private HttpApi _httpApi;

        public TargetsData TargetsData { get; private set; }

        public TimerWheel TimerWheel { get; private set; }

        public RemotePresenceViewMgr RemotePresenceViewMgr { get; private set; }

        public UsersData UsersData { get; private set; }

        private object _syncRoot = new object();

        /// <summary>
        /// Each data store receives this instance as a back-reference; nothing runs until Start is
        /// called and the endpoint becomes ready.
        /// </summary>
        public PresenceApi()
        {
            TargetsData = new TargetsData(this);
            TimerWheel = new TimerWheel();
            UsersData  = new UsersData(this);
        }

        public void Start()
        {
            // Get appt endpoint. Create API. Start subscribing.      
            LyncPlatform.Instance.AppEndpointReadyOrRestarted += AppEndpointReadyOrRestarted;
        }

        private void AppEndpointReadyOrRestarted(object sender, AppEndpointReadyOrRestartedArgs e)
        {
            // The old manager is stopped so its event handlers are detached before a new one
            // subscribes on the restarted endpoint.
            if (e.IsRestart && RemotePresenceViewMgr != null) { RemotePresenceViewMgr.Stop(); }
            RemotePresenceViewMgr = new RemotePresenceViewMgr(this, e.ApplicationEndpoint);
            RemotePresenceViewMgr.Start();
            
            // Don't bother if only the app endpoint is restarted
            if (e.IsRestart)
            {
                return; 
            }   

            _httpApi = new HttpApi(this);
            _httpApi.Start();

            TargetsData.StartExpiryTimer();
            UsersData.StartExpiryTimer();
        }
        
        /// <summary>
        /// The null checks cover a Stop that arrives before the first ready event has created the
        /// HTTP API or view manager.
        /// </summary>
        public void Stop()
        {
            UsersData.StopExpiryTimer();
            TargetsData.StopExpiryTimer();

            if (_httpApi != null)
            {
                _httpApi.Stop();
            }

            if (RemotePresenceViewMgr != null)
            {
                RemotePresenceViewMgr.Stop();
            }
        }
    }

}
