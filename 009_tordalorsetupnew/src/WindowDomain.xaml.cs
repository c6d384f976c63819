/*
 * Dialog that collects the computer name, domain, account, password and DNS server, prefilled from
 * the current machine. On Run it sets DNS if needed, checks the credentials, joins the domain and
 * renames the computer through ShellUtil. isOK becomes true, and the window closes, only when
 * every step succeeds; after any failure the window stays open so the user can correct the input.
 */
using System.Windows;
using System.Net.NetworkInformation;

namespace tordalor_setup_new
{
    /// <summary>
    /// Interaction logic for WindowDomain.xaml
    /// </summary>
    public partial class WindowDomain : Window
    {
        /// <summary>
        /// Read by the opener after the dialog closes to learn whether all the steps succeeded.
        /// </summary>
        public bool isOK;
        public WindowDomain()
        {
            InitializeComponent();
            isOK = false;
            IPGlobalProperties report = IPGlobalProperties.GetIPGlobalProperties();
            textMachine.Text = report.HostName;
            textBoxAccount.Text = System.Environment.UserName;
            textBoxDomain.Text =  report.DomainName;
            textBoxDNS.Text = ShellUtil.GetDnsAdress();
            
        }

        private void buttonRun_Click(object sender, RoutedEventArgs e)
        {
            string newMachinName = textMachine.Text;
            string domainName = textBoxDomain.Text;
            string acountName = textBoxAccount.Text;
            string accountPass = textBoxPassword.Password;
            string DNS_IP = textBoxDNS.Text;
            bool OK;
            string err = "";

            // DNS text of two characters or fewer is treated as blank and left alone, and an
            // address equal to the current DNS server is not rewritten.
            if (DNS_IP.Length > 2)
            {
                string Current_DNS_IP = ShellUtil.GetDnsAdress();
                if (Current_DNS_IP != DNS_IP)
                {
                    OK = ShellUtil.set_dns_server(DNS_IP);
                    if (!OK)
                        return;
                }
            }

            

            // The wait cursor is set around each blocking call; the steps run on the UI thread, so
            // the window does not respond until each one returns.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait; 
            OK = ShellUtil.Domain_Authentication( domainName,  acountName ,  accountPass, ref err);
            System.Windows.Input.Mouse.OverrideCursor = null; 
            if (!OK)
            {
                MessageBox.Show(string.Format("Domain Authentication Failed \n{0}",err), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait; 
            // Join comes after authentication, and rename after join, all with the same account; a
            // failed step returns at once, since ShellUtil has already shown its message.
            OK = ShellUtil.JoinDomain(domainName, acountName, accountPass );
            System.Windows.Input.Mouse.OverrideCursor = null; 
            if (!OK)
                return;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait; 
            OK = ShellUtil.rename_machine( acountName,  accountPass ,newMachinName);
            System.Windows.Input.Mouse.OverrideCursor = null; 
            if (!OK)
                return;

            isOK = true;
            this.Close();


        }

       
    }
}
