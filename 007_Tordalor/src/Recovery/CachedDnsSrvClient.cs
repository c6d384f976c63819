/*
 * Resolves the SIP internal TLS SRV records for a domain, keeps them in memory until their TTL
 * passes, and keeps a copy in the recovery database in step. ResolveAndSortDnsSrv reads both
 * caches under _syncRoot and loads the stored entries from RecoveryDb when none are cached. When
 * the live entry is missing or expired, it queries DNS through GetSortedDnsServers. It then lets
 * DbUpdate rewrite the database when the live answer differs. The lock guards only the
 * dictionaries; the database and DNS calls run outside it, so two callers can resolve the same
 * domain at once, and the later write wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

using ARSoft.Tools.Net.Dns;

using NLog;

namespace Tordalor.Recovery
{
    public class CachedDnsSrvClient
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Timeout in milliseconds, passed to each DnsClient that GetSortedDnsServers builds.
        /// </summary>
        private static int _dnsTimeoutMs = 3000;
        /// <summary>
        /// Lifetime of an in-memory entry when no returned record has a TTL above zero; this
        /// includes an empty answer.
        /// </summary>
        private static int _failedEntryTtlSecs = 600;

        /// <summary>
        /// Put in front of every domain, both for the DNS query and for the RecoveryDb lookup key.
        /// </summary>
        private static string _domainPrefix = "_sipinternaltls._tcp.";

        /// <summary>
        /// Filled once, when the class is first used, so DNS servers added or changed on the
        /// machine later are not picked up.
        /// </summary>
        private static List<IPAddress> _defaultDnsServers = GetDefaultDnsServers();

        /// <summary>
        /// Live DNS answers per domain, each with its expiry; shared across threads and touched
        /// only under _syncRoot.
        /// </summary>
        private Dictionary<string, DnsCacheEntry> _dnsCache;
        /// <summary>
        /// Recovery database entries per domain, loaded on first use and replaced after each
        /// DbUpdate write.
        /// </summary>
        private Dictionary<string, IEnumerable<RecoveryDbDnsSrvEntry>> _dbDnsCache;
        private RecoveryDb _recoveryDb;

        private object _syncRoot = new object();
        public CachedDnsSrvClient(RecoveryDb recoveryDb)
        {
            _recoveryDb = recoveryDb;
            _dnsCache = new Dictionary<string, DnsCacheEntry>();
            _dbDnsCache = new Dictionary<string, IEnumerable<RecoveryDbDnsSrvEntry>>();
        }
        /// <summary>
        /// Returns the status message from GetSortedDnsServers followed by one line per SRV record,
        /// or only the message when the query failed.
        /// </summary>
        public static string GetDnsInfo(string domain)
        {
            string msg;
            var ret = GetSortedDnsServers(domain, out msg);
            if (ret != null) 
            {
                var strBuilder = new StringBuilder(msg);
                foreach (var srvRecord in ret)
                {
                    strBuilder.Append("\r\n");
                    strBuilder.Append(srvRecord.ToString());
                }
                return strBuilder.ToString();
            }
            return msg;            
        }
        public static List<SrvRecord> GetSortedDnsServers(string domain, out string retMsg)
        {
            
            // A new client is made on every call, using the interface DNS servers collected at
            // startup.
            var client = new DnsClient(_defaultDnsServers, _dnsTimeoutMs);
            var sipTlsQuery = _domainPrefix + domain;
            DnsMessage dnsMessage = client.Resolve(sipTlsQuery,
                RecordType.Srv);
            // NXDOMAIN counts as success and yields an empty list; only a missing response or
            // another return code gives null.
            if (dnsMessage == null ||
            (dnsMessage.ReturnCode != ReturnCode.NoError &&
             dnsMessage.ReturnCode != ReturnCode.NxDomain))
            {
                retMsg = string.Format("DNS SRV query for '{0}' failed with error {1}", sipTlsQuery,
                    dnsMessage == null ? (object)"no response" : dnsMessage.ReturnCode);
                log.Warn(retMsg);

                return null;
            }
            
            List<SrvRecord> retList = new List<SrvRecord>();

            // Answer records of any other type are skipped.
            foreach (var r in dnsMessage.AnswerRecords)
            {
                var srvRecord = r as SrvRecord;
                if (srvRecord != null)
                    retList.Add(srvRecord);
            }

            if (retList.Count() > 0)
            {
                // Sorts by ascending priority, then descending weight; for example,
                // (10,5),(10,60),(20,0) becomes (10,60),(10,5),(20,0).
                retList.Sort(new DnsSrvReverseSorter());
            }
            retMsg = string.Format("DNS SRV query for '{0}' there are found {1} active DNS", sipTlsQuery, retList.Count());
            return retList;

        }
        /// <summary>
        /// Collects the distinct DNS server addresses of every operational, non-loopback network
        /// interface, in interface order.
        /// </summary>
        private static List<IPAddress> GetDefaultDnsServers()
        {
            List<IPAddress> dnsServers = new List<IPAddress>();

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                foreach (var ipAddr in nic.GetIPProperties().DnsAddresses)
                {
                    if (!dnsServers.Contains(ipAddr))
                    {
                        dnsServers.Add(ipAddr);
                    }
                }
            }

            return dnsServers;
        }
        /// <summary>
        /// Returns the sorted SRV records for the domain. It returns null when the database lookup
        /// gives null or when no DNS answer could be obtained.
        /// </summary>
        public IEnumerable<SrvRecord> ResolveAndSortDnsSrv(string domain)
        {
            // Expiry is checked against the time taken on entry, before any DNS or database work.
            var currentUtc = DateTime.UtcNow;
            DnsCacheEntry dnsCacheEntry = null;
            IEnumerable<RecoveryDbDnsSrvEntry> dbDnsCacheEntry = null;

            lock (_syncRoot)
            {
                _dbDnsCache.TryGetValue(domain, out dbDnsCacheEntry);
                
                if (_dnsCache.TryGetValue(domain, out dnsCacheEntry))
                {
                    // entry expired
                    if (currentUtc > dnsCacheEntry.ExpireUtc) dnsCacheEntry = null;
                }
            }

            // A null database result is not cached, so the database is asked again on the next
            // call.
            if (dbDnsCacheEntry == null)
            {
                dbDnsCacheEntry = _recoveryDb.GetSortedDnsSrv(_domainPrefix + domain);
                if (dbDnsCacheEntry != null)
                {
                    lock (_syncRoot)
                    {
                        _dbDnsCache[domain] = dbDnsCacheEntry;
                    }
                }
            }
            if (dnsCacheEntry == null)
            {
                string retMsg;
                var retList = GetSortedDnsServers(domain, out retMsg);
                if (retList != null)
                {
                    // The loop keeps the largest TTL among the records; for example, TTLs of 300
                    // and 3600 give an entry that lasts 3600 seconds.
                    int minTtl = 0;
                    foreach (var e in retList)
                    {
                        if (e.TimeToLive > minTtl)
                            minTtl = e.TimeToLive;
                    }
                    // With no records, or only zero TTLs, the entry lives for _failedEntryTtlSecs
                    // (600 s), so an empty NXDOMAIN answer is reused for ten minutes.
                    if (minTtl == 0)
                        minTtl = _failedEntryTtlSecs;
                    dnsCacheEntry = new DnsCacheEntry(retList,
                            DateTime.UtcNow + TimeSpan.FromSeconds(minTtl));
                    lock (_syncRoot)
                    {
                        _dnsCache[domain] = dnsCacheEntry; 
                    }
                }
                
            }
            if (dbDnsCacheEntry == null || dnsCacheEntry == null)
                return null;

            // Compares the live answer with what the database holds; when they differ, the new
            // list is cached so that later calls compare against it.
            var newDbDnsCacheEntry = DbUpdate(dbDnsCacheEntry, dnsCacheEntry.SortedSrvRecords);
            if (newDbDnsCacheEntry != null)
            {
                lock (_syncRoot)
                {
                    _dbDnsCache[domain] = newDbDnsCacheEntry;
                }

            }

            // The records come from the memory cache even when DbUpdate has just rewritten the
            // database.
            return dnsCacheEntry.SortedSrvRecords;
        }
        /// <summary>
        /// updates recovery database entries if differ
        /// </summary>
        /// <returns>updated DbDnsEntries or null if no update is required</returns>
        private IEnumerable<RecoveryDbDnsSrvEntry> DbUpdate(IEnumerable<RecoveryDbDnsSrvEntry> currentDbDnsSrvEntries, IEnumerable<SrvRecord> sortedSrvRecords)
        {
            // An empty or missing DNS answer never overwrites the database.
            if (sortedSrvRecords == null || sortedSrvRecords.Count() == 0)
                return null;
            bool replace = false;
            List<RecoveryDbDnsSrvEntry> dbDnsSrvEntries = null;
            // A count mismatch forces a replacement. Otherwise the records are compared position
            // by position, so the same set in a different order also counts as a change.
            if (currentDbDnsSrvEntries == null || currentDbDnsSrvEntries.Count() != sortedSrvRecords.Count())
            {
                replace = true;
            }
            else
            {
                for (int i = 0; i < currentDbDnsSrvEntries.Count(); i++)
                {
                    var cur = currentDbDnsSrvEntries.ElementAt(i);
                    var rec = sortedSrvRecords.ElementAt(i);
                    if (cur.Name != rec.Name
                        || cur.Priority != rec.Priority
                        || cur.Weight != rec.Weight
                        || cur.Port != rec.Port
                        || cur.Target != rec.Target)
                    {
                        replace = true;
                        break;
                    }
                }
            }
            if (replace)
            {
                dbDnsSrvEntries = new List<RecoveryDbDnsSrvEntry>();
                foreach (var srvRec in sortedSrvRecords)
                {
                    dbDnsSrvEntries.Add(new RecoveryDbDnsSrvEntry(srvRec.Name, srvRec.Priority, srvRec.Weight, srvRec.Port, srvRec.Target));
                }
                // The database write happens before the new list is returned for caching in
                // _dbDnsCache.
                _recoveryDb.ReplaceAllDnsSrv(dbDnsSrvEntries);
                return dbDnsSrvEntries;
            }
            return null;
        }
    }
}
