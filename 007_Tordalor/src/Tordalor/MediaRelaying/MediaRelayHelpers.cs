/*
 * Holds small argument holders for media relaying and a relay that copies DTMF tones between two
 * calls. DtmfRelay watches each call for flow configuration. When a flow becomes active, it
 * attaches a new ToneController to it, and when the flow terminates, it detaches that controller.
 * A tone received on one call's controller is matched to the opposite call, and the tone is sent
 * through that call's controller. If the opposite call has no flow or no controller yet, the tone
 * is dropped. Each call's handlers are removed when that call terminates.
 */
using System;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using NLog;



namespace Tordalor.MediaRelaying
{
    /// <summary>
    /// Pairs an incoming recognition stream with an outgoing synthesis connector. Both are fixed
    /// once the object is constructed.
    /// </summary>
    class AudioStreamPair
    {
        SpeechRecognitionStream _inStream;
        SpeechSynthesisConnector _outStream;

        public AudioStreamPair(SpeechRecognitionStream inStream, SpeechSynthesisConnector outStream)
        {
            _inStream = inStream;
            _outStream = outStream;
        }

        public SpeechRecognitionStream InStream { get => _inStream; }
        public SpeechSynthesisConnector OutStream { get => _outStream; }
    }

    /// <summary>
    /// Media that can be copied from one flow (input flow) to other
    /// </summary>
    class MediaCopyArgs
    {
        /// <summary>
        /// All three values are set only by the constructor.
        /// </summary>
        public AudioVideoFlow InFlow { get; private set; }
        public AudioVideoCall OutCall { get; private set; }
        public string Name { get; private set; }

        public MediaCopyArgs(AudioVideoFlow inFlow, AudioVideoCall outCall, string name)
        {
            InFlow = inFlow;
            OutCall = outCall;
            Name = name;
        }
    }

    /// <summary>
    /// Class for relaying DTMF between two calls, so that
    /// it is possible to enter extension numbers or voice menus.
    /// </summary>
    class DtmfRelay
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        AudioVideoCall _call1;
        AudioVideoCall _call2;

        public AudioVideoCall Call1 { get => _call1; }
        public AudioVideoCall Call2 { get => _call2; }

        /// <summary>
        /// Both calls get the same handlers. GetOtherToneController then tells the two calls apart
        /// by comparing a flow's call with _call1 and _call2.
        /// </summary>
        public DtmfRelay(AudioVideoCall call1, AudioVideoCall call2)
        {
            _call1 = call1;
            _call2 = call2;

            call1.AudioVideoFlowConfigurationRequested += AudioVideoFlowConfigurationRequested;
            call1.StateChanged += CallStateChanged;

            call2.AudioVideoFlowConfigurationRequested += AudioVideoFlowConfigurationRequested;
            call2.StateChanged += CallStateChanged;
        }

        private void CallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            // Once a call terminates, both of its handlers are removed, so that call raises
            // nothing further into the relay.
            if (e.State == CallState.Terminated)
            {
                (sender as AudioVideoCall).AudioVideoFlowConfigurationRequested -= AudioVideoFlowConfigurationRequested;
                (sender as AudioVideoCall).StateChanged -= CallStateChanged;
            }
        }

        private void AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            // The flow is hooked at configuration time, before it goes active, so FlowStateChanged
            // sees its Active transition.
            e.Flow.StateChanged += FlowStateChanged;
        }

        private void FlowStateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            AudioVideoFlow flow = sender as AudioVideoFlow;

            if (e.State == MediaFlowState.Active)
            {
                // A new controller is created for each activation. ToneReceived is subscribed
                // before AttachFlow. If attaching fails, only a warning is logged, and that flow
                // has no DTMF relay.
                ToneController toneController = new ToneController();
                toneController.ToneReceived += ToneReceived;

                try
                {
                    toneController.AttachFlow(flow);
                }
                catch (Exception ex)
                {
                    log.WarnException($"Error attaching ToneController flow", ex);
                }
            }
            else if (e.State == MediaFlowState.Terminated)
            {
                flow.StateChanged -= FlowStateChanged;

                // flow.ToneController is the controller attached on activation. If the attach
                // failed, this can be null and there is nothing to detach.
                if (flow.ToneController != null)
                {
                    flow.ToneController.ToneReceived -= ToneReceived;
                    flow.ToneController.DetachFlow();
                }
            }
        }

        /// <summary>
        /// Returns the controller on the opposite call. For example, a tone heard on _call1 maps to
        /// _call2.Flow.ToneController when _call2 has a flow with a controller, and otherwise to
        /// null. A controller that belongs to neither call is logged as an error and also gives
        /// null.
        /// </summary>
        private ToneController GetOtherToneController(ToneController toneController)
        {
            if (toneController.AudioVideoFlow.Call == _call1)
            {
                if (_call2.Flow != null && _call2.Flow.ToneController != null)
                {
                    return _call2.Flow.ToneController;
                }
            }
            else if (toneController.AudioVideoFlow.Call == _call2)
            {
                if (_call1.Flow != null && _call1.Flow.ToneController != null)
                {
                    return _call1.Flow.ToneController;
                }
            }
            else
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.UnexpectedToneController, "Unexpected ToneController");
            }
            return null;
        }

        private void ToneReceived(object sender, ToneControllerEventArgs e)
        {
            ToneController toneController = sender as ToneController;
            ToneController otherToneController = GetOtherToneController(toneController);
            // With no controller on the opposite side, the tone is silently dropped. Send errors
            // are logged as warnings and not rethrown out of the event handler.
            if (otherToneController != null)
            {
                try
                {
                    otherToneController.Send(e.Tone);
                    log.Debug("Relayed DTMF {0}", e.Tone);
                }
                catch (Exception ex)
                {
                    log.WarnException("Error sending DTMF tone", ex);
                }
            }
        }
    }
}
