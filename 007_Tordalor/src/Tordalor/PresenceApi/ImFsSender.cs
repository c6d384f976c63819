/*
 * Forwards each IM raised by PresenceApi.UsersData.TordalorImReceived to FreeSWITCH. The message
 * is serialized as a WakeupMessage chat stanza and wrapped in a sendevent SEND_MESSAGE command
 * addressed to the destination user and host. Results arrive asynchronously in FsSendResult and
 * are only logged, and Terminate detaches the subscription made in the constructor.
 */
using System;
using FreeSwitchSocket;
using Microsoft.Rtc.Signaling;
using HttpUtils;
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;

namespace Tordalor.PresenceApi
{
    internal class ImFsSender
    {
        /// Builds a "wake up" message (xmpp chat message) for every received IM
        /// and sends it over FreeSWITCH to the destination user.

        private HttpUtils.XmlSerializerCache _xmlSerializer;

        /// To log and configure
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// Send IM to FreeSWITCH in order to redirect it to user bot       
        static string _fsSendMsgCmdTemplate = "sendevent SEND_MESSAGE\nuser: {0}\nhost: {1}\nprofile: internal\ncontent-type: message/xmpp\ncontent-length: {2}\n\n{3}";        

        public PresenceApi PresenceApi { get; private set; }
        public FreeSwitchSocketManager FsSocketMAnager { get; private set; }

        public ImFsSender(PresenceApi presenceApi, FreeSwitchSocketManager fsSocketManager)
        {
            this.PresenceApi = presenceApi;
            this.FsSocketMAnager = fsSocketManager;

            this._xmlSerializer = XmlSerializerCache.Instance;

            this.PresenceApi.UsersData.TordalorImReceived += this.ImReceivedHandler;
        }

        private void ImReceivedHandler(object sender, TordalorImReceivedArgs e)
        {
            log.Debug("IM wakeup event received '{0}' --> '{1}'", e.SenderUri, e.DestUri);

            try
            {
                String wakeupMessageXml = this.BuildWakeupMessage(e);
                SipUriParser destAor = new SipUriParser(e.DestUri);
                // Content length counts UTF-8 bytes rather than characters, so a body containing
                // "é" adds 2 for that character.
                int wakeupLength = Encoding.UTF8.GetByteCount(wakeupMessageXml);

                // Placeholders are the destination user, the destination host, the byte length and
                // the XML; the host here keeps its original value, because only the stanza's to
                // address gets the "xmpp." prefix.
                var cmd = new FreeSwitchCommand(string.Format(ImFsSender._fsSendMsgCmdTemplate, destAor.User, destAor.Host, wakeupLength, wakeupMessageXml),
                        this.FsSendResult, null);
                this.FsSocketMAnager.SendCommand(cmd);
            }
            catch (Exception ex)
            {
                // Failures are logged and the message is not retried.
                log.Warn("Error sending IM wakeup", ex);
            }
        }

        private void FsSendResult(FreeSwitchCommand fsCmd, Object userData)
        {
            if (fsCmd.Success)
            {
                log.Debug("Successfully sent FS SEND_MESSAGE command");
            }
            else
            {
                log.Warn("Error sending FS SEND_MESSAGE command: '{0}'", fsCmd.Response);
            }
        }


        private string BuildWakeupMessage(TordalorImReceivedArgs e)
        {
            SipUriParser destAor = new SipUriParser(e.DestUri);
            destAor.Host = "xmpp." + destAor.Host;
            string to = destAor.UserAtHost;

            SipUriParser senderAor = new SipUriParser(e.SenderUri);
            string senderUri = senderAor.UserAtHost;

            WakeupMessage message = new WakeupMessage();
            message.From = senderUri;
            message.To = to;
            message.Type = "chat";
            message.Body = e.Text;

            return _xmlSerializer.SerializeToString(message, true, true);
        }

        /// <summary>
        /// Must be called to stop forwarding, because the constructor's subscription keeps this
        /// sender attached to UsersData.
        /// </summary>
        public void Terminate()
        {
            PresenceApi.UsersData.TordalorImReceived -= ImReceivedHandler;
        }
    }
}
