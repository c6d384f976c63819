/*
 * Holds one subscription from FreeSWITCH or the database: who subscribed, to which raw target, and
 * until when. Source, user and raw target are fixed at construction. The resolved URI, owner,
 * expiry and database flag are set later by other code. GlobalSubscribeData.ExpireSubscriptions
 * removes an entry once its expiry ticks are below the current UTC ticks.
 */
using System.Linq;

namespace Tordalor.Blf
{
    public class SubscribeData
    {
        /// <summary>
        /// Records whether the entry was loaded from the database or created from a FreeSWITCH
        /// subscribe.
        /// </summary>
        public enum EntrySource
        {
            Unknown,
            FromDb,
            FromFs,
        }

        private EntrySource _source;

        // fssip/Sip_Uri
        // tordalorLync/UserUri
        private string _fsUser;

        private string _rawTarget;
        private string _resolvedUri;

        // UTC ticks, 0 means no expiry/delete request from Lync
        private long _expiryTicksUtc;

        private string _ownerUri;

        private bool _updateDbExpiryNeeded;

        public EntrySource Source
        {
            get { return _source; }
        }

        /// <summary>
        /// OCS sip uri
        /// </summary>
        public string FsUser
        {
            get { return _fsUser; }
        }

        public string RawTarget
        {
            get { return _rawTarget; }
        }

        public long ExpiryUtcTicks
        {
            get { return _expiryTicksUtc; }
            set { _expiryTicksUtc = value; }
        }

        // filled when fs subscribe is notified
        // pre-validated, routable
        public string ResolvedUri
        {
            get { return _resolvedUri; }
            set { _resolvedUri = value; }
        }

        public string OwnerUri
        {
            get { return _ownerUri; }
            set { _ownerUri = value; }
        }

        public bool UpdateDbExpiryNeeded
        {
            get { return _updateDbExpiryNeeded; }
            set { _updateDbExpiryNeeded = value; }
        }

        /// <summary>
        /// ResolvedUri and OwnerUri start as null; GlobalSubscribeData fills the owner from FsUser
        /// when it is empty.
        /// </summary>
        public SubscribeData(EntrySource source, string fsUser, string rawTarget, long expiryUtcTicks)
        {
            _source = source;
            _fsUser = fsUser;
            _rawTarget = rawTarget;
            _expiryTicksUtc = expiryUtcTicks;
        }
    }
}
