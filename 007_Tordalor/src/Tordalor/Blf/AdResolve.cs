namespace Tordalor.Blf
{
    using System;
    using System.DirectoryServices;
    using System.Text;

    /// <summary>
    /// Looks up a user's SIP address from a phone line URI in Active Directory. The search root is
    /// static and shared by all instances.
    /// </summary>
    internal class AdResolve
    {
        private const string _sipUriAttrName = "msRTCSIP-PrimaryUserAddress";
        private const string _lineUriAttrName = "msRTCSIP-Line";

        // The default Active Directory Global Catalog container row. Typically, each forest has only one Global Catalog.
        private static string _searchRootStr = AppConfig.Instance.GeneralConfig.adSearchRoot;
        private static DirectoryEntry _searchRoot = null;
        private static SearchScope _searchScope = AppConfig.Instance.GeneralConfig.adSearchScope;
        private static TimeSpan _searchClientTimeout = TimeSpan.FromSeconds(AppConfig.Instance.GeneralConfig.adClientTimeoutSecs);

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();


        public AdResolve()
        {
            // Only the first construction that finds the root unset builds it. Later instances
            // reuse it.
            if (_searchRoot == null)
            {
                // Only an empty setting selects the default root. Any other value is used as a
                // directory path.
                if (_searchRootStr == string.Empty)
                {
                    try
                    {
                        using (DirectoryEntry rootDSE = new DirectoryEntry("GC:"))
                        {
                            var iter = rootDSE.Children.GetEnumerator();
                            // The first child under "GC:" becomes the search root.
                            iter.MoveNext();

                            _searchRoot = (DirectoryEntry)iter.Current;

                            log.Debug("Using AD search root '{0}'", _searchRoot.Name);
                        }
                    }
                    catch (Exception exc)
                    {
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SearchRootInitFailure, exc, "Error initializing default search root");
                        // Rethrown so the object is not built. A later construction tries again
                        // while the root is still null.
                        throw;
                    }
                }
                else
                {
                    try
                    {
                        _searchRoot = new DirectoryEntry(_searchRootStr);

                        log.Debug("Using custom AD search root '{0}'", _searchRoot.Path);
                    }
                    catch (Exception exc)
                    {
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SearchRootInitFailure, exc, "Error initializing custom search root '{0}'", _searchRootStr);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when nothing matches, the attribute is absent, more than one value comes
        /// back, or the search throws. It never throws itself.
        /// </summary>
        public string GetSipUriFromLineUri(string lineUri)
        {
            try
            {
                using (DirectorySearcher mySearcher = new DirectorySearcher(_searchRoot))
                {
                    // The line value is escaped so filter characters match literally. Example:
                    // "tel:+1(555)*" becomes "tel:+1\28555\29\2a".
                    mySearcher.Filter = String.Format("({0}={1})", _lineUriAttrName, EscapeFilterValue(lineUri));
                    mySearcher.SearchScope = _searchScope;
                    mySearcher.ClientTimeout = _searchClientTimeout;
                    mySearcher.PropertiesToLoad.Add(_sipUriAttrName);

                    // Only the first match is used, even if several entries carry the same line.
                    SearchResult sr = mySearcher.FindOne();
                    if (sr == null)
                        return null;

                    ResultPropertyCollection rpc = sr.Properties;
                    if (rpc == null || !rpc.Contains(_sipUriAttrName))
                        return null;

                    ResultPropertyValueCollection rpvc = rpc[_sipUriAttrName];
                    if (rpvc.Count != 1)
                    {
                        log.Warn("Unexpected number of SIP URI returned for line '{0}'", lineUri);
                        return null;
                    }

                    return rpvc[0].ToString();
                }
            }
            catch (Exception exc)
            {
                log.WarnException(String.Format("Error searching SIP uri from line uri '{0}'", lineUri), exc);
                return null;
            }
        }

        // Escape LDAP filter special characters (RFC 4515)
        private static string EscapeFilterValue(string value)
        {
            // A null value passes through unchanged.
            if (value == null)
                return null;

            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
    }
}
