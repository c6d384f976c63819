/*
 * Speaks a parked call's orbit number to the caller through text-to-speech, then hangs the call
 * up. Run checks that the call's media flow is active and the call is not yet terminated. It then
 * subscribes to the call's state changes, wires a speech synthesizer to the flow through an 8 kHz
 * 16-bit mono connector, and starts an asynchronous prompt. When speaking finishes, or any setup
 * step throws, the call is terminated. The resulting Terminated state change disposes the
 * synthesizer and tears down the connector.
 */
using System;
using System.Globalization;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Synthesis;
using NLog;

namespace Tordalor.Park
{
    internal class ParkTtsAnnounce
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private AudioVideoCall _parkingCall;
        private string _parkOrbitNumber;
        private SpeechSynthesizer _tts;

        public AudioVideoCall ParkingCall
        {
            get { return _parkingCall; }
        }

        public string ParkOrbitNumber
        {
            get { return _parkOrbitNumber; }
        }

        public ParkTtsAnnounce(AudioVideoCall parkingCall, string parkOrbitNumber)
        {
            _parkingCall = parkingCall;
            _parkOrbitNumber = parkOrbitNumber;
        }

        public void Run()
        {
            try
            {
                // Make sure the flow is established (we can't send till it is)
                var flow = _parkingCall.Flow;
                if (flow == null || flow.State != MediaFlowState.Active)
                {
                    throw new OperationFailureException("Null/non-active flow");
                }
                // Subscribing before the terminated check means a termination arriving right after
                // the check is still seen. If the call is already terminated, the handler is
                // removed again before throwing.
                _parkingCall.StateChanged += ParkingCallStateChanged;

                // Make sure the call is not already terminated
                if (_parkingCall.State == CallState.Terminated)
                {
                    _parkingCall.StateChanged -= ParkingCallStateChanged;
                    throw new OperationFailureException("Call is already terminated");
                }

                _tts = new SpeechSynthesizer();
                var spkConn = new SpeechSynthesisConnector();
                spkConn.AttachFlow(flow);
                spkConn.AudioFormat = Microsoft.Rtc.Collaboration.AudioVideo.AudioFormat.LinearPCM8Khz16bitMono;
                // This matches the connector's format set just above: 8000 Hz, 16-bit, mono, so
                // the synthesizer writes audio in the layout the connector expects.
                var sp8Kprop = new SpeechAudioFormatInfo(8000, AudioBitsPerSample.Sixteen, AudioChannel.Mono);
                spkConn.Start();
                _tts.SetOutputToAudioStream(spkConn.Stream, sp8Kprop);
                SayParkingMessage();
            }
            catch (Exception ex)
            {
                log.WarnException("TTS park speak error", ex);
                // Any setup failure, including an inactive flow, ends the call rather than leaving
                // the caller parked in silence.
                TerminateParkingCall();
            }
        }

        /// <summary>
        /// This handler is the only place the synthesizer and connector created in Run are
        /// released, so they live until the call reaches Terminated.
        /// </summary>
        private void ParkingCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                try
                {
                    // Safe to dispose TTS now
                    ((AudioVideoCall)sender).StateChanged -= ParkingCallStateChanged;
                    var call = sender as AudioVideoCall;
                    if (_tts != null) _tts.Dispose();

                    var conn = call.Flow.SpeechSynthesisConnector;
                    if (conn != null)
                    {
                        conn.Stop();
                        conn.DetachFlow();
                        conn.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("Parking call state changed error", ex);
                }
            }
        }

        private void SayParkingMessage()
        {
            var language = AppConfig.Instance.GeneralConfig.callParkLanguage;
            var message = AppConfig.Instance.GeneralConfig.callParkMessage;

            // Culture stays null when the lookup throws, for example on an unknown name, and the
            // prompt then keeps the synthesizer's default culture.
            System.Globalization.CultureInfo culture = null;
            try
            {
                culture = CultureInfo.GetCultureInfo(language);
            }
            catch (Exception ex)
            {
                log.WarnException(string.Format("Configured park culture language '{0}' not found. Using default", language), ex);
            }

            var pb = new PromptBuilder();
            if (culture != null)
            {
                pb.Culture = culture;
            }
            if (!String.IsNullOrEmpty(message))
            {
                pb.AppendText(message);
            }

            // Each character is spoken on its own, followed by a break. For example, orbit "712"
            // becomes "7", pause, "1", pause, "2", pause, so it is read digit by digit.
            foreach (char c in _parkOrbitNumber)
            {
                pb.AppendText(c.ToString());
                pb.AppendBreak();
            }

            // The message and number are played twice, with a 2-second pause between the two
            // copies.
            var sameContent = new PromptBuilder();
            sameContent.AppendPromptBuilder(pb);
            sameContent.AppendBreak(TimeSpan.FromSeconds(2));
            sameContent.AppendPromptBuilder(pb);

            // The handler is attached before SpeakAsync starts, so completion cannot be missed.
            _tts.SpeakCompleted += TtsSpeakCompleted;
            _tts.SpeakAsync(sameContent);
        }

        private void TtsSpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                log.Warn("TTS park speak canceled");
            }
            if (e.Error != null)
            {
                log.WarnException("TTS park speak error", e.Error);
            }
            else
            {
                log.Info("TTS park speak completed successfully");
            }
            // The call is ended whether speech succeeded, failed or was cancelled. Its Terminated
            // event then triggers the cleanup in ParkingCallStateChanged.
            TerminateParkingCall();
        }

        private void TerminateParkingCall()
        {
            // The call is passed as the async state so the callback can complete the same call's
            // EndTerminate.
            _parkingCall.BeginTerminate(ar => ((AudioVideoCall)ar.AsyncState).EndTerminate(ar), _parkingCall);
        }
    }
}
