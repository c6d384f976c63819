using System;
using System.Collections.Generic;
using BackToBack;


namespace Tordalor
{
    /// <summary>
    /// Record of one back-to-back call: URIs of both legs, times and the failure code used for
    /// statistics and the CDR line.
    /// </summary>
    public class TordalorCallInfo
    {
        private IBackToBackCall _tordalorCall;
        private int _intId;
        private string _corrId;
        // Incoming call
        private string _inFromUri;
        private string _inToUri;
        // Outgoing call
        private string _outFromUri;
        private string _outToUri;
        private DateTime _startTime;
        private DateTime _connectTime;
        private DateTime _endTime;
        private int _callDurationSecs;
        private int _connectDurationSecs;
        private TordalorCallDirection _direction;
        private int _failureResponse;
             
        public TordalorCallInfo(IBackToBackCall tordalorCall, string inFromUri, string inToUri, string corrId, string outFromUri, string outToUri, TordalorCallDirection direction)
        {
            _tordalorCall = tordalorCall;
            // Unsubscribed again on Terminated.
            _tordalorCall.StateChanged += TordalorCallStateChanged;

            // Process-unique id, used as the key in TordalorCallTracker.
            _intId = TordalorCallTracker.Instance.GetTordalorCallId();
            _inFromUri = inFromUri;
            _inToUri = inToUri;
            _outFromUri = outFromUri;
            _outToUri = outToUri;
            _direction = direction;
            _corrId = corrId;
            // The call counts as failed unless FailureResponse is later set to 0. Only 0 lets
            // Terminated end the call through the tracker.
            _failureResponse = 500; // this is only used in a failure case, otherwise it wouldn't be used
        }

        private void TordalorCallStateChanged(object sender, BackToBackStateChangedEventArgs e)
        {
            switch (e.NewState)
            {
                case BackToBackState.Connected:
                    // save connect time for call stats (CDR rather)
                    SetConnectTime();
                    break;

                case BackToBackState.Terminated:
                    // We shouldn't end a call that had any kind of failure                    
                    if (FailureResponse == 0)
                    {
                        // With a nonzero FailureResponse, the call is not removed, counted or
                        // written to the CDR from here.
                        TordalorCallTracker.Instance.EndCall(this);
                    }
                    // Event OnMakeCallCompleted may get invoked more than once in a failure scenario BECAUSE we don't end the call
                    // so the stateChangedEvent is still invoked (in UUI SIP reconAnnounceAssist scenario)
                    _tordalorCall.StateChanged -= TordalorCallStateChanged;
                    break;
            }
        }
        public IBackToBackCall TordalorCall { get { return _tordalorCall; } }

        public int IntId { get { return _intId; } }

        public string CorrId { get { return _corrId; } }

        public string OutFromUri { get { return _outFromUri; } }

        public string OutToUri { get { return _outToUri; } }

        public string InFromUri { get { return _inFromUri; } }

        public string InToUri { get { return _inToUri; } }


        public TordalorCallDirection Direction { get { return _direction; } }

        public void SetStartTime()
        {
            _startTime = DateTime.UtcNow;
        }

        public void SetConnectTime()
        {
            _connectTime = DateTime.UtcNow;
        }

        public void SetDurations()
        {
            _endTime = DateTime.UtcNow;
            // Whole seconds, truncated: a start at x.9 s and an end at x+2.1 s gives 1.
            _callDurationSecs = (int)((_endTime.Ticks - _startTime.Ticks) / TimeSpan.TicksPerSecond);
            // Ticks of 0 means the call never connected. The connected duration then stays 0 and
            // the CDR connect column is empty.
            if (_connectTime.Ticks != 0)
            {
                _connectDurationSecs = (int)((_endTime.Ticks - _connectTime.Ticks) / TimeSpan.TicksPerSecond);
            }
        }

        public DateTime StartTimeUtc => _startTime;

        public DateTime ConnectTimeUtc => _connectTime;

        public DateTime EndTimeUtc => _endTime;

        public int CallDurationSecs => _callDurationSecs;

        public int ConnectDurationSecs => _connectDurationSecs;

        public int FailureResponse
        {
            get => _failureResponse;
            set => _failureResponse = value;
        }

        /// <summary>
        /// Return CDR fields.
        /// Fields are concanated as a single if quoted
        /// Fields:
        /// 1. Corrlation Id
        /// 2. Failure Response
        /// 3. Start time (UTC)
        /// 4. Connect time (UTC)
        /// 5. End time (UTC)
        /// 6. Connected duration (sec)
        /// 7. Duration (sec)
        /// 8. Direction
        /// 9. incoming calling number
        /// 10. incoming called number
        /// 11. outgoing calling number
        /// 12. outgoing called number
        /// </summary>
        public string FormatCdr()
        {
            // The column order must match the list above. Values are inserted as they are, inside
            // quotes, and times use the "u" pattern ending in Z.
            return string.Format(
                "\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\",\"{7}\",\"{8}\",\"{9}\",\"{10}\",\"{11}\"",
                _corrId, _failureResponse, _startTime.ToString("u"), (_connectTime.Ticks != 0) ? _connectTime.ToString("u") : string.Empty,
                _endTime.ToString("u"), _connectDurationSecs, _callDurationSecs, _direction.ToString(),
                _inFromUri, _inToUri, _outFromUri, _outToUri);
        }
    }

    // Helper class for holding SIP codes values and names
    public static class SipCodesDict
    {
        static Dictionary<int, string> _dict;

        public static Dictionary<int, string> Dict => _dict;

        public static void Init()
        {
            System.Reflection.FieldInfo[] fields = typeof(Microsoft.Rtc.Signaling.ResponseCode).GetFields();
            _dict = new Dictionary<int, string>();
            foreach (var field in fields)
            {
                if (field.Name.StartsWith("Minimum") ||
                    field.Name.StartsWith("Maximum"))
                {
                    continue;
                }
                _dict.Add(((int)field.GetValue(null)), field.Name);
            }
        }
    }

}
