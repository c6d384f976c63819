/*
 * Ties two calls together so that when either terminates, the other is terminated too, once Bind
 * has subscribed to both calls' state changes.
 */
using Microsoft.Rtc.Collaboration;

using System;

namespace Tordalor.MusicOnHold
{
    class CallTerminationConnector
    {
        private Call _call1;
        private Call _call2;

        public Call Call1
        {
            get { return _call1; }
        }

        public Call Call2
        {
            get { return _call2; }
        }

        public CallTerminationConnector(Call call1, Call call2)
        {
            _call1 = call1;
            _call2 = call2;
        }

        public void Bind()
        {
            _call1.StateChanged += new EventHandler<CallStateChangedEventArgs>(CallStateChanged);
            _call2.StateChanged += new EventHandler<CallStateChangedEventArgs>(CallStateChanged);
        }

        public void UnBind()
        {
            // Removing a new delegate instance works because delegates compare equal by target and
            // method.
            _call1.StateChanged -= new EventHandler<CallStateChangedEventArgs>(CallStateChanged);
            _call2.StateChanged -= new EventHandler<CallStateChangedEventArgs>(CallStateChanged);
        }

        private void CallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                (sender as Call).StateChanged -= new EventHandler<CallStateChangedEventArgs>(CallStateChanged);
                // The handler first drops its subscription on the terminated call, then picks the
                // partner by reference comparison with the first call.
                Call otherCall = (sender as Call) == _call1 ? _call2 : _call1;
                // A partner that is already terminating or terminated is left alone, so it is not
                // terminated twice.
                if (otherCall.State != CallState.Terminating && otherCall.State != CallState.Terminated)
                {
                    // The partner is passed as async state so CallTerminated can end the operation
                    // on it.
                    otherCall.BeginTerminate(CallTerminated, otherCall);
                }
            }
        }

        private void CallTerminated(IAsyncResult ar)
        {
            (ar.AsyncState as Call).EndTerminate(ar);
        }


    }
}
