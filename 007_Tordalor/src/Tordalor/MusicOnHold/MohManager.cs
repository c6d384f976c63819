/*
 * Tracks music-on-hold sessions for calls on one application endpoint, keeping each session as a
 * MohContext in a dictionary under several call IDs. StartHold locates the held call among the
 * endpoint's conversations, registers a new context and begins its music call. StartUnHold finds
 * the context again and begins resuming the call. An incoming call whose To URI carries a MOH ID
 * parameter is accepted into the matching context, and a resume ID parameter maps back to the
 * original held call. Entries are removed as contexts report all calls terminated or as registered
 * calls terminate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.SQLite;
using NLog;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Tordalor.MusicOnHold
{
    public class MohManager
    {
        static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private ApplicationEndpoint _fsAppEndpoint;
        public ApplicationEndpoint FsAppEndpoint
        {
            get { return _fsAppEndpoint; }
        }


        /// <summary>
        /// Guards the dictionary; after construction, every read and write of it is made while
        /// holding this lock.
        /// </summary>
        private object _syncRoot = new object();

        // Map of caller (FS) call ID to holding MOH context.
        private Dictionary<string, MohContext> _mohCallsDict;

        /// <summary>
        /// A single player instance shared by every context this manager creates.
        /// </summary>
        private MohPlayer _mohPlayer;

        public MohManager(ApplicationEndpoint fsAppEndpoint)
        {
            _fsAppEndpoint = fsAppEndpoint;
            _mohCallsDict = new Dictionary<string, MohContext>();
            _mohPlayer = new MohPlayer();
        }

        private MohContext GetNewMohContext(string fsHoldingCallId, string fsPeerCallId)
        {
            MohContext mohContext = null;

            lock (_syncRoot)
            {
                // If either ID is already a key, a hold for this pair is in progress, so the
                // duplicate request is dropped.
                if (_mohCallsDict.ContainsKey(fsHoldingCallId) || _mohCallsDict.ContainsKey(fsPeerCallId))
                {
                    log.Info("FS hold request already found in MOH dict. Ignoring");
                    return null;
                }

                // Search for OCS call
                AudioVideoCall origCallToHold = null;
                AudioVideoCall otherFsCall = null;
                HoldInitiator holdInitiator = HoldInitiator.Invalid;
                // Scans every call of every conversation on the endpoint. A call with the holding
                // ID ends the search with no context. A call with the peer ID becomes the call to
                // hold, and its partner is fetched through OtherCallHelper.
                foreach (Conversation conversation in _fsAppEndpoint.GetConversations())
                {
                    foreach (Call call in conversation.Calls)
                    {
                        if (call.CallId == fsHoldingCallId)
                        {   // Check FS hold from OCS side - ignore
                            log.Info("Ignoring hold from OCS side");
                            return null;
                        }

                        if (call.CallId == fsPeerCallId)
                        {
                            holdInitiator = HoldInitiator.Fs;
                            origCallToHold = call as AudioVideoCall;
                            otherFsCall = OtherCallHelper.GetOtherAudioVideoCall(origCallToHold);
                            break;
                        }
                    }
                    // The inner break leaves only the calls loop; this check also stops the
                    // conversation loop once both calls are known. A peer call that is not an
                    // AudioVideoCall leaves origCallToHold null, and the scan continues.
                    if (origCallToHold != null && otherFsCall != null && holdInitiator != HoldInitiator.Invalid)
                        break;
                }

                if (origCallToHold != null && otherFsCall != null && holdInitiator != HoldInitiator.Invalid)
                {
                    // If the partner call is already a key, it is on hold through another context,
                    // so this second hold is ignored.
                    if (_mohCallsDict.ContainsKey(otherFsCall.CallId))
                    {
                        log.Info("Second hold for call between two local users. Hold ignored");
                        return null;
                    }
                    mohContext = new MohContext(origCallToHold, otherFsCall, holdInitiator, _mohPlayer);
                }

                if (mohContext != null)
                {
                    // The context is stored under its own Id and under the held call's ID, so
                    // lookups by either succeed; the matching handlers below remove each key
                    // separately.
                    _mohCallsDict[mohContext.Id] = mohContext;
                    _mohCallsDict[mohContext.OrigFsCall.CallId] = mohContext;

                    // These two subscriptions drive the removal of the two keys just added.
                    mohContext.AllCallsTerminated += new EventHandler(mohContext_AllCallsTerminated);
                    mohContext.OrigFsCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(OrigFsCall_StateChanged);

                    return mohContext;
                }
                log.Warn("Cannot find FS call for MOH using either call ID '{0}' or '{1}'", fsHoldingCallId, fsPeerCallId);
                return null;
            }
        }

        void mohContext_AllCallsTerminated(object sender, EventArgs e)
        {
            // Removes only the context's Id key; the held call's key is removed when that call
            // terminates.
            MohContext mohContext = sender as MohContext;
            mohContext.AllCallsTerminated -= new EventHandler(mohContext_AllCallsTerminated);
            lock (_syncRoot)
            {
                // A false result from Remove means the key was already gone, which is logged and
                // otherwise ignored.
                if (!_mohCallsDict.Remove(mohContext.Id))
                {
                    log.Warn("MOH context all calls terminated but not found in dict with ID '{0}'", mohContext.Id);
                    return;
                }

                log.Debug("MOH context all calls terminated with ID '{0}'. Remaining dict entries: {1}", mohContext.Id, _mohCallsDict.Count);                   

                
            }
        }

        void OrigFsCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                AudioVideoCall call = sender as AudioVideoCall;
                call.StateChanged -= new EventHandler<CallStateChangedEventArgs>(OrigFsCall_StateChanged);
                lock (_syncRoot)
                {
                    // Removes only the held call's key; the Id key and any accepted-call keys go
                    // through their own handlers.
                    if (!_mohCallsDict.Remove(call.CallId))
                    {
                        log.Warn("MOH context orig FS call terminated but not found in dict with ID '{0}'", call.CallId);
                        return;
                    }

                    log.Debug("MOH context orig FS call terminated with ID '{0}'. Remaining dict entries: {1}", call.CallId, _mohCallsDict.Count);   
                }
            }
        }

        private MohContext FindHoldingMohContext(string fsHoldingCallId, string fsPeerCallId)
        {
            MohContext mohContext = null;
            lock (_syncRoot)
            {
                // StartHold stored the context under the held call's ID, which matched the peer
                // ID, so that key is tried first and the holding ID is the fallback. Returns null
                // when neither is present.
                if (!_mohCallsDict.TryGetValue(fsPeerCallId, out mohContext))
                {
                    _mohCallsDict.TryGetValue(fsHoldingCallId, out mohContext);
                }
                return mohContext;
            }
        }

        public void StartHold(string fsHoldingCallId, string fsPeerCallId)
        {
            MohContext mohContext = GetNewMohContext(fsHoldingCallId, fsPeerCallId);

            if (mohContext == null)
                return;

            // Only errors thrown while beginning the music call are handled here; MusicCallStarted
            // handles completion.
            try
            {
                mohContext.BeginMusicCall(MusicCallStarted, mohContext);
            }
            catch (Exception ex)
            {
                log.WarnException("Error starting music call", ex);
                // On failure, every call of the context is terminated rather than leaving a
                // half-started hold.
                mohContext.TerminateAll();
            }
        }

        public void StartUnHold(string fsHoldingCallId, string fsPeerCallId)
        {
            MohContext mohContext = FindHoldingMohContext(fsHoldingCallId, fsPeerCallId);
            if (mohContext == null)
            {
                log.Warn("Failed to find MOH call to resume. fsHoldingCallId: '{0}', fsPeerCallId: '{1}'", fsHoldingCallId, fsPeerCallId);
                return;
            }

            try
            {
                // A synchronous failure here and a failure in CallResumeCompleted both terminate
                // all calls of the context.
                mohContext.BeginResumeCall(CallResumeCompleted, mohContext);
            }
            catch (Exception e)
            {
                log.WarnException("Error resuming call", e);
                mohContext.TerminateAll();
            }
        }

        private void CallResumeCompleted(IAsyncResult ar)
        {
            MohContext mohContext = ar.AsyncState as MohContext;

            try
            {
                mohContext.EndResumeCall(ar);
            }
            catch (Exception e)
            {
                log.WarnException("EndResumeCall error", e);
                mohContext.TerminateAll();
            }
        }

        /// <summary>
        /// Completion errors are logged only; unlike resume failures, they do not terminate the
        /// context's calls.
        /// </summary>
        private void MusicCallStarted(IAsyncResult ar)
        {
            MohContext mohContext = ar.AsyncState as MohContext;

            try
            {
                mohContext.EndMusicCall(ar);
            }
            catch (Exception e)
            {
                log.WarnException("EndMusicCall error", e);
            }
        }

        /// <summary>
        /// Returns true once the To URI names a known MOH context, even if the accept that follows
        /// throws. Returns false when the parameter is missing, empty, unknown, or the URI cannot
        /// be parsed.
        /// </summary>
        public bool IsOcsMohTransferHandled(string toUri, AudioVideoCall callToAccept)
        {
            string mohId = null;

            try
            {
                SipUriParser parsedToUri = new SipUriParser(toUri);
                SipUriParameter mohIdParameter = parsedToUri.FindParameter("X-TORDALOR-MOH-ID");
                if (mohIdParameter == null)
                    return false;
                mohId = mohIdParameter.Value;
            }
            catch (Exception e)
            {
                log.WarnException(String.Format("Error parsing to uri: '{0}'", toUri), e);
                return false;
            }

            if (String.IsNullOrEmpty(mohId))
                return false;

            lock (_syncRoot)
            {
                MohContext mohContext;
                if (_mohCallsDict.TryGetValue(mohId, out mohContext))
                {
                    try
                    {
                        // The accepted call is keyed to the same context before accepting, so
                        // later lookups by its ID succeed; its termination handler removes that
                        // key again.
                        _mohCallsDict[callToAccept.CallId] = mohContext;
                        callToAccept.StateChanged += new EventHandler<CallStateChangedEventArgs>(callToAccept_StateChanged);

                        // Completion is handled in OcsCallAccepted.
                        mohContext.BeginAcceptMohCall(callToAccept, true, OcsCallAccepted, mohContext);
                    }
                    catch (Exception e)
                    {
                        log.WarnException("MOH BeginAcceptOcsCall error", e);
                    }
                    return true;
                }
                else
                {
                    log.Warn("Cannot find MOH id '{0}' in dict", mohId);
                    return false;
                }
            }
        }

        private void callToAccept_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                Call call = sender as Call;
                call.StateChanged -= new EventHandler<CallStateChangedEventArgs>(callToAccept_StateChanged); 
                lock (_syncRoot)
                {
                    // Removes the key added in IsOcsMohTransferHandled; a missing key is only
                    // logged.
                    if (!_mohCallsDict.Remove(call.CallId))
                    {
                        log.Warn("MOH call not found in dict?");
                    }
                }
            }
        }

        /// <summary>
        /// Maps a To URI that carries the resume ID parameter back to the held call of the matching
        /// context. Returns null when the parameter is missing, empty, unknown, or the URI cannot
        /// be parsed.
        /// </summary>
        public AudioVideoCall GetMohCallToReplace(string toUri)
        {
            string mohId = null;
            try
            {
                SipUriParser parsedToUri = new SipUriParser(toUri);
                SipUriParameter mohIdParameter = parsedToUri.FindParameter("X-TORDALOR-MOH-RESUME-ID");
                if (mohIdParameter == null)
                    return null;
                mohId = mohIdParameter.Value;
            }
            catch (Exception e)
            {
                log.WarnException(String.Format("Error parsing to uri: '{0}'", toUri), e);
                return null;
            }

            if (String.IsNullOrEmpty(mohId))
                return null;

            lock (_syncRoot)
            {
                MohContext mohContext;
                if (_mohCallsDict.TryGetValue(mohId, out mohContext))
                {
                    return mohContext.OrigFsCall;
                }
                else
                {
                    log.Warn("Cannot find MOH to resume id '{0}' in dict", mohId);
                    return null;
                }
            }
        }

        /// <summary>
        /// Ends the accept begun in IsOcsMohTransferHandled. A failure is only logged, and the
        /// call's key stays until that call terminates.
        /// </summary>
        private void OcsCallAccepted(IAsyncResult ar)
        {
            MohContext mohContext = ar.AsyncState as MohContext;

            try
            {
                mohContext.EndAcceptMohCall(ar);
            }
            catch (Exception e)
            {
                log.WarnException("MOH EndAcceptOcsCall error", e);
            }
        }

        public void Init()
        {
        }

        public void Terminate()
        {
        }
    }
}
