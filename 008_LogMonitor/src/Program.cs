/*
 * Entry point that takes the log server URL and local UDP port from the command line, then blocks
 * in Logger.Run until the user stops monitoring. With no arguments it uses the local default URL
 * and port 11000. Two arguments are taken as URL and decimal port. A single -h, in any letter
 * case, prints help and usage, waits for a key and then runs with the defaults. Any other argument
 * count prints usage and exits after a key press.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LogMonitor
{
    class Program
    {
        /// <summary>
        /// File name without its directory, used in the usage lines.
        /// </summary>
        private static string thismodulefilenamestr =
            Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);


        private const string _versionTitle = "Ver. 1.01";

        /// <summary>
        /// Appears only as the example URL in the usage text. The program connects to the default
        /// URL or to the first argument.
        /// </summary>
        private const string _publisherHost = "http://203.0.113.10:5557/spsapi/";

        private const string _publisherHostDefault = "http://127.0.0.1:5557/spsapi/";

        private const int _udpPortDefault = 11000;


        private static void Main(string[] args)
        {
            Console.WriteLine("TORDALOR Log Monitor running {0}", _versionTitle);

            // No parameters
            if (args.Length == 0)
            {
                var logger = new Logger(_publisherHostDefault, _udpPortDefault);
                logger.Run();
            }
            // Two parameters - host and port
            else if (args.Length == 2)
            {
                string publisherHost = args[0];
                string udpPort = args[1];

                Console.WriteLine("Log_Server_Host:  {0}\n", publisherHost);
                Console.WriteLine("UDP_Local_Port :  {0}\n", udpPort);

                // Convert.ToInt32 with base 10 throws FormatException for a non-numeric port, and
                // nothing here catches it.
                var logger = new Logger(publisherHost, Convert.ToInt32(udpPort, 10));
                logger.Run();
            }
                // One prameter - Help request
            else if (args.Length == 1 && args[0].Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("---------------------------------------------------------------------------");
                Console.WriteLine("                   Welcome the Log Monitor ({0})", _versionTitle);
                Console.WriteLine("---------------------------------------------------------------------------");
                Console.WriteLine("Log Monitor registers itself as a target at TORDALOR Log Server.");
                Console.WriteLine("Log Server will send the UDP messages to specified UDP local port.");
                // The 4 and 60 minutes in this text match Logger's 240 000 ms renewal interval and
                // its one-hour confirmation interval.
                Console.WriteLine("Log Monitor types the messages and renews the registration every 4 minutes.");
                Console.WriteLine("After 60 minutes of logging you will asked, do you want to continue.");
                Console.WriteLine("Have a nice,");
                Console.WriteLine("              TORDALOR Team  Dana Sample & Lee Example (Aug 2011).");
                Console.WriteLine("---------------------------------------------------------------------------\n");
                TypeUsageExample();
                Console.Write("Press any key to continue with defauilt parameters...");
                Console.ReadKey();

                var logger = new Logger(_publisherHostDefault, _udpPortDefault);
                logger.Run();
            }
                // Other counts of parameters are illegal
            else
            {
                TypeUsageExample();
                Console.Write("Press any key to exit...");
                Console.ReadKey();
            }
        }


        /// <summary>
        /// Prints the three accepted command forms, followed by the example and the default URL and
        /// port.
        /// </summary>
        private static void TypeUsageExample()
        {
            Console.WriteLine("Usage 1:  {0}  -h\n", thismodulefilenamestr);
            Console.WriteLine("Usage 2:  {0}  {1}  {2}\n", thismodulefilenamestr, "Log_Server_Host", "UDP_Local_Port");
            Console.WriteLine("Example:  {0}  {1}  {2}\n", thismodulefilenamestr, _publisherHost, _udpPortDefault);
            Console.WriteLine("Usage 3:  {0}\n", thismodulefilenamestr);
            Console.WriteLine("Default:  {0}  {1}\n", _publisherHostDefault, _udpPortDefault);
        }
    }
}
