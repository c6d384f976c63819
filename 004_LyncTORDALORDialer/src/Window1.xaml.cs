/*
 * Reads a user id, Lync contact URIs and an optional direct-dial flag from the command line, and
 * asks a remote server to place the call by posting a form-encoded HTTP request. The primary
 * server setting is tried first and the secondary only if the first request throws. If either
 * setting is empty or equal to the default, the addresses are looked up through DNS names and HTTP
 * mapping pages and saved back to the application settings. When another copy of the same
 * executable is already running, a new launch writes its user id and contacts to a file in the
 * temp folder and kills itself. The running copy polls on a thread-pool thread until that file
 * appears, reads it on the UI thread, refreshes the window and starts polling again. Closing the
 * window only hides it, so that process stays alive to receive these handoffs.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Net;
using System.IO;
using System.Text;
using System.Windows.Controls;
using Microsoft.Lync.Model;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;
using Application = System.Windows.Application;
using System.Linq;
using System.Threading;
using System.Web;
using Microsoft.Lync.Model.Conversation;

#pragma warning disable 108

namespace LyncTORDALORDialer
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// checkEmptySettings treats a setting equal to this value as unset, and it is put in both
        /// server boxes of the settings dialog when the DNS lookup fails.
        /// </summary>
        public static string DEF_SIP_URI_SETTINGS = "<YOUR-TORDALOR-SERVER>:5555";
        /// <summary>
        /// This host name is only checked for resolvability; when it resolves, the name itself plus
        /// ":5555" becomes the primary server.
        /// </summary>
        static private string DEF_TORDALOR_DNS_NAME = "SPSSERVERCC";
        /// <summary>
        /// Host whose resolved name serves the single-server mapping page; tried only when
        /// DEF_TORDALOR_DNS_MULTI_SERVER does not resolve.
        /// </summary>
        static private string DEF_TORDALOR_DNS_HTTP_NAME = "SPSSERVERHTTP";
        /// <summary>
        /// Host tried first; its mapping page answers with up to two servers joined by
        /// DELIMITIER_SPSS.
        /// </summary>
        static private string DEF_TORDALOR_DNS_MULTI_SERVER = "SPSHTTP";
        /// <summary>
        /// Separator in the multi-server reply, e.g. "a##**##b" splits into primary "a" and
        /// secondary "b".
        /// </summary>
        static private string DELIMITIER_SPSS = "##**##";
        /// <summary>
        /// Appended by GetIp to any address that lacks its own port.
        /// </summary>
        private static string PORT = ":5555";
        /// <summary>
        /// Caption for the dial failure message boxes shown by the static Dial.
        /// </summary>
        private static String caption = "TORDALOR Message";

        /// <summary>
        /// Set from -userid at startup, then replaced by the first line of each handoff file.
        /// </summary>
        private string m_userId;
        private String m_directdial;
        /// <summary>
        /// Contact URIs; their count picks the layout in updateGUI, and element 0 is the target of
        /// every single-contact call.
        /// </summary>
        private List<string> m_contactList;

        /// <summary>
        /// Ends the conversation the dialer was launched from: with exactly one open conversation
        /// it is ended whatever its participants; otherwise, with one contact, the first inactive
        /// conversation that has that contact as a participant is ended. With several contacts and
        /// several conversations nothing is closed.
        /// </summary>
        void CloseCurConversationWindw()
        {
            try
            {           
                // get the list of open conversation       
                IList<Conversation> openList = LyncClient.GetClient().ConversationManager.Conversations;

                if (openList.Count == 1)
                {
                    openList[0].End();
                }
                else if (m_contactList.Count == 1)
                {
                    // close only conversation with the other user
                    foreach (Conversation conversation in openList)
                    {
                        // Only inactive conversations are considered, so a live call with the same
                        // contact keeps running.
                        if (conversation.State == ConversationState.Inactive)
                        {
                            foreach (Participant pt in conversation.Participants)
                            {
                                if (pt.Contact.Uri == m_contactList[0])
                                {
                                    conversation.End();
                                    // Returning here ends just the first matching conversation.
                                    return;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any Lync client failure ends the whole application after the message.
                ErrorMessage(ex.Message, "");
                Application.Current.Shutdown();
            }
        }

        public Window1()
        {
            try
            {
                // The bool result is not used; a missing contact list shows up as an empty list,
                // checked further down.
                Window1.GetParams(out m_userId, out m_contactList, out m_directdial);

                CloseCurConversationWindw();

                // Any non-empty -directdial value dials all contacts at once and quits without
                // ever showing the window.
                if (!String.IsNullOrEmpty(m_directdial))
                {
                    Dial(m_contactList, m_userId);
                    Application.Current.Shutdown();
                    return;
                }

                // Handoff to an already running copy: its contacts are written to the shared temp
                // file, which that copy is polling for.
                Process prior = Window1.PriorProcess();
                if (prior != null)
                {
                    string name = Window1.GetTempFilePathWithExtension();
                    // An existing file is a handoff not yet read, so it is left as it is rather
                    // than overwritten.
                    if (!File.Exists(name))
                    {
                        using (StreamWriter sw = File.CreateText(name))
                        {
                            // WriteLine plus "\r\n" puts a blank line after every entry; the
                            // reader skips blank lines, so the layout is user id first, then
                            // contacts.
                            sw.WriteLine(m_userId + "\r\n");
                            foreach (string item in m_contactList)
                            {
                                sw.WriteLine(item + "\r\n");
                            }
                            sw.Close();
                        }
                    }
                    Process me = Process.GetCurrentProcess();
                    // Kill ends this process at once, so the constructor never reaches the window
                    // setup below.
                    me.Kill();
                }

                if (m_contactList.Count == 0)
                {
                    Window1.ErrorMessage("You can run this application only from the Lync Client", "");        
                    Application.Current.Shutdown();
                }


                // Upgrade copies setting values saved by an earlier build of the application; the
                // flag makes this happen once.
                if (Properties.Settings.Default.UpdateRequired)
                {
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.UpdateRequired = false;
                }

                InitializeComponent();

                // Fills the window from the command-line contacts before the first handoff
                // arrives.
                updateGUI();

                // Starts the handoff loop: worker_doWork blocks until the file appears, then
                // worker_RunWorkerCompleted runs on the UI thread and queues the same work again,
                // so polling lasts as long as the process.
                ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object state)
                {
                    worker_doWork();      
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action( worker_RunWorkerCompleted));

                }));

            }
            catch (Exception e)
            {
                // Any failure while starting, including one from the Lync client or the settings,
                // is reported with this text and ends the application.
                Window1.ErrorMessage("Dialer does not support this contact type\r\n" + e.Message, "");                
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Deletes any leftover handoff file first, so the loop below waits for a new one and does
        /// not at once re-read the file just handled.
        /// </summary>
        private void worker_doWork()
        {
            string name = Window1.GetTempFilePathWithExtension();
            try
            {
                File.Delete(name);
            }
            catch
            {
                // A delete that throws, for example while another process holds the file open, is
                // taken as a sign to quit.
                Window1.ErrorMessage("Application is close", "");                
                Application.Current.Shutdown();
            }

            // Checks every 500 ms with no time limit; the thread stays in this loop until another
            // launch writes the file.
            do
            {
                Thread.Sleep(500);
            }
            while (!File.Exists(name));
        }

        /// <summary>
        /// Matches the WaitCallback signature, so the state object must be a contact URI string.
        /// </summary>
        private void dial_worker_doWork(object contact)
        {
            Dial((string)contact);
        }

        /// <summary>
        /// Layout by contact count: two or more use the group grid with the first two contacts on
        /// cards 2 and 3 and a third on card 4, with contacts beyond the third not shown; one
        /// contact uses the single card; zero changes nothing except hiding the dialing text.
        /// </summary>
        private void updateGUI()
        {
            // case of 1

            var userCard = contactCard1;
            dialing_txt.Visibility = System.Windows.Visibility.Hidden;

            if (m_contactList.Count > 1)
            {
                userCard.Visibility = System.Windows.Visibility.Hidden;
                group_grid.Visibility = System.Windows.Visibility.Visible;
                contactCard2.Visibility = System.Windows.Visibility.Visible;
                contactCard3.Visibility = System.Windows.Visibility.Visible;

                contactCard2.Source = m_contactList[0];
                contactCard3.Source = m_contactList[1];

                if (m_contactList.Count > 2)
                {
                    contactCard4.Source = m_contactList[2];
                    contactCard4.Visibility = System.Windows.Visibility.Visible;
                }

                phone_call.Visibility = System.Windows.Visibility.Hidden;
            }
            else if (m_contactList.Count == 1)
            {
                userCard.Visibility = System.Windows.Visibility.Visible;
                group_grid.Visibility = System.Windows.Visibility.Hidden;
                contactCard2.Visibility = System.Windows.Visibility.Hidden;
                contactCard3.Visibility = System.Windows.Visibility.Hidden;
                contactCard4.Visibility = System.Windows.Visibility.Hidden;

                // A "tel:" URI is a phone number, so the phone button is offered and the
                // background turns white; other URIs get light gray and no phone button.
                if (m_contactList[0].StartsWith("tel:")) 
                {
                    phone_call.Visibility = System.Windows.Visibility.Visible;

                    this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                }
                else
                {
                    phone_call.Visibility = System.Windows.Visibility.Hidden;

                    this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                }

                userCard.Source = m_contactList[0];
                OnApplyTemplate();

            }

        }

        /// <summary>
        /// Has the BackgroundWorker completion signature and only hides the window.
        /// </summary>
        private void dial_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Runs on the UI thread once the handoff file exists, and replaces the user id and contact
        /// list with the file's content.
        /// </summary>
        private void worker_RunWorkerCompleted()
        {
            string name = Window1.GetTempFilePathWithExtension();

            try
            {
                string[] data = File.ReadAllLines(name);
                m_contactList = new List<string>();

                // index counts every line, blank or not, so only the file's very first line can
                // become the user id; for lines "u", "", "c1", "" the user id is "u" and the
                // contacts are just "c1", while a blank first line leaves the user id unchanged
                // and sends every later line to the contacts.
                int index = 0;
                foreach (var item in data)
                {
                    if (item != null && item.Trim().Length > 0)
                    {
                        if (index == 0)
                        {
                            m_userId = item;
                        }
                        else
                        {
                            m_contactList.Add(item);
                        }
                    }
                    index++;
                }
                // update gui accordingly

                updateGUI();

                // The window may have been hidden after a call or by closing, so it is shown again
                // for the new contacts.
                if (this.Visibility == System.Windows.Visibility.Hidden)
                    Show();

                // Turning Topmost on and straight off again brings the window to the front without
                // keeping it above other windows.
                Topmost = true;
                Activate();
                Topmost = false;

                // Queues the next wait; worker_doWork deletes the file just read before it starts
                // polling.
                ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object state)
                {
                    worker_doWork();
                    Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(worker_RunWorkerCompleted));

                }));
            }
            catch
            {
                // A failure while reading the file or updating the window ends the application.
                Window1.ErrorMessage("Fail to open application", "");
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Static so the static GetParams and Dial can use it; the owner is a new NativeWindow with
        /// no handle created. Inside, caption refers to the parameter, not the field of the same
        /// name.
        /// </summary>
        static private void ErrorMessage(string text, string caption = "")
        {
            var owner = new System.Windows.Forms.NativeWindow();

            MessageBox.Show(
                owner,
                text,
                caption,
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }


        /// <summary>
        /// Dials the single "tel:" contact; the one-second hide runs as a separate work item, so
        /// the window usually hides while the request is still waiting for a reply that may take up
        /// to its ten-second timeout.
        /// </summary>
        private void Phone_Click(object sender, RoutedEventArgs e)
        {
            // check settings
            checkEmptySettings();

            dialing_txt.Visibility = System.Windows.Visibility.Visible;
            dialing_txt.Text = "Dialing to " + m_contactList[0] + "...";
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(dial_worker_doWork), m_contactList[0]);

            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object state)
            {
                Thread.Sleep(1000);

                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
                {
                    Hide();
                }));

            }));
        }
        
        /// <summary>
        /// Strips hyphens, spaces, parentheses and commas, e.g. "(12) 345-67" becomes "1234567";
        /// null or empty input comes back unchanged.
        /// </summary>
        private string cleanPhoneNumber(string phoneNumber)
        {
            if (String.IsNullOrEmpty(phoneNumber))
                return phoneNumber;

            return Regex.Replace(phoneNumber, "[- (),]", String.Empty);
        }

        /// <summary>
        /// The button's content is the number: shown as it is, then cleaned and sent as a "tel:"
        /// URI. Dial, the one-second pause and the hide run in order on one pool thread, so the
        /// window hides only after the dial returns.
        /// </summary>
        private void Number_Click(object sender, RoutedEventArgs e)
        {
            // check settings
            checkEmptySettings();

            // The cast assumes a button whose content is a string; other content throws.
            var button = (System.Windows.Controls.Button)sender;
            dialing_txt.Visibility = System.Windows.Visibility.Visible;
            dialing_txt.Text = "Dialing to " + button.Content + "...";
            string cleanedPhone = cleanPhoneNumber((string)button.Content);

            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object state)
            {
                dial_worker_doWork("tel:" + cleanedPhone);

                Thread.Sleep(1000);

                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
                {
                    Hide();
                }));

            }));
        }

        /// <summary>
        /// Lync call to the single contact; the window hides as soon as the dial returns, with no
        /// extra delay.
        /// </summary>
        private void Lync_Call(object sender, RoutedEventArgs e)
        {
            // check settings
            checkEmptySettings();

            dialing_txt.Visibility = System.Windows.Visibility.Visible;
            dialing_txt.Text = "Dialing to " + m_contactList[0] + "...";
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object state)
            {
                dial_worker_doWork(m_contactList[0]);
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
                {
                    Hide();
                }));
            }));
        }

        /// <summary>
        /// Runs on the UI thread, so the window does not respond until the request, any fallback to
        /// the second server and the one-second pause are all over.
        /// </summary>
        private void Group_Click(object sender, RoutedEventArgs e)
        {
            // check settings
            checkEmptySettings();

            Dial(m_contactList, m_userId);
            Thread.Sleep(1000);
            Hide();
        }

        /// <summary>
        /// The form gets the current settings; any saving is done by SettingFrm.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            SettingFrm setFrm = new SettingFrm();
            setFrm.textBox1.Text = Properties.Settings.Default.TordalorUri;

            setFrm.secondaryTbx.Text = Properties.Settings.Default.TordalorUri2;
            setFrm.autoAnswer.Checked = Properties.Settings.Default.autoAnswer;
            setFrm.ShowDialog();
        }

        /// <summary>
        /// Returns the name DNS reports for the host, or "" when the lookup fails. Callers keep it
        /// in variables named serverIP, but it is this host name that goes into the mapping URL.
        /// </summary>
        private string GetServerDNS(string hostString)
        {
            try
            {
                IPHostEntry addrs = Dns.GetHostEntry(hostString);

                if (addrs != null)
                {
                    return addrs.HostName;
                }
                return "";
            }
            catch
            {
                // cannot be resolved
                return "";
            }
        }

        /// <summary>
        /// Only whether the lookup succeeds matters; the addresses found are not used.
        /// </summary>
        private bool ResolveServerDNS(string hostString)
        {
            try
            {
                IPHostEntry addrs = Dns.GetHostEntry(hostString);
                return true;
            }
            catch
            {
                // cannot be resolved
                return false;
            }
        }

        /// <summary>
        /// Sends a GET with the current Windows logon credentials and returns the whole reply body.
        /// On any failure it shows a message and returns the literal "false", which callers compare
        /// against to tell a failure from an empty reply.
        /// </summary>
        private string getServers(string reqUri)
        {
            try
            {
                WebRequest req = WebRequest.Create(reqUri);
                req.Credentials = CredentialCache.DefaultCredentials;
                HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();

                Stream stream = rsp.GetResponseStream();
                StreamReader sr = new StreamReader(stream);

                string contactlist = sr.ReadToEnd();

                sr.Close();

                stream.Close();
                rsp.Close();
                return contactlist;
            }
            catch (Exception ex)
            {
                Window1.ErrorMessage("Failed to get the server/s from the DNS server.\r\n" + ex.Message, "");
                return "false";
            }
        }

        /// <summary>
        /// Mapping page that answers with a single server address for the user.
        /// </summary>
        private string getTORDALORServer(string serverIP, string user)
        {
            string reqUri = "http://" + serverIP + "/dialer/dialer_mapping.php?user=" + user;
            return getServers(reqUri);
        }

        /// <summary>
        /// Mapping page that answers with up to two servers joined by DELIMITIER_SPSS.
        /// </summary>
        private string getTORDALORServers(string serverIP, string user)
        {
            string reqUri = "http://" + serverIP + "/dialer/dialer_spss_mapping.php?user=" + user;
            return getServers(reqUri);
        }

        /// <summary>
        /// Three-step lookup: the multi-server host, then the single-server host, then the plain
        /// DNS name. It returns true once settings have been written, and false on a request
        /// failure, when nothing resolves, or when the multi-server host resolves but its page
        /// returns an empty body; the single-server host is not tried in that last case.
        /// </summary>
        private bool getServersByDNS()
        {
            // check for the servers DNS
            string serverIP = GetServerDNS(DEF_TORDALOR_DNS_MULTI_SERVER);
            if (serverIP.Length > 0)
            {
                string serversAddrs = getTORDALORServers(serverIP, m_userId);
                if (serversAddrs == "false")
                    return false;

                if (!string.IsNullOrEmpty(serversAddrs))
                {
                    // Example: "a##**##b:6000" gives primary "a:5555" and secondary "b:6000";
                    // "##**##b" has an empty first part, so "b:5555" is moved up to primary and
                    // the secondary is cleared.
                    string[] servers = serversAddrs.Split(new[] { DELIMITIER_SPSS }, StringSplitOptions.None);
                    string firstServer = servers[0];
                    string secondServer = servers.Length > 1 ? servers[1] : "";
                    if (!string.IsNullOrEmpty(firstServer))
                    {
                        Properties.Settings.Default.TordalorUri = GetIp(firstServer, PORT); // append :5555

                        if (!string.IsNullOrEmpty(secondServer))
                            Properties.Settings.Default.TordalorUri2 = GetIp(secondServer, PORT);
                        else
                            Properties.Settings.Default.TordalorUri2 = "";
                    }
                    else if (!string.IsNullOrEmpty(secondServer)) // there is no primary but there is secondary
                    {
                        Properties.Settings.Default.TordalorUri = GetIp(secondServer, PORT);
                        Properties.Settings.Default.TordalorUri2 = "";
                    }
                    else
                    {
                        Properties.Settings.Default.TordalorUri = "";
                        Properties.Settings.Default.TordalorUri2 = "";
                    }

                    // autoAnswer is only ever turned on here, never turned off.
                    if (!string.IsNullOrEmpty(firstServer) || !string.IsNullOrEmpty(secondServer))
                        Properties.Settings.Default.autoAnswer = true;

                    // Saving keeps the looked-up addresses, so later runs find the settings filled
                    // and skip this lookup.
                    Properties.Settings.Default.Save();

                    return true;
                }
            }
            else
            {
                // check for the DNS record
                serverIP = GetServerDNS(DEF_TORDALOR_DNS_HTTP_NAME);
                if (serverIP.Length > 0)
                {
                    string serverAddrs = getTORDALORServer(serverIP, m_userId);
                    if (serverAddrs == "false")
                        return false;

                    if (!string.IsNullOrEmpty(serverAddrs))
                    {
                        Properties.Settings.Default.TordalorUri = GetIp(serverAddrs, PORT); // append :5555
                        Properties.Settings.Default.TordalorUri2 = "";
                        Properties.Settings.Default.autoAnswer = true;
                        Properties.Settings.Default.Save();
                    }
                    else
                    {
                        // An empty reply clears both addresses but still returns true, so
                        // checkEmptySettings does not open the settings dialog afterwards.
                        Properties.Settings.Default.TordalorUri = "";
                        Properties.Settings.Default.TordalorUri2 = "";
                        Properties.Settings.Default.Save();
                    }

                    return true;
                }
                else
                {
                    // No reply HTTP server address from DNS
                    // So trying to resolve 1 DNS name

                    bool dnsServerResolved = ResolveServerDNS(DEF_TORDALOR_DNS_NAME);

                    // The last step stores the DNS name itself, leaving name resolution to the
                    // HTTP request in Dial.
                    if (dnsServerResolved == true) {
                        // use DNS to redirect. Add the :5555 and save it
                        Properties.Settings.Default.TordalorUri = DEF_TORDALOR_DNS_NAME + ":5555";
                        Properties.Settings.Default.TordalorUri2 = "";
                        Properties.Settings.Default.Save();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Public entry point to the same lookup, returning whether it wrote settings.
        /// </summary>
        public bool reloadSettings()
        {
            return getServersByDNS();
        }

        /// <summary>
        /// Runs before every dial. Only when both addresses are empty or the default does it try
        /// DNS, and only when that fails does it show the modal settings form, prefilled with the
        /// default and auto-answer checked. The dial then goes on with whatever settings exist once
        /// the form closes.
        /// </summary>
        private void checkEmptySettings()
        {
            string strTordalorUri = Properties.Settings.Default.TordalorUri;
            string strTordalorUri2 = Properties.Settings.Default.TordalorUri2;
            if (string.IsNullOrEmpty(strTordalorUri) || strTordalorUri == Window1.DEF_SIP_URI_SETTINGS)
            {
                if (string.IsNullOrEmpty(strTordalorUri2) || strTordalorUri2 == Window1.DEF_SIP_URI_SETTINGS)
                {
                    bool dnsResolved = getServersByDNS();

                    if (dnsResolved == false) { 
                        SettingFrm setFrm = new SettingFrm();
                        strTordalorUri = DEF_SIP_URI_SETTINGS;
                        setFrm.textBox1.Text = strTordalorUri;
                        
                        setFrm.secondaryTbx.Text = strTordalorUri;
                        setFrm.autoAnswer.Checked = true;
                        setFrm.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the port only when no non-empty part follows a colon: "host" gives "host:5555",
        /// "host:6000" is kept, and "host:" gives "host::5555".
        /// </summary>
        private string GetIp(string IP, string port)
        {
            string[] parts = IP.Split(new[] { ":" }, StringSplitOptions.None);
            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
            {
                return IP;
            }
            else
            {
                return IP + port; // insert the port
            }
        }

        /// <summary>
        /// Scans for -userid, -directdial and -contactid, each taking the next argument as its
        /// value, with a later occurrence replacing an earlier one. All out values are assigned
        /// before the scan, so the contact list is never null even when false is returned.
        /// </summary>
        static public bool GetParams(out string userId, out List<string> contactList, out string directdial)
        {
            userId = null;
            directdial = null;
            contactList = new List<string>();
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-userid" && i + 1 < args.Length)
                {
                    userId = args[i + 1];
                }
                else if (args[i] == "-directdial" && i + 1 < args.Length)
                {
                    directdial = args[i + 1];
                }
                else if (args[i] == "-contactid" && i + 1 < args.Length)
                {
                    // Lazy groups split one value into contacts, e.g. "Contacts=<sip:a>,<tel:123>"
                    // gives "sip:a" and "tel:123"; every repeated ",<...>" adds one capture.
                    Regex regEx = new Regex(@"^Contacts=<(?<CONTACTID>.+?)>(,<(?<MORECONTACTIDS>.+?)>)*$");
                    Match match = regEx.Match(args[i + 1]);
                    if (match.Success)
                    {
                        contactList.Add(match.Groups["CONTACTID"].Value);
                        if (match.Groups["MORECONTACTIDS"].Captures.Count > 0)
                        {
                            foreach (Capture c in match.Groups["MORECONTACTIDS"].Captures)
                            {
                                contactList.Add(c.ToString());
                            }
                        }
                    }
                    else
                    {
                        // A -contactid value in any other form stops the scan and returns false at
                        // once, with no message and any later flags unread.
                        return false;
                    }
                }
            }

            if (userId == null)
            {
                Window1.ErrorMessage("Error getting userid", "");
                return false;
            }
            if (contactList.Count == 0)
            {
                Window1.ErrorMessage("Error getting contact ID.\nPlease update Microsoft Office Communicator using Microsoft Update", "");
                return false;
            }
            return true;


        }

        /// <summary>
        /// An empty target returns false without a message; otherwise it dials that one contact
        /// with the current user id.
        /// </summary>
        public bool Dial(string dialto)
        {
            if (string.IsNullOrEmpty(dialto)) return false;

            return Dial(new List<string> { dialto }, m_userId);
        }



        /// <summary>
        /// Fixed name in the user's temp folder, so every copy of the dialer run by that user
        /// computes the same handoff path.
        /// </summary>
        static public string GetTempFilePathWithExtension()
        {
            var path = System.IO.Path.GetTempPath();
            string fileName = "thesource.txt";
            return System.IO.Path.Combine(path, fileName);
        }


        //
        // Is another process with the same name running? If yes, return it.
        //
        static public Process PriorProcess()
        {
            // Matches first by process name and then by full executable path, so a same-named
            // program in another folder is not treated as a prior copy; the first match is
            // returned.
            Process curr = Process.GetCurrentProcess();
            Process[] procs = Process.GetProcessesByName(curr.ProcessName);
            foreach (Process p in procs)
            {
                if ((p.Id != curr.Id) &&
                    (p.MainModule.FileName == curr.MainModule.FileName))
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Cancelling the close keeps the process and its polling thread alive; the application
        /// ends only through the Shutdown and Kill paths.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Requires a user id. More than one contact shows a warning, but the call is still posted.
        /// TordalorUri is tried first and TordalorUri2 only after an exception on the first. A non-OK reply
        /// shows its body, yet counts as done and returns true.
        /// </summary>
        static public bool Dial(List<string> dialto, string userId)
        {
            if (String.IsNullOrEmpty(userId))
            {
                Window1.ErrorMessage("Fail to get users properties!!", "");
                return false;
            }
            else
            {
                if (dialto.Count > 1)
                {
                    Window1.ErrorMessage("The TORDALOR server does not support desktop conversations.", "");
                }
                string strTordalorUri = Properties.Settings.Default.TordalorUri;
                string strTordalorUri2 = Properties.Settings.Default.TordalorUri2;

                string[] strUriArray = { strTordalorUri, strTordalorUri2 };
                for (int uriIdx = 0; uriIdx < 2; uriIdx++)
                {
                    string targetURIstr = strUriArray[uriIdx];

                    try
                    {
                        targetURIstr = "http://" + targetURIstr + "/tordalor-call/";


                        WebRequest req = WebRequest.Create(targetURIstr);
                        req.Method = "POST";

                        // Body example for user "a b" and contact "tel:12":
                        // "userid=a+b&contactid=tel%3a12&autoAnswer=false"; each contact adds its
                        // own contactid pair.
                        StringBuilder poststr = new StringBuilder(256);
                        poststr.Append("userid=");
                        poststr.Append(HttpUtility.UrlEncode(userId));

                        foreach (string s in dialto)
                        {
                            poststr.Append("&contactid=");
                            poststr.Append(HttpUtility.UrlEncode(s));
                        }

                        bool isAutoAnswer = Properties.Settings.Default.autoAnswer;
                        poststr.Append("&autoAnswer=");
                        if (isAutoAnswer)
                            poststr.Append("true");
                        else
                            poststr.Append("false");

                        byte[] postbytes = Encoding.UTF8.GetBytes(poststr.ToString());

                        req.ContentType = "application/x-www-form-urlencoded";
                        req.ContentLength = postbytes.Length;
                        // The timeout covers both getting the request stream and getting the
                        // response.
                        req.Timeout = 10000; // in milliseconds - 10 seconds

                        Stream backstream = req.GetRequestStream();
                        backstream.Write(postbytes, 0, postbytes.Length);
                        backstream.Close();

                        HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();

                        // GetResponse throws for error status codes, so those go to the catch and
                        // on to the second address; this branch sees only other replies that are
                        // not 200.
                        if (rsp.StatusCode != HttpStatusCode.OK)
                        {
                            Stream s = rsp.GetResponseStream();
                            StreamReader sr = new StreamReader(s);
                            string dialResult = sr.ReadToEnd();
                            Window1.ErrorMessage("Fail to dial, please check that the IPP is online.\r\nError: " + dialResult, caption);
                            sr.Close();
                            s.Close();
                        }
                        rsp.Close();

                    }
                    catch (Exception ex)
                    {
                        // A failure on the primary goes silently to the secondary; only a failure
                        // on the secondary is shown and returns false.
                        if (uriIdx == 1)
                        {
                            Window1.ErrorMessage("Fail to dial, please check that the IPP is online.\r\nError: " + ex.Message, caption);
                            return false;
                        }
                        else  // go for the second one.
                            continue;
                    }
                    // Reached after any reply without an exception, so the secondary is not tried
                    // once the primary has answered.
                    break; // got success, so exit loop
                }
                return true;
            }
        }

    }
}
