using System;
using System.Windows.Forms;

namespace LyncTORDALORDialer
{
    /// <summary>
    /// The dialer's settings: the primary and secondary TORDALOR servers (host:port of the
    /// click-to-call URL) and auto answer. Window1 fills the boxes before ShowDialog; OK saves them.
    /// </summary>
    public partial class SettingFrm : Form
    {
        public SettingFrm()
        {
            InitializeComponent();
        }

        private void okBtn_Click(object sender, EventArgs e)
        {
            Properties.Settings.Default.TordalorUri = textBox1.Text.Trim();
            Properties.Settings.Default.TordalorUri2 = secondaryTbx.Text.Trim();
            Properties.Settings.Default.autoAnswer = autoAnswer.Checked;
            Properties.Settings.Default.Save();
            Close();
        }

        private void cancelBtn_Click(object sender, EventArgs e)
        {
            Close();
        }

        // Looks the servers up again through DNS (Window1.reloadSettings saves what it finds).
        private void dnsBtn_Click(object sender, EventArgs e)
        {
            Window1 dialer = System.Windows.Application.Current.MainWindow as Window1;
            if (dialer != null && dialer.reloadSettings())
            {
                textBox1.Text = Properties.Settings.Default.TordalorUri;
                secondaryTbx.Text = Properties.Settings.Default.TordalorUri2;
                autoAnswer.Checked = Properties.Settings.Default.autoAnswer;
            }
        }
    }
}
