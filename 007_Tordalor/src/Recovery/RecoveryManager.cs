/*
 * Builds, for one user, the ordered list of registrar host and port pairs to try. The order is a
 * configured preferred server, registrars saved in the recovery database, a default server from
 * configuration, then DNS SRV results for the user's domain, with the pair that was just tried
 * moved to the end and duplicates dropped. RecoveryManager owns the database, the caching SRV
 * client built over it and a TimerWheel. Init must run before any lookup, and Terminate disposes
 * the wheel and closes the database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ARSoft.Tools.Net.Dns;
using Microsoft.Rtc.Signaling;
using Tordalor;

namespace Tordalor.Recovery
{
    public class HostPortEntry
    {
        public string Host { get; private set; }
        public Int32 Port { get; private set; }

        /// <summary>
        /// Built fresh from configuration on each access, always with port 5061. A missing
        /// lyncServer yields an empty host rather than null, so the host comparisons in
        /// HostPortExists do not fail on it.
        /// </summary>
        public static HostPortEntry Default
        {
            get
            {
                string host = AppConfig.Instance.OcsEndpointConfig.lyncServer;
                if (string.IsNullOrEmpty(host))
                {
                    return new HostPortEntry(string.Empty, 5061);
                }
                return new HostPortEntry(host, 5061);
            }
        }

        public HostPortEntry(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public override string ToString()
        {
            return string.Format(@"{0}:{1}", Host, Port);
        }
    }

    public class RecoveryManager
    {
        private RecoveryDb _recoveryDb;
        private CachedDnsSrvClient _cachedDnsSrvClient;
        public RecoveryDb RecoveryDb { get { return _recoveryDb; } }
        
        public TimerWheel TimerWheel { get; private set; }
        public bool IsTerminating { get; private set; }

        private List<SignalingHeader> _registerCustHeaders;
        public IEnumerable<SignalingHeader> RegisterCustHeaders { get { return _registerCustHeaders; } }

        public RecoveryManager()
        {
        }

        /// <summary>
        /// Creating RecoveryDb can throw from its constructor; the SRV client then shares that
        /// database, and the REGISTER custom headers are parsed from configuration.
        /// </summary>
        public void Init()
        {
            _recoveryDb = new RecoveryDb();
            _cachedDnsSrvClient = new CachedDnsSrvClient(_recoveryDb);

            TimerWheel = new TimerWheel();

            IsTerminating = false;

            TordalorCustomHeader tordalorRegisterCustomHeader = new TordalorCustomHeader(AppConfig.Instance.GeneralConfig.regMsgCustHeaderToLync);
            _registerCustHeaders = tordalorRegisterCustomHeader.GetCustomHeaders();
        }

        /// <summary>
        /// Sets IsTerminating before teardown. The wheel reference is cleared, while the database
        /// reference is kept.
        /// </summary>
        public void Terminate()
        {
            IsTerminating = true;

            if (TimerWheel != null)
            {
                TimerWheel.Dispose();
                TimerWheel = null;
            }

            if (_recoveryDb != null)
            {
                _recoveryDb.Terminate();
            }
        }

        /// <summary>
        /// Example: preferred a, last tried b:5061, database holding b:5061 and c:5060,
        /// forceDnsSrvQuery off, default d. The result is a:5061, c:5060, d:5061, then new SRV
        /// targets, then b:5061.
        /// </summary>
        public HostPortEntry[] GetUserSortedRegistrars(string user, string preferredServer, string lastServer, int lastPort)
        {
            List<HostPortEntry> list = new List<HostPortEntry>();

            // add preferred server if present in config and not currently tried
            bool useOnlyDnsSrv = AppConfig.Instance.GeneralConfig.forceDnsSrvQuery;
            if (string.IsNullOrEmpty(preferredServer))
            {
                if (useOnlyDnsSrv)
                {
                    // always add the default reg server first (in case DNS SRV is not working)
                    list.Add(HostPortEntry.Default);
                }
            }
            else if (string.IsNullOrEmpty(lastServer) || (preferredServer != lastServer) || (5061 != lastPort))
            {
                list.Add(new HostPortEntry(preferredServer, 5061));
            }

            // add previously successfull registrars from the Recovery DB
            IEnumerable<RecoveryDbRegistrarEntry> dbRegistrars = _recoveryDb.GetUserRegistrars(user);
            if (dbRegistrars != null)
            {
                foreach (RecoveryDbRegistrarEntry registrar in dbRegistrars)
                {
                    // The last tried pair is skipped by an exact, case-sensitive host comparison,
                    // while duplicates are found ignoring case.
                    if (string.IsNullOrEmpty(lastServer) || (registrar.Host != lastServer) || (registrar.Port != lastPort))
                    {
                        if (!HostPortExists(list, registrar.Host, registrar.Port))
                        {
                            list.Add(new HostPortEntry(registrar.Host, registrar.Port));
                        }
                    }
                }
            }

            // now get DNS SRVs
            // always add the default reg server first (in case DNS SRV is not working)
            if (!useOnlyDnsSrv)
            {
                if (!HostPortExists(list, HostPortEntry.Default.Host, HostPortEntry.Default.Port))
                {
                    list.Add(HostPortEntry.Default);
                }
            }

            SipUriParser userAum;
            // Only a user that parses as a SIP URI gets a DNS SRV lookup, on its host part; a null
            // result adds nothing.
            if (SipUriParser.TryParse(user, out userAum))
            {
                IEnumerable<SrvRecord> dnsSrvResult = _cachedDnsSrvClient.ResolveAndSortDnsSrv(userAum.Host);
                if (dnsSrvResult != null)
                {
                    foreach (SrvRecord srvRecord in dnsSrvResult)
                    {
                        if (string.IsNullOrEmpty(lastServer) || (srvRecord.Target != lastServer) || (srvRecord.Port != lastPort))
                        {
                            if (!HostPortExists(list, srvRecord.Target, srvRecord.Port))
                            {
                                list.Add(new HostPortEntry(srvRecord.Target, srvRecord.Port));
                            }
                        }
                    }
                }
            }

            // put the last unsuccessful server last
            if (!string.IsNullOrEmpty(lastServer) && !HostPortExists(list, lastServer, lastPort))
            {
                // Added only when no earlier entry already matches it ignoring case, so it appears
                // at most once.
                list.Add(new HostPortEntry(lastServer, lastPort));
            }

            return list.ToArray();
        }

        /// <summary>
        /// Matches the host ignoring case and the port exactly; host must not be null.
        /// </summary>
        private static bool HostPortExists(IEnumerable<HostPortEntry> registrars, string host, int port)
        {
            foreach (HostPortEntry registrar in registrars)
            {
                if (host.Equals(registrar.Host, StringComparison.OrdinalIgnoreCase) && (port == registrar.Port))
                {
                    return true;
                }
            }

            return false;
        }

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
    }
}
