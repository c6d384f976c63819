/*
 * Ties an audio/video call to a Tordalor user endpoint so that the endpoint's presence is reset
 * when the call ends. The constructor subscribes to the call's state changes. On Terminated the
 * handler unsubscribes, which works with a new delegate because delegates compare by target and
 * method, and then asks the endpoint's PresencePublisher to set call-end presence. Other states
 * are ignored.
 */
using NLog;
using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Internal.Utils;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Sip;


namespace Tordalor
{
    class PresenceFromTordalorEndPoint
    {
        AudioVideoCall _avCall;
        TordalorUserEndpoint _tordalorUserEndPoint;

        public AudioVideoCall Call { get { return _avCall; } }
        public TordalorUserEndpoint TordalorUserEndPoint { get { return _tordalorUserEndPoint; } }

        public PresenceFromTordalorEndPoint(AudioVideoCall avCall, TordalorUserEndpoint tordalorUserEndPoint)
        {
            _avCall = avCall;
            _tordalorUserEndPoint = tordalorUserEndPoint;
            _avCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(_avCall_StateChanged);
        }

        void _avCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                _avCall.StateChanged -= new EventHandler<CallStateChangedEventArgs>(_avCall_StateChanged);
                _tordalorUserEndPoint.PresencePublisher.SetCallEndPresence();
            }
        }
    }
}
