/*
 * Pairs a domain's sorted SRV records with the UTC instant after which CachedDnsSrvClient treats
 * them as expired and queries DNS again.
 */
using System.Collections.Generic;
using System;

using ARSoft.Tools.Net.Dns;

namespace Tordalor.Recovery
{
    internal class DnsCacheEntry
    {
        public IEnumerable<SrvRecord> SortedSrvRecords { get; private set; }
        public DateTime ExpireUtc { get; private set; }
        public DnsCacheEntry(IEnumerable<SrvRecord> sortedSrvRecords, DateTime expireUtc)
        {
            SortedSrvRecords = sortedSrvRecords;
            ExpireUtc = expireUtc;
        }
    }
}
