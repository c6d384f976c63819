/*
 * Runs the gateway as a Windows service: OnStart builds and starts an Ocs2Fs that carries the
 * service's name, and OnStop stops that same instance.
 */
using System;
using System.ServiceProcess;

namespace Tordalor
{
    partial class TordalorService : ServiceBase
    {
        private Ocs2Fs _ocs2Fs;

        public TordalorService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Relative paths used during startup then resolve next to the executable.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            _ocs2Fs = new Ocs2Fs();
            _ocs2Fs.ServiceName = this.ServiceName;
            _ocs2Fs.Start();
        }

        protected override void OnStop()
        {
            _ocs2Fs.Stop();
        }
    }
}
