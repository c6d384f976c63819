/*
 * Builds the diagnostics console command table. Each command name maps to an ApiReqHandler bound
 * to one shared TordalorDiagnosticsConsole instance, and a second table maps the same names to
 * usage text. Both dictionaries compare keys with OrdinalIgnoreCase, so "TLSPING" finds tlsPing.
 * The constructor fills both tables before the instance is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tordalor.HttpApi;
using NLog;

namespace Tordalor.Utils
{
    class InitMethodsDic
    {
        static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private Dictionary<string, HttpUtils.HttpHandler.ApiReqHandler> _methodDictConsole;
        private Dictionary<string, string> _helpDic;
        private TordalorDiagnosticsConsole _tordalorDiagnosticsConsole;
        public Dictionary<string, HttpUtils.HttpHandler.ApiReqHandler> MethodDictConsole
        {
            get { return _methodDictConsole; }
        }
        public Dictionary<string, string> HelpDictionary
        {
            get { return _helpDic; }
        }
        public TordalorDiagnosticsConsole TordalorDiagnosticsConsole
        {
            get { return _tordalorDiagnosticsConsole; }
        }

        /// <summary>
        /// The console must be created first, because InitMethodsDictionary binds handlers to its
        /// instance methods.
        /// </summary>
        public InitMethodsDic()
        {
            _tordalorDiagnosticsConsole = new TordalorDiagnosticsConsole();
            _methodDictConsole = new Dictionary<string, HttpUtils.HttpHandler.ApiReqHandler>(StringComparer.OrdinalIgnoreCase);
            // 20 is only the starting capacity; four entries are added below.
            _helpDic = new Dictionary<string, string>(20, StringComparer.OrdinalIgnoreCase);
            InitMethodsDictionary();
            InitHelpDictionary();
        }

        private void InitMethodsDictionary()
        {
            AddApiHandler("getDnsSrv", _tordalorDiagnosticsConsole.getDnsServicesTable);
            AddApiHandler("tlsPing", _tordalorDiagnosticsConsole.TlsPingHandler);
            AddApiHandler("getCertExpiration", _tordalorDiagnosticsConsole.GetCertificateExpirationHandler);
            AddApiHandler("testActivation", _tordalorDiagnosticsConsole.GetActivationHandler);
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException on a duplicate name, including one that differs
        /// only in case.
        /// </summary>
        private void AddApiHandler(string paramVal, HttpUtils.HttpHandler.ApiReqHandler cb)
        {
            _methodDictConsole.Add(paramVal, cb);
        }

        private void InitHelpDictionary()
        {
            // This dictionary stores the usage description of each console command.
            // usage: getDnsSrv [domain:<domainName>]
            // usage: tlsPing [domain:<domainName>] || [server:<serverName> && port:<port number>]
            // usage: getCertExpiration
            // usage:testActivation 

            _helpDic.Add("getDnsSrv", "\r\nUsage:  getDnsSrv [domain:<domainName>]\r\n\r\nHelp:   getDnsSrvreturns the DNS SRV result for the\r\n\t_sipinternaltls._tcp.<DOMAIN> service." + 
                                    "The default SIP domain is used if\r\n\tnot specified. This result is used by TORDALOR to locate its Lync servers.");

            // Each text begins with CRLF and uses tabs to indent, so it prints as a ready-made
            // console block.
            _helpDic.Add("tlsPing", "\r\nUsage:  tlsPing [domain:<domainName>] || [server:<serverName> && port:<port numb\ter>]\r\n\r\nHelp:   tlsPing tests a mutual TLS connection with each of the" +
                                    "its Lync servers\r\n\treturned from the DNS SRV query. The default SIP domain is used if not\r\n\tspecified. This test verifies the connection and certificates validity.\r\n\tIf you would like to test specific server type server address and port.\r\n\r\n\tNote: domain and server are mutually exclusion, meaning you can’t type \r\n\tboth domain and server. ");

            // Help keys need to match the handler names in InitMethodsDictionary for one command
            // name to find both its handler and its text.
            _helpDic.Add("getCertExpiration", "\r\nUsage:  getCertExpiration\r\n\r\nHelp:   getCertExpiration returns the certification expiration time.\r\n");

            _helpDic.Add("testActivation", "\r\nUsage: testActivation\r\n\r\nHelp:   testActivation attempts to initialize the tordalor auto provisioned\r\n\tapplication endpoint that was created at activation. \r\n");
        }
    }
}
