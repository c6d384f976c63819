/*
 * Orders SRV records by ascending priority and, within equal priority, by descending weight, so
 * the preferred and heaviest targets come first.
 */
using System.Collections.Generic;
using ARSoft.Tools.Net.Dns;

namespace Tordalor.Recovery
{
    internal class DnsSrvReverseSorter : IComparer<SrvRecord>
    {
        public int Compare(SrvRecord x, SrvRecord y)
        {
            if (x.Priority == y.Priority)
            {
                return y.Weight.CompareTo(x.Weight);
            }
            else
            {
                return x.Priority.CompareTo(y.Priority);
            }
        }
    }
}
