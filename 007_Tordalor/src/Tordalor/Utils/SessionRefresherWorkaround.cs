/*
 * Keeps an audio/video call's SIP session alive when the peer asks for a Session-Expires interval.
 * From the headers and the endpoint's session timer settings it derives a refresh period, waits
 * for the call to be established, then fires one timer. The timer transfers the call to itself as
 * a refresh. Cleanup detaches the timer and the call handlers and drops the call reference, and it
 * runs on termination, on any failure, or when no usable interval is found.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;

namespace Tordalor.Utils
{
    class SessionRefresherWorkaround
    {
        public AudioVideoCall AvCall { get; private set; }
        TimerItem _timerItem;
        private TimeSpan _refreshInterval;
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The first Session-Expires header, matched by name case-insensitively, decides. An empty
        /// or non-numeric value leaves sessionExpires at 0, and then no refresher is armed.
        /// </summary>
        public SessionRefresherWorkaround(AudioVideoCall avCall, IEnumerable<SignalingHeader> headers)
        {
            this.AvCall = avCall;

            int sessionExpires = 0;

            foreach (SignalingHeader header in headers)
            {
                if (header.Name.Equals("Session-Expires", StringComparison.OrdinalIgnoreCase))
                {
                    string val = new SignalingHeaderParser(header).ValueWithNoParameters;

                    if (string.IsNullOrEmpty(val) || Int32.TryParse(val, out sessionExpires))
                    {
                        break;
                    }
                    else
                    {
                        log.Warn("Error getting session expires");
                        break;
                    }
                }
            }


            int sessionInterval = 0;
            // When the endpoint supports session timers, the smaller of the peer's value and the
            // endpoint's desired interval is used. For example, 1800 and 600 give 600.
            if (sessionExpires != 0)
            {
                RealTimeEndpoint rtEp = avCall.Conversation.Endpoint.InnerEndpoint;

                // local value that should be supported across the board
                int desiredInterval = rtEp.DesiredSessionTimerInterval;

                if (rtEp.IsSessionTimerSupported)
                {
                    sessionInterval = Math.Min(sessionExpires, desiredInterval);
                }
                else
                {
                    sessionInterval = sessionExpires;
                }

            }

            if (sessionInterval > 0)
            {
                // interval should be at least minimum of 90s
                if (sessionInterval >= 90)
                {
                    // The refresh fires at 25/30 of the interval, leaving slack before expiry. 600
                    // gives 500 seconds, and the minimum of 90 gives 75 seconds.
                    int shortInterval = sessionInterval * 25 / 30;
                    this._refreshInterval = TimeSpan.FromSeconds(shortInterval);

                    avCall.StateChanged += this.CallStateChanged;  
                }
                else
                {
                    log.Warn("Got session interval too small: {0}", sessionInterval);
                    // Cleanup runs here before any handler is attached. Removing a handler that
                    // was never added is harmless, and this clears AvCall, so later refreshes do
                    // nothing.
                    Cleanup();  
                }                
            }
            else
            {
                Cleanup();
            }

        }

        private void CallStateChanged(object sender, CallStateChangedEventArgs e)
        {

            // The timer is created only when the call reaches Established, so the refresh period
            // counts from setup and not from construction.
            if (e.State == CallState.Established)
            {
                // start the workaround                

                this._timerItem = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, _refreshInterval);
                _timerItem.Expired += RefreshTimerExpired;
                _timerItem.Start();                

            }
            else if (e.State == CallState.Terminated)
            {
                // cleanup 
                
                AudioVideoCall avCall = sender as AudioVideoCall;

                avCall.StateChanged -= this.CallStateChanged;
                Cleanup();
            }
        }

        /// <summary>
        /// Cleanup reads the fields into locals before clearing them. It may run several times, for
        /// example after a failed refresh and again on termination, without double-detaching.
        /// </summary>
        private void Cleanup()
        {
            TimerItem timerItem = this._timerItem;
            if (timerItem != null)
            {
                timerItem.Stop();
                timerItem.Expired -= RefreshTimerExpired;
            }

            this._timerItem = null;

            AudioVideoCall avCall = this.AvCall;
            if (avCall != null)
            {
                avCall.StateChanged -= this.CallStateChanged;
            }

            this.AvCall = null;


        }

        /// <summary>
        /// The handler detaches itself from the timer item, so each timer created in
        /// CallStateChanged triggers at most one refresh.
        /// </summary>
        private void RefreshTimerExpired(object sender, EventArgs e)
        {
            ((TimerItem)sender).Expired -= RefreshTimerExpired;

            AudioVideoCall avCall = this.AvCall;

            if (avCall != null)
            {
                try
                {
                    log.Debug("Attempting to refresh session of '{0}'",avCall.Conversation.Endpoint.OwnerUri);
                    // Transferring the call to itself renegotiates the session. The call is passed
                    // as the state so TransferCompleted can end the operation without touching
                    // fields that Cleanup may have cleared.
                    avCall.BeginTransfer(avCall, TransferCompleted, avCall);
                }
                catch (Exception exp)
                {
                    Console.WriteLine("BeginTransfer error: {0}", exp.Message);
                    Cleanup();
                }
            }
        }

        /// <summary>
        /// A failed transfer is logged and the refresher is torn down. The call itself is left as
        /// it is.
        /// </summary>
        private void TransferCompleted(IAsyncResult ar)
        {            
            AudioVideoCall avCall = ar.AsyncState as AudioVideoCall;

            try
            {
                avCall.EndTransfer(ar);
                log.Info("Call session of '{0}' successfully refreshed", avCall.Conversation.Endpoint.OwnerUri);
            }
            catch (Exception e)
            {
                log.WarnException("Session transfer refresh failed (ignore)", e);
                Cleanup();
            }


        }

    }
}
