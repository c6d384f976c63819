/*
 * Looks up one user's authentication details through the admin API's userInfo method, after
 * checking that the license allows adding that user. The constructor fixes the user, domains, auth
 * user and realm that go into the query. ParseOkNode then fills the A1 hash, extension limit,
 * mapped user and extra variables from the attributes of the returned userInfo element. The query
 * succeeds only when a non-empty a1-hash came back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.XPath;
using NLog;
using Tordalor.Utils;
using TordalorLicense;
using Tordalor.LicenseMgr;

namespace Tordalor.HttpApi
{
    /// <summary>
    /// Retrieves 'userInfo' from sips admin API
    /// </summary>
    internal class AdminApiUserInfo : AdminApi
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private string _user;
        private string _fsDomain;
        private string _tordalorDomain;
        private string _authUser;
        private string _realm;

        // results
        private string _a1Hash;
        /// <summary>
        /// Stays null when the reply has no max-extensions attribute.
        /// </summary>
        private int? _maxExtensions;
        /// <summary>
        /// Attributes with this prefix become extra variables, keyed by the rest of their name.
        /// </summary>
        private static readonly string _fsUserVarPrefix = "fs-user-var-";

        public string User { get { return _user; } }
        public string FsDomain { get { return _fsDomain; } }
        public string TordalorDomain { get { return _tordalorDomain; } }
        public string AuthUser { get { return _authUser; } }
        public string Realm { get { return _realm; } }

        private Dictionary<string, string> _fsUserExtraVars = new Dictionary<string, string>();
        public Dictionary<string, string> FsUserExtraVars { get { return _fsUserExtraVars; } }

        public string A1Hash { get { return _a1Hash; } }
        public int? MaxExtensions { get { return _maxExtensions; } }
        public string TordalorUserSipUri
        {
            get { return "sip:" + _user + "@" + _tordalorDomain; }
        }

        // mapped user
        private string _mappedTordalorUser;
        /// <summary>
        /// Returns the mapped user with a sip: prefix, or null when the reply had no value or an
        /// empty one.
        /// </summary>
        public string MappedOcsUserUri
        {
            get { return _mappedTordalorUser; }
        }

        public AdminApiUserInfo(string user, string fsDomain, string tordalorDomain, string authUser, string realm)
        {
            _user = user;
            _fsDomain = fsDomain;
            _tordalorDomain = tordalorDomain;
            _authUser = authUser;
            _realm = realm;
        }

        /// <summary>
        /// The license check runs before the base try block. A refused user therefore throws
        /// TordalorLicenseException straight to the caller instead of completing the returned
        /// result.
        /// </summary>
        public override IAsyncResult BeginQuery(int maxRespBytes, AsyncCallback callback, object state)
        {
            string tordalorUserUri = TordalorUserSipUri;
            if (!TordalorLicenseMgr.Instance.OkToAddUser(tordalorUserUri))
            {
                throw new TordalorLicenseException(
                    string.Format("Aborting '{0}' user info admin query due to license violation", tordalorUserUri));
            }
            log.Debug("'{0}' start user info admin query", tordalorUserUri);
            return base.BeginQuery(maxRespBytes, callback, state);
        }

        /// <summary>
        /// Sends the Tordalor domain, not the FS domain, as 'domain'.
        /// </summary>
        protected override NameValueCollection GetQueryParams()
        {
            return new NameValueCollection()
            {
                {"method", "userInfo" },
                {"user", _user },
                {"domain", _tordalorDomain },
                {"auth-user", _authUser },
                {"auth-realm", _realm }
            };
        }

        protected override UrlUserPassword UrlUserPassword => AdminReqHelper.UrlUserPassword;

        /// <summary>
        /// Walks every attribute of the userInfo element once; names not matched below are ignored.
        /// </summary>
        protected override bool ParseOkNode(XPathNavigator okNode)
        {
            // userInfo elem
            if (!okNode.MoveToChild("userInfo", string.Empty))
            {
                return false;
            }
            // first attribute
            if (!okNode.MoveToFirstAttribute())
            {
                return false;
            }
            // iterate all attributes
            do
            {
                // a1-hash
                if (okNode.Name == "a1-hash")
                {
                    _a1Hash = okNode.Value;
                    // In a do-while, continue jumps to the MoveToNextAttribute condition, so the
                    // loop still advances.
                    continue;
                }
                // max-extensions
                if (okNode.Name == "max-extensions")
                {
                    // ValueAsInt throws on non-integer text; that exception reaches
                    // ResponseCompleted and fails the request.
                    _maxExtensions = okNode.ValueAsInt;
                    continue;
                }
                // mapped-user
                if (okNode.Name == "mapped-tordalor-user")
                {
                    if (string.IsNullOrEmpty(okNode.Value))
                    {
                        _mappedTordalorUser = null;
                    }
                    else
                    {
                        if (okNode.Value.StartsWith("sip:"))
                        {
                            _mappedTordalorUser = okNode.Value;
                        }
                        else
                        {
                            _mappedTordalorUser = "sip:" + okNode.Value;
                        }
                    }
                    continue;
                }
                // vars
                if (okNode.Name.StartsWith(_fsUserVarPrefix))
                {
                    // Strips the prefix: "fs-user-var-lock" gives "lock", which is then stored as
                    // "tordalor-lock".
                    string name = okNode.Name.Substring(_fsUserVarPrefix.Length);
                    string value = okNode.Value;
                    // TORDALOR accepts tordalor-lock, but be aware that previously
                    // it was "lock" and is fixed to tordalor-lock
                    if (name == "lock")
                    {
                        name = "tordalor-lock";
                    }
                    // Add throws on a repeated name, e.g. when both the lock and tordalor-lock
                    // variants arrive, and that fails the request.
                    _fsUserExtraVars.Add(name, value);
                }
            }
            while (okNode.MoveToNextAttribute());

            // pass if also has a1-hash
            if (String.IsNullOrEmpty(_a1Hash))
            {
                // The other attributes may all be missing, but without a1-hash the reply counts as
                // a parse failure.
                return false;
            }
            return true;
        }
    }
}
