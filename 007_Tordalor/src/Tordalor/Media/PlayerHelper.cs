/*
 * Plays a WMA file into an audio-video call through a player attached to the call's flow. It can
 * repeat the file and hang up afterwards. The constructor subscribes to call state, flow
 * configuration and player state events. PlayWmaFile prepares the file asynchronously, and
 * WmaPrepareCompleted installs it as the player's source. Playback starts there if the call is
 * already established, or later in the call state handler. Each end of media restarts the player
 * until the play count runs out, and call termination unsubscribes everything and releases the
 * source and flow.
 */
using System;
using System.Reflection;
using System.IO;
using NLog;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;

namespace Tordalor.Media
{
    public class PlayerHelper
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public static readonly string MediaDirectoryName = "Media";
        /// <summary>
        /// With this count the player restarts at every end of media; the short-circuit in the
        /// state handler skips the decrement, so the value stays -1.
        /// </summary>
        public const int PlayForever = -1;

        private AudioVideoCall _avCall;
        private AudioVideoFlow _flow;
        private Player _player;
        private string _mediaDirectoryPath;
        /// <summary>
        /// Remaining plays, counting the current one; PlayWmaFile sets it and StopPlayer resets it
        /// to 1.
        /// </summary>
        private int _playCount;
        private bool _hangupAfterPlay;

        public PlayerHelper(AudioVideoCall avCall)
        {
            _avCall = avCall;
            string location = Assembly.GetExecutingAssembly().Location;
            // Relative file names resolve against a Media folder beside the executing assembly,
            // for example an assembly in /app gives /app/Media.
            _mediaDirectoryPath = Path.Combine(Path.GetDirectoryName(location), MediaDirectoryName);

            _player = new Player();
            // Manual mode leaves starting and stopping to the explicit Start and Stop calls in
            // this class.
            _player.SetMode(PlayerMode.Manual);
            _player.StateChanged += new EventHandler<PlayerStateChangedEventArgs>(_player_StateChanged);
            _avCall.StateChanged += new EventHandler<CallStateChangedEventArgs>(_avCall_StateChanged);
            _avCall.AudioVideoFlowConfigurationRequested += new EventHandler<AudioVideoFlowConfigurationRequestedEventArgs>(_avCall_AudioVideoFlowConfigurationRequested);
        }

        void _player_StateChanged(object sender, PlayerStateChangedEventArgs e)
        {
            if (e.State == PlayerState.Stopped && e.TransitionReason == PlayerStateTransitionReason.EndOfMedia)
            {
                // Pre-decrement trace with count 3: the first end of media leaves 2 and restarts,
                // the second leaves 1 and restarts, and the third leaves 0 and falls through to
                // TerminateCall. So the file plays three times. Any count of 0 or below, other
                // than -1, plays once.
                if (_playCount == PlayForever || --_playCount > 0)
                {
                    try
                    {
                        _player.Start();
                    }
                    catch (Exception ex)
                    {
                        log.WarnException("Player start error", ex);
                    }
                }
                else
                {
                    TerminateCall();
                }
            }
        }

        public void PlayWmaFile(string wmaFile)
        {
            PlayWmaFile(wmaFile, 1, false);
        }

        public void PlayWmaFile(string wmaFile, int count)
        {
            PlayWmaFile(wmaFile, count, false);
        }

        public void PlayWmaFile(string wmaFile, int count, bool hangup)
        {
            // Stops any current playback before the new count and hangup flag replace the old
            // ones.
            StopPlayer();
            _playCount = count;
            _hangupAfterPlay = hangup;

            string fullWmaFilePath;
            if (Path.IsPathRooted(wmaFile))
                fullWmaFilePath = wmaFile;
            else
                fullWmaFilePath = Path.Combine(_mediaDirectoryPath, wmaFile);

            try
            {
                WmaFileSource wmaSource = new WmaFileSource(fullWmaFilePath);
                // The source is passed as async state so WmaPrepareCompleted can finish
                // preparation on it; only synchronous errors are caught here.
                wmaSource.BeginPrepareSource(MediaSourceOpenMode.Buffered, WmaPrepareCompleted, wmaSource);
            }
            catch (Exception e)
            {
                log.WarnException(String.Format("Error in method 'PlayWmaFile',more details: wma file '{0}' BeginPrepareSource error", fullWmaFilePath), e);
            }
        }

        public void StopPlayer()
        {
            // With the count at 1, a later end of media decrements it to 0 and does not restart
            // the player.
            _playCount = 1;
            _player.Stop();
        }

        private void WmaPrepareCompleted(IAsyncResult ar)
        {
            WmaFileSource wmaSource = ar.AsyncState as WmaFileSource;
            
            try
            {
                wmaSource.EndPrepareSource(ar);
                
            }
            catch (Exception e)
            {
                log.WarnException(String.Format("Error in callback 'WmaPrepareCompleted',more details: wma file '{0}' BeginPrepareSource error", wmaSource.Filename), e);
            }

            // The previous source is closed before it is replaced, so each prepared file is
            // released.
            if (_player.Source != null)
            {
                _player.Source.Close();
            }

            _player.SetSource(wmaSource);

            // If the call is not yet established, the call state handler starts the player once it
            // is, because Source is now set.
            if (_avCall.State == CallState.Established)
            {
                try
                {
                    _player.Start();
                }
                catch (Exception e)
                {
                    log.WarnException("Player start error", e);
                    TerminateCall();
                }
            }
        }

        private void TerminateCall()
        {
            // Hangs up only when the current play request asked for it; otherwise the call stays
            // up after playback ends or fails to start.
            if (_hangupAfterPlay)
            {
                _avCall.BeginTerminate(delegate(IAsyncResult asyncResult)
                {
                    _avCall.EndTerminate(asyncResult);
                }, null);
            }
        }

        void _avCall_AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            // Kept so Cleanup can detach the same flow from the player.
            _flow = e.Flow;
            try
            {
                _player.AttachFlow(_flow);
            }
            catch (Exception ex)
            {
                log.WarnException("Error attaching flow", ex);
            }
        }

        void _avCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Established && _player.Source != null /*wma pre-opened*/)
            {
                try
                {
                    _player.Start();
                }
                catch (Exception ex)
                {
                    log.WarnException("Error starting player", ex);
                    TerminateCall();
                    return;
                }

            }

            if (e.State == CallState.Terminated)
            {
                Cleanup();
            }
        }

        private void Cleanup()
        {
            // On termination the three constructor subscriptions are removed, the current source
            // is closed and the stored flow is detached.
            _avCall.StateChanged -= _avCall_StateChanged;
            _avCall.AudioVideoFlowConfigurationRequested -= _avCall_AudioVideoFlowConfigurationRequested;
            _player.StateChanged -= _player_StateChanged;

            if (_player.Source != null)
            {
                _player.Source.Close();
            }

            if (_flow != null)
            {
                _player.DetachFlow(_flow);
            }
        }
    }
}
