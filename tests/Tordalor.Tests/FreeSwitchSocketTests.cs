using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using FreeSwitch;
using FreeSwitchSocket;
using Xunit;

// NLog's configuration is one per process: tests that replace it (NlogUtilsTests) must not run
// beside tests whose code logs (the socket manager logs from its own thread).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tordalor.Tests
{
    public class FreeSwitchSocketTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static FreeSwitchCommand Send(FreeSwitchSocketManager manager, string text)
        {
            var done = new ManualResetEvent(false);
            var cmd = new FreeSwitchCommand(text, (c, userData) => ((ManualResetEvent)userData).Set(), done);
            manager.SendCommand(cmd);
            Assert.True(done.WaitOne(5000), "no completion for " + text);
            return cmd;
        }

        static KeyValuePair<string, string> H(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        [Fact]
        public void ARegisterEventReachesItsHandlerWithItsHeaders()
        {
            int port = FreePort();
            var server = new EventSocketServer(port, "ClueCon");
            server.Start();
            var manager = new FreeSwitchSocketManager("localhost", port, "ClueCon");
            var received = new List<Dictionary<string, string>>();
            var subscribed = new ManualResetEvent(false);
            manager.RegisterForCustomFsEvent("sofia::register", p => { lock (received) received.Add(p); });
            manager.RegisterForFsEvent("PRESENCE_PROBE", p => { lock (received) received.Add(p); });
            manager.AddListenEvent("sofia::register", true);
            manager.AddListenEvent("PRESENCE_PROBE", false);
            manager.FreeSwitchSocketReadyHandler += (s, e) =>
            {
                manager.ListenToEvents();
                // replies come in order: once this one is in, so is the subscription's
                manager.SendCommand(new FreeSwitchCommand("api version\n\n", (c, u) => subscribed.Set(), null));
            };
            try
            {
                manager.Start();
                Assert.True(subscribed.WaitOne(5000));
                server.FireEvent(new List<KeyValuePair<string, string>> {
                    H("Event-Name", "CUSTOM"), H("Event-Subclass", "sofia::register"), H("from-user", "1001"),
                    H("contact", "\"1001\" <sip:1001@127.0.0.1:5062>"), H("expires", "3600") }, "body: not a header");
                server.FireEvent(new List<KeyValuePair<string, string>> { H("Event-Name", "PRESENCE_PROBE"), H("to", "1003@example.com") }, null);
                for (int i = 0; i < 50 && received.Count < 2; i++)
                    Thread.Sleep(100);

                Assert.Equal(2, received.Count);
                var register = received[0];
                Assert.Equal("sofia%3A%3Aregister", register["Event-Subclass"]);
                Assert.Equal("\"1001\" <sip:1001@127.0.0.1:5062>", HttpUtility.UrlDecode(register["contact"]));
                Assert.Equal("1001", register["from-user"]);
                Assert.False(register.ContainsKey("body"));
                double seconds = (FreeSwitchSocketParser.GetExpireTimeUtc(register["expires"]) - DateTime.UtcNow).TotalSeconds;
                Assert.InRange(seconds, 3590, 3600);
                Assert.Equal("1003%40example.com", received[1]["to"]);
            }
            finally
            {
                manager.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void CommandsAreCompletedByTheirOwnRepliesInOrder()
        {
            int port = FreePort();
            var server = new EventSocketServer(port, "ClueCon");
            server.Start();
            var manager = new FreeSwitchSocketManager("127.0.0.1", port, "ClueCon");
            var ready = new ManualResetEvent(false);
            manager.FreeSwitchSocketReadyHandler += (s, e) => ready.Set();
            try
            {
                manager.Start();
                Assert.True(ready.WaitOne(5000));
                var version = new FreeSwitchCommand("api version\n\n", null, null);
                var unknown = new FreeSwitchCommand("api nosuch\n\n", null, null);
                manager.SendCommand(version);
                manager.SendCommand(unknown);
                var mwi = Send(manager, "sendevent MESSAGE_WAITING\nMWI-Messages-Waiting: yes\nMWI-Message-Account: sip:1001@example.com\n\n");

                Assert.True(version.Success);
                Assert.Contains("stand-in", version.Response);
                Assert.False(unknown.Success);
                Assert.StartsWith("-ERR nosuch", unknown.Response);
                Assert.True(mwi.Success);
                Assert.StartsWith("+OK", mwi.Response);
            }
            finally
            {
                manager.Stop();
                server.Stop();
            }
        }

        [Fact]
        public void AReconnectRaisesTheReadyEventAgain()
        {
            int port = FreePort();
            var server = new EventSocketServer(port, "ClueCon");
            server.Start();
            var manager = new FreeSwitchSocketManager("127.0.0.1", port, "ClueCon");
            int readyCount = 0;
            manager.FreeSwitchSocketReadyHandler += (s, e) => Interlocked.Increment(ref readyCount);
            try
            {
                manager.Start();
                for (int i = 0; i < 50 && readyCount < 1; i++)
                    Thread.Sleep(100);
                Assert.Equal(1, readyCount);

                server.Stop();
                server = new EventSocketServer(port, "ClueCon");
                server.Start();
                for (int i = 0; i < 100 && readyCount < 2; i++)
                    Thread.Sleep(100);

                Assert.Equal(2, readyCount);
                Assert.True(Send(manager, "api version\n\n").Success);
            }
            finally
            {
                manager.Stop();
                server.Stop();
            }
        }

        /// <summary>
        /// Plays the switch's side of the login on an accepted connection: auth/request, the
        /// manager's auth command, then the given Reply-Text.
        /// </summary>
        static StreamReader Login(TcpClient switchSide, string replyText)
        {
            switchSide.ReceiveTimeout = 5000;
            var stream = switchSide.GetStream();
            var reader = new StreamReader(stream);
            byte[] hello = Encoding.ASCII.GetBytes("Content-Type: auth/request\n\n");
            stream.Write(hello, 0, hello.Length);
            Assert.Equal("auth ClueCon", reader.ReadLine());
            Assert.Equal("", reader.ReadLine());
            byte[] reply = Encoding.ASCII.GetBytes("Content-Type: command/reply\nReply-Text: " + replyText + "\n\n");
            stream.Write(reply, 0, reply.Length);
            return reader;
        }

        [Fact]
        public void ARefusedPasswordLeavesTheSocketUnreadyAndCommandsFail()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var manager = new FreeSwitchSocketManager("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "ClueCon");
            bool ready = false;
            manager.FreeSwitchSocketReadyHandler += (s, e) => ready = true;
            try
            {
                manager.Start();
                using (TcpClient switchSide = listener.AcceptTcpClient())
                {
                    StreamReader reader = Login(switchSide, "-ERR invalid");
                    // the manager hangs up without sending anything more
                    Assert.Null(reader.ReadLine());
                    Assert.False(ready);
                    var cmd = Send(manager, "api version\n\n");
                    Assert.False(cmd.Success);
                    Assert.Contains("not connected", cmd.Response);
                }
            }
            finally
            {
                manager.Stop();
                listener.Stop();
            }
        }

        [Fact]
        public void ACommandWhoseConnectionDropsIsReportedFailed()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var manager = new FreeSwitchSocketManager("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "ClueCon");
            var ready = new ManualResetEvent(false);
            manager.FreeSwitchSocketReadyHandler += (s, e) => ready.Set();
            try
            {
                manager.Start();
                using (TcpClient switchSide = listener.AcceptTcpClient())
                {
                    StreamReader reader = Login(switchSide, "+OK accepted");
                    Assert.True(ready.WaitOne(5000));

                    var done = new ManualResetEvent(false);
                    var cmd = new FreeSwitchCommand("api version\n\n", (c, u) => done.Set(), null);
                    manager.SendCommand(cmd);
                    Assert.Equal("api version", reader.ReadLine());
                    switchSide.Close();

                    Assert.True(done.WaitOne(5000));
                    Assert.False(cmd.Success);
                    Assert.Contains("connection lost", cmd.Response);
                }
            }
            finally
            {
                manager.Stop();
                listener.Stop();
            }
        }
    }
}
