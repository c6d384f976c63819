/*
 * Immutable snapshot of a registrar: its host, its port, whether it is the primary, and the state
 * of its user services, all set once by the constructor. It serves as the state type in
 * RegistrarStateChangedEventArgs.
 */
using Microsoft.Rtc.Collaboration;

namespace Tordalor.Recovery
{
    public class RegistrarState
    {
        private string _host;
        private int _port;
        private bool _isPrimary;
        private Microsoft.Rtc.Signaling.ServiceState _userServicesState;
        public string Host { get { return _host; } }
        public int Port { get { return _port; } }
        public bool IsPrimary { get { return _isPrimary; } }
        public Microsoft.Rtc.Signaling.ServiceState UserServicesState { get { return _userServicesState; } }


        public RegistrarState(string host, int port, bool isPrimary, Microsoft.Rtc.Signaling.ServiceState userServicesState)
        {
            _host = host;
            _port = port;
            _isPrimary = isPrimary;
            _userServicesState = userServicesState;
        }
    }
}
