/*
 * Service installer found by ManagedInstallerClass through RunInstaller(true). Its designer part
 * registers an automatic-start service running as LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using NLog;
using System.ServiceProcess;

namespace TordalorHttpCfg
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
