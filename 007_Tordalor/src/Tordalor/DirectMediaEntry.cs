/*
 * Tracks one call, keyed by its call id, that reaches the FS side both as a direct-media call and
 * possibly as a non-direct call, and races the two. When either FS call reaches Established, the
 * winner is recorded and the other FS call is hung up. StartTimer arms an expiry that removes the
 * entry from the manager and hangs up the direct call, and StopTimer cancels it. When the direct
 * call terminates, listeners are notified and the recorded winner decides how much is torn down.
 * Every hang-up completes through CallTerminated.
 */
using System;
using System.Collections.Generic;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;

namespace Tordalor {
    using NLog;

    public class DirectMediaEntry {
        /// <summary>
        /// Records which FS call last reached Established; it stays None until one does.
        /// </summary>
        private enum CallType {
            None,
            DirectMedia,
            NonDirectMedia
        }

        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The entry lives five seconds after StartTimer unless StopTimer runs first.
        /// </summary>
        private static TimeSpan DirectMediaExpiry = TimeSpan.FromSeconds(5);
        private TimerItem _timerItem;
        private CallType _establishedCallType;

        public DirectMediaManager DirectMediaManager { get; private set; }
        public string CallUuid { get; private set; }
        public CallReceivedEventArgs<AudioVideoCall> FsIncomingDirectCallArgs { get; private set; }
        public Dictionary<string, SignalingHeader> FsIncomingDirectTordalorHeaders { get; private set; }
        public AudioVideoCall FsIncomingNonDirectCall { get; private set; }
        public AudioVideoCall OcsIncomingNonDirectCall { get; private set; }
        public event EventHandler OcsIncomingNonDirectCallReceived;
        public event EventHandler FsIncomingDirectCallTerminated;

        public DirectMediaEntry(DirectMediaManager directMediaManager, string callUuid,
            CallReceivedEventArgs<AudioVideoCall> fsIncomingDirectCallArgs,
            Dictionary<string, SignalingHeader> fsIncomingDirectspsHeaders) {
            DirectMediaManager = directMediaManager;
            CallUuid = callUuid;
            FsIncomingDirectCallArgs = fsIncomingDirectCallArgs;
            FsIncomingDirectTordalorHeaders = fsIncomingDirectspsHeaders;
            // The timer uses the manager's shared wheel but is not started or hooked up until
            // StartTimer.
            _timerItem = new TimerItem(directMediaManager.TimerWheel, DirectMediaExpiry);
            _establishedCallType = CallType.None;
            // Subscribing here lets the direct call's establishment and termination drive the race
            // from the start.
            FsIncomingDirectCallArgs.Call.StateChanged += FsIncomingDirectMediaCallStateChanged;
        }

        /// <summary>
        /// Stops the timer and removes the entry from the manager, ignoring whether it was still
        /// there. It then hangs up each FS call that is not already terminated. The OCS-side call
        /// is not touched here.
        /// </summary>
        public void TerminateAndCleanup() {
            StopTimer();

            DirectMediaEntry entry;
            DirectMediaManager.TryGetAndRemoveEntry(CallUuid, out entry);

            if (FsIncomingDirectCallArgs.Call.State != CallState.Terminated) {
                FsIncomingDirectCallArgs.Call.BeginTerminate(CallTerminated, FsIncomingDirectCallArgs.Call);
            }

            if (FsIncomingNonDirectCall != null && FsIncomingNonDirectCall.State != CallState.Terminated) {
                FsIncomingNonDirectCall.BeginTerminate(CallTerminated, FsIncomingNonDirectCall);
            }
        }

        public void StartTimer() {
            // The handler is attached only here and is detached again on expiry or in StopTimer.
            _timerItem.Expired += DirectMediaEntryExpired;
            _timerItem.Start();
        }

        void DirectMediaEntryExpired(object sender, EventArgs e) {
            // Detaching first means the expiry handler runs once per StartTimer.
            _timerItem.Expired -= DirectMediaEntryExpired;
            
            log.Debug("Direct media entry '{0}' expired. Removing entry", CallUuid);
            DirectMediaEntry entry;
            if (!DirectMediaManager.TryGetAndRemoveEntry(CallUuid, out entry)) {
                log.Warn("Failed to find expired direct media entry '{0}'", CallUuid);
            }

            // Only the direct call is hung up here. Its Terminated state change then runs the
            // winner logic in FsIncomingDirectMediaCallStateChanged.
            FsIncomingDirectCallArgs.Call.BeginTerminate(CallTerminated, FsIncomingDirectCallArgs.Call);
        }

        public void StopTimer() {
            _timerItem.Stop();
            _timerItem.Expired -= DirectMediaEntryExpired;
        }

        public void SetFsInNonDirectMediaCall(AudioVideoCall nonDirectCall) {
            FsIncomingNonDirectCall = nonDirectCall;
            // Subscribing lets the non-direct call's establishment end the direct call.
            FsIncomingNonDirectCall.StateChanged += FsIncomingNonDirectMediaCallStateChanged;
        }

        void FsIncomingNonDirectMediaCallStateChanged(object sender, CallStateChangedEventArgs e) {
            if (e.State == CallState.Established) {
                _establishedCallType = CallType.NonDirectMedia;

                if (FsIncomingDirectCallArgs.Call.State != CallState.Terminated) {
                    log.Trace("Terminating direct media call because non direct call is established");
                    FsIncomingDirectCallArgs.Call.BeginTerminate(CallTerminated, FsIncomingDirectCallArgs.Call);
                }
            } else if (e.State == CallState.Terminated) {
                (sender as AudioVideoCall).StateChanged -= FsIncomingNonDirectMediaCallStateChanged;
            }
        }

        /// <summary>
        /// Each BeginTerminate passes the call itself as async state, so this single callback can
        /// complete any of the calls.
        /// </summary>
        private void CallTerminated(IAsyncResult ar) {
            (ar.AsyncState as AudioVideoCall).EndTerminate(ar);
        }

        void FsIncomingDirectMediaCallStateChanged(object sender, CallStateChangedEventArgs e) {
            if (e.State == CallState.Established) {
                _establishedCallType = CallType.DirectMedia;

                if (FsIncomingNonDirectCall != null && FsIncomingNonDirectCall.State != CallState.Terminated) {
                    log.Trace("Terminating non direct media call because direct call is established");
                    FsIncomingNonDirectCall.BeginTerminate(CallTerminated, FsIncomingNonDirectCall);
                }
            } else if (e.State == CallState.Terminated) {
                (sender as AudioVideoCall).StateChanged -= FsIncomingDirectMediaCallStateChanged;

                // Raised before the teardown below, so listeners still see the entry's calls as
                // they were.
                if (FsIncomingDirectCallTerminated != null) {
                    FsIncomingDirectCallTerminated(this, EventArgs.Empty);
                }

                // Only a direct win tears down the whole entry. With no winner yet, the FS non-direct
                // call is left up and just the OCS-side call is hung up; a non-direct win is left up.
                if (_establishedCallType == CallType.DirectMedia) {
                    // The direct call is already terminated and is skipped. Cleanup still stops
                    // the timer, removes the entry and ends any live FS non-direct call.
                    TerminateAndCleanup();
                } else if (_establishedCallType == CallType.None) {
                    if (OcsIncomingNonDirectCall != null && OcsIncomingNonDirectCall.State != CallState.Terminated) {
                        OcsIncomingNonDirectCall.BeginTerminate(CallTerminated, OcsIncomingNonDirectCall);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the OCS-side call and notifies listeners. This call is hung up only if the direct
        /// call terminates while no winner is recorded.
        /// </summary>
        public void SetOcsIncomingNonDirectMediaCall(AudioVideoCall nonDirectCall) {
            OcsIncomingNonDirectCall = nonDirectCall;
            if (OcsIncomingNonDirectCallReceived != null) {
                OcsIncomingNonDirectCallReceived(this, EventArgs.Empty);
            }
        }
    }
}
