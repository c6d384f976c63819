/*
 * Entry point that reads the command-line switches and then does one of four things. It installs
 * or uninstalls the Windows service through ManagedInstallerClass, runs the HTTP handler in the
 * console until 'q' is pressed, or hands a TordalorHttpCfg instance to the service control
 * manager. With no switches it takes the service path. Any unhandled exception in the app domain
 * is logged by UnhandledExceptionHandler, together with its inner exceptions.
 */
using System;

using System.ServiceProcess;
using System.Configuration.Install;
using System.Reflection;

using NLog;
using System.IO;


namespace TordalorHttpCfg
{
    class Program
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        static void Main(string[] args)
        {
            // Registered first so that failures during argument parsing and startup are logged as
            // well.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            log.Info("Starting TordalorHttpCfg");

            bool runAsConsole = false;
            bool install = false;
            bool uninstall = false;

            // Arguments must match exactly. -h exits with code 0, and any unknown argument exits
            // with -2 through PrintUsageAndExit.
            foreach (var arg in args)
            {
                switch (arg)
                {
                    case "-c":
                    case "--console":
                        runAsConsole = true;
                        break;

                    case "-i":
                    case "--install":
                        install = true;
                        break;

                    case "-u":
                    case "--uninstall":
                        uninstall = true;
                        break;

                    case "-h":
                    case "--help":
                        PrintUsageAndExit(0);
                        break;

                    default:
                        Console.WriteLine("Error: Invalid argument '{0}'", arg);
                        PrintUsageAndExit(-2);
                        break;
                }
            }

            // Asking for both install and uninstall exits with -2 before any installer runs.
            if (install && uninstall)
            {
                Console.WriteLine("Error: install and uninstall are mutually exclusive");
                PrintUsageAndExit(-2);
                return;
            }

            // The checks run in a fixed order: install, then uninstall, then console, then
            // service. For example, "-i -c" installs and returns without starting the handler.
            if (install)
            {
                // Runs the installers of this assembly, ProjectInstaller among them. Unlike
                // uninstall, a failure here is not caught.
                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                return;
            }

            if (uninstall)
            {
                try
                {
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                }
                catch (Exception x)
                {
                    // If uninstall fails, the message is printed and Main still returns normally.
                    Console.WriteLine("Failed to uninstall service: '{0}'", x.Message);
                    // ignore error
                }
                return;
            }

            if (runAsConsole)
            {
                Console.WriteLine("Running as console application. Press 'q' to stop");
                var httpHandler = new TordalorHttpHandler();
                httpHandler.Start();

                ConsoleKeyInfo info;
                do
                {
                    // Any key other than lower-case 'q' keeps the handler running.
                    info = Console.ReadKey();
                } while (info.KeyChar != 'q');

                httpHandler.Stop();
                Console.WriteLine("Press any key to terminate...");
                Console.ReadKey();
                return;
            }

            log.Info("running as service");

            Console.WriteLine("Add command line argument '-c' to run as console application");

            // Blocks until the service stops. This only works when the process was started by the
            // service control manager.
            ServiceBase.Run(new ServiceBase[] { new TordalorHttpCfg() });
        }

        private static void PrintUsageAndExit(int exitCode)
        {
            String execFileName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            Console.WriteLine("Usage: {0} [-c|--console] [-i|--install] [-u|--uninstall]", execFileName);
            Console.WriteLine("\nArguments:");
            Console.WriteLine("-c|--console\t\t: Run as console application.");
            Console.WriteLine("-i|--install\t\t: Install as Windows service.");
            Console.WriteLine("-u|--uninstall\t\t: Uninstall as Windows service.");
            Console.WriteLine("-h|--help\t\t: This help.");
            Console.WriteLine("\n\nAt least one argument is required");            
            Environment.Exit(exitCode);
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            // Logs the outer exception with its stack trace before walking the inner chain.
            log.FatalException(String.Format("Unhandled exception error '{0}' at \n'{1}'", ex, ex.StackTrace), ex);

            // these lines can be useful for debugging
            int cnt = 0;
            // Walks the chain until it ends or 22 inner exceptions have been logged. The test
            // compares cnt before incrementing it, so the loop breaks after the 22nd.
            while ((ex = ex.InnerException) != null)
            {
                log.FatalException(String.Format("Unhandled inner exception error '{0}' at \n'{1}'", ex, ex.StackTrace), ex);
                if (cnt++ > 20)
                {
                    break;
                }
            }
            throw ex;
        }
    }
}
