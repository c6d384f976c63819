/*
 * Runs one diagnostics test from the command line and prints its result to the console. The first
 * argument is not read here. The second names the test, and the later ones are name:value
 * parameters, or -help/-h in third place. The parameters are turned into a query string and parsed
 * into the name/value collection that an HTTP API handler takes. The handler is found by test name
 * in an InitMethodsDic, the app endpoint is prepared, and the handler's Response is printed by
 * PrintResult. MethodHelpDesc holds the help texts shown for -help.
 */
using Tordalor.Utils.ConsoleTableBuilder;
using HttpUtils;
using NlogUtils;
using NLog;
using Tordalor.HttpApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Diagnostics;
using System.Reflection;

namespace Tordalor.Utils
{
    class CMDiagnostics
    {
        #region Members
        /// <summary>
        /// Command line arguments as received: index 1 is the test name, and index 2 onward are
        /// parameters.
        /// </summary>
        private string[] _args;
        #endregion Members

        #region "C'tor"
        public CMDiagnostics(string[] args)
        {
            _args = args;
        }
        #endregion C'tor

        #region Public Methods
        /// <summary>
        /// This function generate the Diagnostics service tests and begin the tests according to
        /// user input.
        /// </summary>
        public void BeginConsoleDiagnostics()
        {
           // Make sure we don’t write to log in diagnostics run
           NlogUtils.NlogUtils.DisableLogLevel(LogLevel.Info, "(console)");
           NlogUtils.NlogUtils.DisableLogLevel(LogLevel.Debug, "(console)");

            // Supplies the handler table, the help table and the diagnostics console object used
            // below.
            InitMethodsDic initMethodsConsole = new InitMethodsDic();

            StringBuilder queryString = new StringBuilder(100);
            if (_args.Length > 2)
            {
                // Help is recognized only as the third argument; -help in a later position is
                // treated as a parameter and fails the colon check below.
                if (_args[2].Equals("-help") || _args[2].Equals("-h"))
                {
                    PrintHelpTests(initMethodsConsole);
                    return;
                }
                queryString.Append("?method=" + _args[1]);

                for (int i = 2; i < _args.Length; i++)
                {
                    string tmp = _args[i];
                    // A single parameter without a colon stops the whole run before any handler is
                    // called.
                    if (!tmp.Contains(":"))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("\r\nInvalid parameter format, should be of format 'paramName1:paramValue1 paramName2:paramValue2'");
                        Console.ResetColor();
                        return;
                    }

                    // Every colon becomes an equals sign. For test tlsPing with "server:host
                    // port:5061", the query becomes "?method=tlsPing&server=host&port=5061".
                    tmp = tmp.Replace(':', '=');
                    queryString.Append("&" + tmp);
                }
            }
            else if (_args.Length.Equals(2))
            {
               // With only a test name, the query holds just the method entry.
               queryString.Append("?method=" + _args[1]);
            }
            else if (_args.Length.Equals(1))
            {
               // With no test name, the available tests are listed and nothing runs.
               PrintTestsList(initMethodsConsole);
               return;
            }
            // ParseQueryString skips the leading "?" and decodes with UTF-8, so the handler
            // receives the method entry plus one entry per parameter.
            var query = HttpUtility.ParseQueryString(queryString.ToString(), Encoding.UTF8);

            HttpHandler.ApiReqHandler handler;
            // An unknown test name is reported and nothing else runs, not even the endpoint setup.
            if (!initMethodsConsole.MethodDictConsole.TryGetValue(_args[1], out handler))
            {
                Console.WriteLine(string.Format("\r\nNo handler for method='{0}'", _args[1]));
                return;
            }

            // Prepared only after the handler is found and before it runs; this call is outside
            // the try, so its exceptions are not turned into the error message below.
            initMethodsConsole.TordalorDiagnosticsConsole.GetAppEndpoint4Console();

            try
            {
                // Exceptions from the handler are reduced to their message. PrintResult catches
                // its own exceptions.
                var resp = handler(query);
                PrintResult(resp);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error occured. more details: {0}", ex.Message);
            }
        }
        #endregion Public Methods

        /// <summary>
        /// This function print the result after success test is done.
        /// </summary>
        /// <param name="rsp"></param>
        private void PrintResult(Response rsp)
        {
            try
            {
                // A null Error counts as success; the cast to TordalorResponse can throw, and that
                // is caught at the end of this method.
                if (rsp.Error == null)
                {
                    // Assumes a successful response is a TordalorResponse. An InvalidCastException
                    // is caught below.
                    TordalorResponse tordalorRspMsg = (TordalorResponse)rsp;
                    // Reflection walks the public instance fields and prints only the first one
                    // that is non-null and not named status or error, ignoring case. With fields
                    // Status, Error and Result all set, Result is printed through its ToString.
                    FieldInfo[] fieldInfos = tordalorRspMsg.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
                    string fName;
                    object currField = null;
                    for (int i = 0; i < fieldInfos.Length; i++)
                    {
                        fName = fieldInfos[i].Name;
                        currField = fieldInfos[i].GetValue(tordalorRspMsg);

                        if ((currField != null) && (string.Compare("status", fName,true) != 0) && (string.Compare("error", fName,true) != 0))
                        {
                            var result = currField.ToString();

                            Console.WriteLine("\r\nThe result is:\r\n");
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine(result);
                            Console.ResetColor();

                            break;
                        }
                    }
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    // Failure shows the error's message and code instead of any result field.
                    Console.WriteLine("Error message:'{0}', Error code:'{1}'", rsp.Error.Message, rsp.Error.Code);
                    Console.ResetColor();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error handling. more details: '{0}'", ex.Message);
            }
        }
        
        /// <summary>
        /// This function print help instructions for various diagnostics tests.
        /// </summary>
        /// <param name="initMethodsConsole"></param>
        private void PrintHelpTests(InitMethodsDic initMethodsConsole)
        {
            string help;
            // The help text is looked up by the same test name as the handler; an unknown name is
            // printed in red.
            if (!initMethodsConsole.HelpDictionary.TryGetValue(_args[1], out help))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"\r\nUnknown test name '{_args[1]}'");
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine(help);
            }
            Console.ResetColor();
        }

        /// <summary>
        /// This function print all the possible diagnostics tests.
        /// </summary>
        private void PrintTestsList(InitMethodsDic initMethodsConsole)
        {
            // A one-column table of header rows followed by one row per handler key, so the list
            // shows exactly the tests that can be run.
            var builder = new TableBuilder();

            builder.AddRow(new object[] { "\r\n" });
            builder.AddRow(new object[] { "List of available tests" });
            builder.AddRow(new object[] { "-----------------------" });
            foreach (var method in initMethodsConsole.MethodDictConsole.Keys)
            {
                builder.AddRow(new object[] { method });
            }

            var output = builder.Output();

            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(output);
            Console.WriteLine("\r\nFor running test please type: -diag 'testName'");
            Console.WriteLine("\r\nFor extended test help please type: -diag 'testName' -help");
            Console.ResetColor();
        }
    }

    /// <summary>
    /// This class holds all the diagnostics help description
    /// </summary>
    class MethodHelpDesc
    {
        #region Get DNS Services Help Desc
        /// <summary>
        /// Help texts are verbatim strings, printed as written, including their tabs and line
        /// breaks.
        /// </summary>
        public const string GetDnsServicesHelp = @"
Usage:  getDnsSrv [domain:<domainName>]

Help:   getDnsSrvreturns the DNS SRV result for the
	_sipinternaltls._tcp.<DOMAIN> service.The default SIP domain is used if
	not specified. This result is used by TORDALOR to locate its Lync servers.";

        #endregion Get DNS Services Help Desc

        #region Get TlsPingingHelpDesc
        public const string TlsPingHelp = @"
Usage:  tlsPing [domain:<domainName>] || [server:<serverName> && port:<port numb	er>]

Help:   tlsPing tests a mutual TLS connection with each of theits Lync servers
	returned from the DNS SRV query. The default SIP domain is used if not
	specified. This test verifies the connection and certificates validity.
	If you would like to test specific server type server address and port.

	Note: domain and server are mutually exclusion, meaning you can’t type 
	both domain and server. ";
        #endregion Get TlsPingingHelpDesc

        #region Get Expiration Date Help Desc
        public const string GetExpirationDateHelp = @"
Usage:  getCertExpiration

Help:   getCertExpiration returns the certification expiration time.
";
        #endregion Get Expiration Date Help Desc

        #region Get Activation state Help Desc
        public const string GetActivationState = @"
Usage: testActivation

Help:   testActivation attempts to initialize the tordalor auto provisioned
	application endpoint that was created at activation. 
";
        #endregion Get Activation state Help Desc
    }
}
