/*
 * Tracks whether one outgoing audio-video call is ringing and turns that into 'Ringing' presence
 * for its endpoint. The constructor hooks two call events. A 180, 182 or early-media provisional
 * response records the call id in the endpoint's shared _ringingCallsDic, and the first such
 * response for that id publishes ringing. Established or Terminated removes the id again, and a
 * call that ends straight from Establishing withdraws ringing once no ids remain. Device index 0
 * publishes at once; any other index hands off to a delay-timer object.
 */
using System;

using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using NLog;

namespace Tordalor.RingingPresence
{
    /// <summary>
    /// Class to publish 'Ringing' presence category, when is a call INVITE
    /// </summary>
    class TordalorRingingPresence
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private AudioVideoCall _outAvCall;
        private TordalorUserEndpoint _tordalorUserEndPoint;
        /// <summary>
        /// Set by any qualifying provisional response and cleared on Established or Terminated, so
        /// the state handler touches the shared dictionary only when the provisional handler may
        /// have added this call's id.
        /// </summary>
        private bool _isRinging;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="outAvCall"></param>
        /// <param name="tordalorUserEndPoint"></param>
        public TordalorRingingPresence(AudioVideoCall outAvCall, TordalorUserEndpoint tordalorUserEndPoint)
        {
            _outAvCall = outAvCall;
            _tordalorUserEndPoint = tordalorUserEndPoint;
            _outAvCall.ProvisionalResponseReceived += OutAVCall_ProvisionalResponseReceived;
            _outAvCall.StateChanged += OutAVCall_StateChanged;
            _isRinging = false;
        }
        /// <summary>
        /// OutAvCall property
        /// </summary>
        public AudioVideoCall OutAvCall
        {
            get
            {
                return _outAvCall;
            }
        }
        /// <summary>
        /// TordalorUserEndpoint proerty
        /// </summary>
        public TordalorUserEndpoint TordalorUserEndpoint
        {
            get
            {
                return _tordalorUserEndPoint;
            }
        }
        /// <summary>
        /// Event handler for receiving response 180 and early media 183 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OutAVCall_ProvisionalResponseReceived(object sender, 
            Microsoft.Rtc.Collaboration.CallProvisionalResponseReceivedEventArgs e)
        {
            AudioVideoCall outAVCall = sender as AudioVideoCall;
            // Ringing means response code 180 or 182; any other code, including 183, counts only
            // when e.IsEarlyMedia is true.
            if (e.ResponseData.ResponseCode.Equals(180) || e.ResponseData.ResponseCode.Equals(182) ||
                e.IsEarlyMedia)
            {
                _isRinging = true;
                try
                {
                    if (!String.IsNullOrEmpty(outAVCall.CallId))
                    {
                        bool ringing = false;
                        bool firstRinging;
                        // The dictionary belongs to the endpoint and is shared by every call
                        // tracked for it, so the lookup and the insert happen under one lock. Two
                        // qualifying responses for the same call, such as a 180 followed by an
                        // early-media 183, therefore lead to a single publish.
                        lock (_tordalorUserEndPoint._ringingCallsDic)
                        {
                            firstRinging = !_tordalorUserEndPoint._ringingCallsDic.TryGetValue(outAVCall.CallId, out ringing);
                            if (firstRinging)
                            {
                                _tordalorUserEndPoint._ringingCallsDic[e.ResponseData.CallId] = true;
                            }
                        }
                        if (firstRinging)
                        {
                            log.Debug("The phone of userEndPoint '{0}' is ringing ", _tordalorUserEndPoint.UserEndpoint.OwnerUri);
                            // Device index 0 publishes ringing immediately, passing the last
                            // availability value and false; every other index goes through
                            // DelayTimerPublishRinging instead.
                            if (_tordalorUserEndPoint.DeviceIndex.Equals(0))  //if public device
                            {
                            	log.Debug("Starting publish 'Ringing' presence");
                            	_tordalorUserEndPoint.PresencePublisher.PublishStateRinging(_tordalorUserEndPoint.PresencePublisher.LastPresenceAvailabilityValue,false);
                            }
                            else //if private device
                            {
                            	// The new object is not stored; it receives the endpoint, its
                            	// device index and the call.
                            	new DelayTimerPublishRinging(_tordalorUserEndPoint, _tordalorUserEndPoint.DeviceIndex, outAVCall);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged as warnings and not rethrown from the event handler.
                    log.WarnException("Exception occured in OutAVCall_ProvisionalResponseReceived. more details: ", ex);
                }
            }
        }
        /// <summary>
        /// Event handler for stateChange in Outgoing Call object
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OutAVCall_StateChanged(object sender, 
            Microsoft.Rtc.Collaboration.CallStateChangedEventArgs e)
        {
            AudioVideoCall outAVCall = sender as AudioVideoCall; ;
            
            // Both states end ringing for this call, so its id leaves the shared dictionary
            // whether the call was answered or dropped.
            if (e.State == Microsoft.Rtc.Collaboration.CallState.Established || 
                e.State == Microsoft.Rtc.Collaboration.CallState.Terminated) //call established or terminated
            {
                if (_isRinging) // if the call did ringing
                {
                    _isRinging = false;
                    try
                    {
                        if (!String.IsNullOrEmpty(outAVCall.CallId))
                        {
                            lock (_tordalorUserEndPoint._ringingCallsDic)
                            {
                                _tordalorUserEndPoint._ringingCallsDic.Remove(outAVCall.CallId);
                                log.Debug("Removed call-id '{0}' from ringingCallsDic, current ringing events remaining is '{1}'",
                                    outAVCall.CallId, _tordalorUserEndPoint._ringingCallsDic.Count);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnException("Exception occured in OutAVCall_StateChanged, remove call id from dictionary. more details: ", ex);
                        return;
                    }
                }
                // Only a call that ends before being answered withdraws presence; an answered call
                // just drops its id above and leaves presence to other code.
                if (e.State == Microsoft.Rtc.Collaboration.CallState.Terminated && 
                    e.PreviousState == Microsoft.Rtc.Collaboration.CallState.Establishing) // if call terminated while establishing (phone was ringing)
                {
                    // Withdraw only when no other call on the endpoint still rings. For example,
                    // with two calls ringing, the first one ending leaves Count at 1 and nothing
                    // is published; the second leaves 0 and ringing is withdrawn.
                    if (_tordalorUserEndPoint._ringingCallsDic.Count.Equals(0)) //if there are none call that ringing
                    {
                        // Public-device path mirrors the publish step, passing the last
                        // availability value with true as the second argument instead of false.
                        if (_tordalorUserEndPoint.DeviceIndex.Equals(0))//if public device
                        {
                            log.Debug("Delete Ringing presence to TordalorUserEndpoint '{0}', because current ringing events are equal to {1} ",
                                    _tordalorUserEndPoint.UserEndpoint.OwnerUri, _tordalorUserEndPoint._ringingCallsDic.Count);
                            _tordalorUserEndPoint.PresencePublisher.PublishStateRinging(_tordalorUserEndPoint.PresencePublisher.LastPresenceAvailabilityValue, true);
                        }
                        else
                        {
                            // A non-zero device index constructs a DelayTimerDeleteRinging with
                            // the endpoint and its index, and no reference to it is kept.
                            new DelayTimerDeleteRinging(_tordalorUserEndPoint, _tordalorUserEndPoint.DeviceIndex);
                        }
                    }
                }
            }
            if (e.State == Microsoft.Rtc.Collaboration.CallState.Terminated)
            {
                // Terminated is the point where both handlers are detached. The subscriptions
                // added in the constructor are removed nowhere else.
                outAVCall.ProvisionalResponseReceived -= OutAVCall_ProvisionalResponseReceived;
                outAVCall.StateChanged -= OutAVCall_StateChanged;
            }
        }
    }
}
