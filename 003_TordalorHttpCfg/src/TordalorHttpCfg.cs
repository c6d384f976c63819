/*
 * Windows service wrapper that starts and stops a single TordalorHttpHandler, created in the
 * constructor, from OnStart and OnStop. Program passes an instance of it to ServiceBase.Run.
 */
using System.ServiceProcess;
using System.ComponentModel;

using NLog;


using HttpUtils;

namespace TordalorHttpCfg
{
    class TordalorHttpCfg : ServiceBase
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private TordalorHttpHandler _tordalorHttpHandler;

        private System.ComponentModel.IContainer components = null;

        public TordalorHttpCfg()
        {
            InitializeComponent();            

            // Built once per service object, so OnStart and OnStop always act on the same handler.
            _tordalorHttpHandler = new TordalorHttpHandler();
        }

        protected override void OnStart(string[] args)
        {
            // args holds the service start parameters from the service control manager, not
            // Program's command line.
            logger.Info("Service OnStart with {0} args: '{1}'", args.Length, args);
            _tordalorHttpHandler.Start();
        }

        protected override void OnStop()
        {
            logger.Info("Service OnStop");
            _tordalorHttpHandler.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "TordalorHttpCfg";
        }

        #endregion
    }
}
