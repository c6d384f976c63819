using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using OutlookTORDALORDialer;
using Xunit;
using Settings = OutlookTORDALORDialer.Properties.Settings;

namespace OutlookTORDALORDialer.Tests
{
    public class ContextMenuAddinTests
    {
        const string Tag = "http://schemas.microsoft.com/mapi/proptag/";
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "outlook-dialer-" + Guid.NewGuid().ToString("N"));
        static readonly ApplicationClass Outlook = new ApplicationClass();

        static ContextMenuAddinTests()
        {
            Directory.CreateDirectory(Dir);
            // Without a display MessageBox.Show throws instead of waiting for a click: a failure
            // path that shows a message surfaces as that exception.
            Environment.SetEnvironmentVariable("DISPLAY", null);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));

            NameSpace session = Outlook.Session;
            session.CurrentUser = new Recipient { AddressEntry = new AddressEntry("me", "me@example.com",
                new ExchangeUser { Name = "Me", PrimarySmtpAddress = "me@example.com" }) };
            var jane = new AddressEntry("jane", "jane@example.com", new ExchangeUser { Name = "Doe, Jane",
                PrimarySmtpAddress = "jane@example.com", BusinessTelephoneNumber = "+1 (555) 123-4567", MobileTelephoneNumber = "555-0100" });
            jane.PropertyAccessor.SetProperty(Tag + "0x3A1B001E", "555-0101");
            jane.PropertyAccessor.SetProperty(Tag + "0x3A09001E", "555-0102");
            jane.PropertyAccessor.SetProperty(Tag + "0x3A2F001E", "555-0103");
            jane.PropertyAccessor.SetProperty(Tag + "0x3A1F001E", "555-0104");
            session.AddressEntries.Add(jane);
            session.GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items.Add(new ContactItem {
                Email1Address = "o'neil@example.org", LastFirstAndSuffix = "O'Neil, Pat", HomeTelephoneNumber = "555-0200", OtherTelephoneNumber = "555-0201" });
        }

        static ContextMenuAddin Start()
        {
            return (ContextMenuAddin)new ThisAddIn(Outlook).CreateRibbonExtensibilityObject();
        }

        static RibbonControl Card(string id, string address, MsoContactCardAddressType type)
        {
            return new RibbonControl { Id = id, Context = new ContactCard { Address = address, AddressType = type, Application = Outlook } };
        }

        static RibbonControl JaneCard(string id)
        {
            return Card(id, "jane", MsoContactCardAddressType.msoExchangeUserAddress);
        }

        /// <summary>Click-to-call listener on a free loopback port; TordalorUri points at it.</summary>
        sealed class Server : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly BlockingCollection<string> Bodies = new BlockingCollection<string>();

            public Server(HttpStatusCode status)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                string host = "127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                listener.Prefixes.Add("http://" + host + "/tordalor-call/");
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = listener.GetContext();
                            using (var reader = new StreamReader(c.Request.InputStream))
                                Bodies.Add(reader.ReadToEnd());
                            c.Response.StatusCode = (int)status;
                            c.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
                Settings.Default.TordalorUri = host;
                Settings.Default.Lastdial = "";
            }

            public void Dispose() { listener.Close(); }
        }

        static void AssertMessageBoxShown(Action action)
        {
            Exception e = Record.Exception(action);
            Assert.NotNull(e);
            Assert.Contains("MessageBox.Show", e.ToString());
        }

        [Fact]
        public void CardMenuListsExchangeNumbersOrTheContactsFolderNumbers()
        {
            string exchange = Start().GetContent(JaneCard("TordalorCall"));
            foreach (string label in new[] { "Doe, Jane", "Work +1 (555) 123-4567", "Work(2) 555-0101", "Mobile 555-0100",
                "Home 555-0102", "Home(2) 555-0103", "Other 555-0104" })
                Assert.Contains("label=\"" + label + "\"", exchange);

            string contact = Start().GetContent(Card("TordalorCall", "O'NEIL@example.org", MsoContactCardAddressType.msoSmtpAddress));
            Assert.Contains("label=\"O'Neil, Pat\"", contact);
            Assert.Contains("label=\"Home 555-0200\"", contact);
            Assert.Contains("label=\"Other 555-0201\"", contact);
            Assert.DoesNotContain("Mobile", contact);

            string unknown = Start().GetContent(Card("TordalorCall", "nobody@example.net", MsoContactCardAddressType.msoSmtpAddress));
            Assert.Contains("label=\"nobody@example.net\" onAction=\"onLyncCall\"", unknown);
            Assert.DoesNotContain("Number", unknown);
        }

        [Fact]
        public void CallPostsToTheServerAndIsRedialedFromRecentCallsUntilCleared()
        {
            using (var server = new Server(HttpStatusCode.OK))
            {
                ContextMenuAddin addin = Start();
                addin.GetContent(JaneCard("TordalorCall"));
                addin.onLyncCall(JaneCard("BusinessTelephoneNumber"));
                const string body = "userid=sip%3Ame%40example.com&contactid=tel%3A%2B15551234567";
                Assert.Equal(body, server.Bodies.Take());
                Assert.Equal("B^Doe, Jane^+15551234567#,#", Settings.Default.Lastdial);

                string recent = addin.GetLastContent(new RibbonControl { Id = "TordalorLastCalls" });
                Assert.Contains("<button tag=\"tel:+15551234567\" id=\"CallButton0\" label=\" Doe, Jane +15551234567\" onAction=\"onCallLastDial\"", recent);
                addin.onCallLastDial(new RibbonControl { Id = "CallButton0", Tag = "tel:+15551234567" });
                Assert.Equal(body, server.Bodies.Take());

                addin.onClear(new RibbonControl { Id = "ClearButton" });
                Assert.Contains("No calls", addin.GetLastContent(new RibbonControl { Id = "TordalorLastCalls" }));
            }
        }

        [Fact]
        public void RecentCallsKeepTheNewestEightOnce()
        {
            Settings.Default.Lastdial = "";
            ContextMenuAddin addin = Start();
            for (int i = 1; i <= 9; i++)
                addin.updateLastDial("M^Caller " + i + "^55500" + i);
            addin.updateLastDial("M^Caller 5^555005");
            string recent = addin.GetLastContent(new RibbonControl { Id = "TordalorLastCalls" });
            Assert.Contains("id=\"CallButton0\" label=\" Caller 5 555005\"", recent);
            Assert.Contains("id=\"CallButton7\" label=\" Caller 2 555002\"", recent);
            Assert.DoesNotContain("CallButton8", recent);
            Assert.DoesNotContain("Caller 1 ", recent);
        }

        [Fact]
        public void DialRefusesMoreThanOneTargetWithoutPosting()
        {
            using (var server = new Server(HttpStatusCode.OK))
            {
                AssertMessageBoxShown(() => ContextMenuAddin.Dial(new List<string> { "tel:1", "tel:2" }, "sip:me@example.com"));
                Assert.Empty(server.Bodies);
            }
        }

        [Fact]
        public void ServerErrorTakesTheFailurePathAndRecordsNoCall()
        {
            using (var server = new Server(HttpStatusCode.InternalServerError))
            {
                ContextMenuAddin addin = Start();
                addin.GetContent(JaneCard("TordalorCall"));
                AssertMessageBoxShown(() => addin.onLyncCall(JaneCard("MobileTelephoneNumber")));
                Assert.Equal("userid=sip%3Ame%40example.com&contactid=tel%3A5550100", server.Bodies.Take());
                Assert.Equal("", Settings.Default.Lastdial);
            }
        }

        [Fact]
        public void OpenDialerStartsTheLyncDialerWithTheUserAndTheCardsContact()
        {
            string output = Path.Combine(Dir, "dialer.txt");
            string dialer = Path.Combine(Dir, "dialer.sh");
            File.WriteAllText(dialer, "#!/bin/sh\necho \"$@\" > '" + output + "'\n");
            Process.Start("chmod", "+x " + dialer).WaitForExit();
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Communicator\SessionManager\Apps\{1F9F07C6-7E0B-462B-AAD7-98C6DBEA8F69}",
                "ApplicationInstallPath", dialer);
            // The dialer opens only while the Lync client (process "communicator") runs.
            string communicator = Path.Combine(Dir, "communicator");
            File.Copy("/bin/sleep", communicator);
            Process lync = Process.Start(communicator, "60");
            try
            {
                Settings.Default.TordalorUri = "127.0.0.1:5555";
                Start().onOpenDialer(JaneCard("TordalorDialer"));
                for (int i = 0; i < 50 && !File.Exists(output); i++)
                    Thread.Sleep(100);
                Assert.Equal("-userid sip:me@example.com -contactid Contacts=<sip:jane@example.com>", File.ReadAllText(output).Trim());
            }
            finally
            {
                lync.Kill();
            }
        }
    }
}
