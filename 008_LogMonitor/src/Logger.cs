/*
 * Subscribes this process as a UDP log target on a remote server and prints each received datagram
 * through NLog at the level named inside it. The subscription is kept alive until the user
 * declines to continue. Run opens the UDP listener, starts a timer that posts the subscription at
 * once and then every 240 seconds, and blocks on an AutoResetEvent. A one-shot timer fires after
 * an hour and asks the user whether to go on. Answering No releases Run, which disposes both
 * timers, closes the socket and posts the unsubscribe request.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NLog;

namespace LogMonitor
{
    class Logger
    {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        private string _publisherHost;
        private int _udpPort;

        private const long _renewSubscribeIntervalMs = 240*1000;
        private const long _continueConfirmIntervalMs = 60*60*1000; // 1 hour

        private System.Threading.Timer _continueConfirmTimer;
        private System.Threading.Timer _renewSubscribeTimer;


        public Logger(string publisherHost, int udpPort)
        {
            _publisherHost = publisherHost;
            _udpPort = udpPort;
        }

        public void Run()
        {
            // Open udp port
            var udpReceive = new UDPReceive(_udpPort);

            // attach event handler to receive messages as they arrive
            udpReceive.UdpBytesReceived += udpReceive_UdpBytesReceived;

            log.Info("\nListening for messages...\n");

            // start the UDP Receive
            udpReceive.Start();


            // 
            // Keep Alive timer
            // 

            _renewSubscribeTimer = new System.Threading.Timer(OnRenewSubscribeTimedEvent);

            // Start now, and repeat every X msec:
            _renewSubscribeTimer.Change(0, _renewSubscribeIntervalMs);


            // 
            // 1 Hour timeout - to prevent inadvertent listen
            //

            AutoResetEvent autoEvent = new AutoResetEvent(false);
            // A period of 0 makes this timer fire once. OnContinueConfirmTimedEvent re-arms it
            // each time the user chooses to continue.
            _continueConfirmTimer = new System.Threading.Timer(OnContinueConfirmTimedEvent, autoEvent, _continueConfirmIntervalMs, 0);

            // Wait for confirmation to close the udp port
            autoEvent.WaitOne();

            // Both timers are disposed before the unsubscribe post, so no renewal callback is
            // started after the subscription is removed.
            _continueConfirmTimer.Dispose();
            _renewSubscribeTimer.Dispose();

            // Close udp port
            udpReceive.End();

            // Unsubscribe SrvLogServer
            UnSubscribe();
        }

        public void RenewSubscribe()
        {
            HttpPost httpPost = new HttpPost(_publisherHost, _udpPort);
            // Warning level keeps routine OK replies from being logged on every 4-minute renewal,
            // while failures still print.
            httpPost._displayInfoLevel = HttpPost.DebugLevel.Warning;
            httpPost.Do(HttpPost._nvcAddTarget);
        }

        public void UnSubscribe()
        {
            HttpPost httpPost = new HttpPost(_publisherHost, _udpPort);
            httpPost.Do(HttpPost._nvcRemoveTarget);
        }


        /// <summary>
        /// Routes a received line to the NLog method matching its level word. For "1 Debug Creating
        /// ..." the regex captures Debug and the line goes to log.Debug. Text without a
        /// digits-space-level sequence is logged as an error in full.
        /// </summary>
        public void DisplayReceivedText(string s)
        {
            // 1 Debug Creating EmsTopicConnectionFactory
            Match m = _levelRegex.Match(s);
            if (m.Success && m.Groups.Count >= 2)
            {
                string level = m.Groups[1].Value;
                switch (level)
                {
                    case "Trace":
                        log.Trace(s);
                        return;
                    case "Debug":
                        log.Debug(s);
                        return;
                    case "Info":
                        log.Info(s);
                        return;
                    case "Warn":
                        log.Warn(s);
                        return;
                    case "Error":
                        log.Error(s);
                        return;
                    case "Fatal":
                        log.Fatal(s);
                        return;
                    default:
                        log.Error("Unknown level '{0}'. {1}", level, s);
                        return;
                }
            }
            else
            {
                log.Error("Unknown level {0}", s);
            }
        }


        public void udpReceive_UdpBytesReceived(object sender, UdpBytesReceivedEventArgs e)
        {
            // Translate packet                
            byte[] bytes = e.Bytes;
            // Datagram bytes are decoded as ASCII, so any byte above 127 appears as '?'.
            string receiveString = Encoding.ASCII.GetString(bytes);

            // Display packet
            DisplayReceivedText(receiveString);
        }


        // each time the renewSubscribeIntervalMs triggers this handler
        private void OnRenewSubscribeTimedEvent(Object stateInfo)
        {
            RenewSubscribe();
        }


        // Acknowledge OF logging
        private void OnContinueConfirmTimedEvent(Object stateInfo)
        {
            // Renewals are paused while the dialog waits, because MessageBox.Show blocks this
            // callback until the user answers.
            _renewSubscribeTimer.Change(Timeout.Infinite, 0);

            var result = MessageBox.Show(_message_Do_you_want_continue_logging,
                _caption,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.No)
            {
                ((AutoResetEvent)stateInfo).Set();
            }
            else
            {
                // Continuing re-arms the one-hour prompt and restarts renewal immediately, then
                // every 240 seconds.
                _continueConfirmTimer.Change(_continueConfirmIntervalMs, 0);
                _renewSubscribeTimer.Change(0, _renewSubscribeIntervalMs);
            }
        }


        /// <summary>
        /// The pattern is not anchored, so the first digits-space-level sequence anywhere in the
        /// text decides the level.
        /// </summary>
        private Regex _levelRegex = new Regex(@"\d+ (Trace|Debug|Info|Warn|Error|Fatal)", RegexOptions.Compiled);

        private const string _message_Do_you_want_continue_logging = "Do you want continue logging ?";

        private const string _caption = "Log Monitor";
    }
}
