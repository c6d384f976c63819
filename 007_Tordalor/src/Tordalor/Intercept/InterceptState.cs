/*
 * Keeps an intercepted call, an interceptor call and a call to be forwarded tied together so that
 * they are torn down as a group. The constructor watches the forwarded call and the interceptor
 * call, and SetCallToIntercept adds the third call later. When the interceptor call or the
 * intercepted call terminates, its handler unsubscribes, clears its property and terminates the
 * other call of that pair. When the forwarded call terminates, its handler only clears its
 * property. Cleanup ends whichever calls are still set, and every termination is completed in
 * CallTerminated.
 */
using NLog;
using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;

namespace Tordalor.Intercept
{
    class InterceptState
    {
        public AudioVideoCall OcsCallToForward { get; private set; }

        public AudioVideoCall InterceptorCall { get; private set; }

        public InterceptState(AudioVideoCall ocsCallToForward, AudioVideoCall interceptorCall)
        {
            this.OcsCallToForward = ocsCallToForward;
            this.InterceptorCall = interceptorCall;

            // The handlers set these properties to null once their call terminates, so a null
            // property later means that call is gone.
            OcsCallToForward.StateChanged += OcsCallToForwardStateChanged;
            InterceptorCall.StateChanged += InterceptorCallStateChanged;
        }

        public AudioVideoCall CallToIntercept { get; private set; }

        /// <summary>
        /// CallToIntercept stays null until this runs, so an interceptor call that ends before this
        /// has no partner to terminate.
        /// </summary>
        public void SetCallToIntercept(AudioVideoCall callToIntercept)
        {
            CallToIntercept = callToIntercept;
            callToIntercept.StateChanged += CallToInterceptStateChanged;
        }

        /// <summary>
        /// Hang up on a all calls
        /// </summary>
        public void Cleanup()
        {
            // Each property is read once into a local so that the null check and the
            // BeginTerminate after it use the same reference, even if a StateChanged handler
            // clears the property in between.
            AudioVideoCall ocsCallToForward = OcsCallToForward;
            AudioVideoCall interceptorCall = InterceptorCall;
            AudioVideoCall callToIntercept = CallToIntercept;

            // The call is passed as the async state so that CallTerminated knows which call to
            // EndTerminate.
            if (ocsCallToForward != null)
                ocsCallToForward.BeginTerminate(CallTerminated, ocsCallToForward);

            if (interceptorCall != null)
                interceptorCall.BeginTerminate(CallTerminated, interceptorCall);

            if (callToIntercept != null)
                callToIntercept.BeginTerminate(CallTerminated, callToIntercept);
        }

        private void OcsCallToForwardStateChanged(object sender, CallStateChangedEventArgs e)
        {
            // Only the final Terminated state matters. Ending the forwarded call does not end the
            // other two calls.
            if (e.State == CallState.Terminated)
            {
                (sender as AudioVideoCall).StateChanged -= OcsCallToForwardStateChanged;
                OcsCallToForward = null;
            }
        }

        private void CallToInterceptStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                (sender as AudioVideoCall).StateChanged -= CallToInterceptStateChanged;
                CallToIntercept = null;
                // The interceptor call and the intercepted call form a pair, so the end of either
                // one ends the other.
                TerminateOtherCall(InterceptorCall);
            }
        }

        /// <summary>
        /// A null argument means the partner has already terminated or was never set.
        /// </summary>
        private void TerminateOtherCall(AudioVideoCall callToTerminate)
        {
            if (callToTerminate == null)
                return;

            switch (callToTerminate.State)
            {
                // Calls in these states are left alone and not sent a second terminate; one still
                // being set up is terminated too, which cancels it.
                case CallState.Terminating:
                case CallState.Terminated:
                    // nothing
                    break;
                default:
                    callToTerminate.BeginTerminate(CallTerminated, callToTerminate);
                    break;
            }
        }

        /// <summary>
        /// Each BeginTerminate in this class is completed here. A failed terminate surfaces its
        /// exception from EndTerminate.
        /// </summary>
        void CallTerminated(IAsyncResult ar)
        {
            (ar.AsyncState as AudioVideoCall).EndTerminate(ar);
        }

        private void InterceptorCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                (sender as AudioVideoCall).StateChanged -= InterceptorCallStateChanged;
                InterceptorCall = null;
                TerminateOtherCall(CallToIntercept);
            }
        }
    }
}
