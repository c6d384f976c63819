using System;
using System.Net;
using System.Net.Sockets;
using NLog;

namespace LogMonitor
{
    /// <summary>
    /// Passed as the async state so the callback gets the client and the endpoint.
    /// </summary>
    internal class UdpCallbackState
    {
        public IPEndPoint e;
        public UdpClient u;
    }


    internal class UdpBytesReceivedEventArgs : EventArgs
    {
        public byte[] Bytes { get; private set; }

        public UdpBytesReceivedEventArgs(byte[] bytes)
        {
            Bytes = bytes;
        }
    }


    /// <summary>
    /// Binds in the constructor. Receiving starts only with Start, and each datagram re-arms the
    /// next receive.
    /// </summary>
    internal class UDPReceive
    {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        protected UdpCallbackState _udpState;
        protected IPEndPoint _ipEndPoint;
        protected UdpClient _udpClient;

        public event EventHandler<UdpBytesReceivedEventArgs> UdpBytesReceived;

        public UDPReceive(int listenPort)
        {
            // Binding to a port already in use throws SocketException, which is logged and
            // rethrown to the caller.
            try
            {
                // used to setup a socket to listening on
                _ipEndPoint = new IPEndPoint(IPAddress.Any, listenPort);

                // used to hold info about the received client data
                _udpClient = new UdpClient(_ipEndPoint);

                // keeps track of state information for each connection
                _udpState = new UdpCallbackState();
                _udpState.e = _ipEndPoint;
                _udpState.u = _udpClient;
            }
            catch (Exception e)
            {
                log.ErrorException("Error open receive UDP socket", e);
                throw;
            }
        }


        // this is the handler for the UdpClient Begin functinon.

        // when data is received, this event will be fired
        public void ReceiveCallback(IAsyncResult ar)
        {
            UdpClient u = ((UdpCallbackState) (ar.AsyncState)).u;
            IPEndPoint e = ((UdpCallbackState) (ar.AsyncState)).e;

            try
            {
                // EndReceive overwrites the local e with the sender's endpoint. The shared state
                // is not changed.
                byte[] bytes = u.EndReceive(ar, ref e);

                // if someone has attached to this events fire it.
                if (UdpBytesReceived != null)
                {
                    UdpBytesReceivedEventArgs args = new UdpBytesReceivedEventArgs(bytes);
                    // Handlers run on a thread-pool thread, one datagram at a time, because the
                    // next receive starts only after they return.
                    UdpBytesReceived(this, args);
                }

                //call the begin reveive again or the callback will not be called.
                // http://msdn.microsoft.com/en-us/library/1be3fba8.aspx
                _udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), _udpState);
            }
            catch (ObjectDisposedException)
            {
                // Do nothing, not an error in this context
                // Because of this async method, this error occurs. But we can destroy the object safely on the app. exit
            }
            catch (Exception ex)
            {
                log.ErrorException("Error receive UDP message", ex);
                throw;
            }
        }


        public void Start()
        {
            _udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), _udpState);
        }

        public void End()
        {
            try
            {
                // Closing disposes the socket. The pending callback then gets
                // ObjectDisposedException, which ReceiveCallback ignores.
                _udpClient.Close();
            }
            catch (Exception e)
            {
                log.ErrorException("Error close UDP socket", e);
                throw;
            }
        }
    }
}
