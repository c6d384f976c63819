/*
 * Contract for a call that pairs an incoming and an outgoing Call, exposing state change and
 * provisional response events plus Begin/End pairs for participating and terminating. Each End
 * method takes the IAsyncResult returned by its matching Begin method.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;

namespace BackToBack
{
    public interface IBackToBackCall
    {
        event EventHandler<BackToBackStateChangedEventArgs> StateChanged;

        event EventHandler<CallProvisionalResponseReceivedEventArgs> ProvisionalResponsePreRelay;

        BackToBackState State { get; }

        Call IncomingCall { get; }

        Call OutgoingCall { get; }

        IAsyncResult BeginParticipate(string destinationUri, IEnumerable<SignalingHeader> headers, MimePartContentDescription customMimePart, AsyncCallback userCallback, object state);

        void EndParticipate(IAsyncResult result);

        IAsyncResult BeginTerminate(AsyncCallback userCallback, object state);

        void EndTerminate(IAsyncResult result);

        void DisableOtherCallTerminateOnRemoteTermination(bool val);
    }
}
