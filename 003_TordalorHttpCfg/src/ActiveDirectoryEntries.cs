/*
 * Runs an Active Directory search driven by HTTP query parameters and keeps the hits as an array
 * that XML-serializes into the response. Search picks the bind root from "searchRoot", reads
 * filter, scope, attribute list, page size and size limit, runs DirectorySearcher.FindAll and
 * passes the result collection to SetResults. SetResults copies each hit's path and its textual
 * attribute values into ActiveDirectoryEntry, AdAttribute and Value objects. The copy has to
 * happen inside the using blocks, because the searcher, the results and the root entry are
 * disposed as soon as Search returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;

using NLog;
using HttpUtils;

namespace TordalorHttpCfg
{
    [Serializable]
    public class ActiveDirectoryEntries
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays null when the search finds nothing, and XmlSerializer then writes no adEntry
        /// elements.
        /// </summary>
        [XmlElement("adEntry", Form = XmlSchemaForm.Unqualified)]
        public ActiveDirectoryEntry[] AdResultCollection;

        public void Search(NameValueCollection queryParams)
        {
            string searchRoot = HttpHandler.GetSingleVal(queryParams, "searchRoot");
            DirectoryEntry rootEntry;
            // There are three cases. A null value starts from the Global Catalog. An empty string
            // binds to the default root with no path. Any other value is used as the ADsPath of
            // the root.
            if (searchRoot == null)
            {
                // no root means searching on the Global Catalog (GC)
                using (var globalCatalog = new DirectoryEntry("GC:"))
                {
                    // The first child enumerated under the "GC:" object becomes the search root.
                    IEnumerator iter = globalCatalog.Children.GetEnumerator();
                    iter.MoveNext();
                    rootEntry = (DirectoryEntry)iter.Current;
                }
            }
            else if (searchRoot == String.Empty)
            {
                // bind to the default root
                rootEntry = new DirectoryEntry();
            }
            else
            {
                rootEntry = new DirectoryEntry(searchRoot);
            }

            // With no filter every object matches, and with no scope the search covers the whole
            // subtree.
            string filter = HttpHandler.GetSingleValOrDefault(queryParams, "filter", "(objectClass=*)");
            string scopeStr = HttpHandler.GetSingleValOrDefault(queryParams, "scope", SearchScope.Subtree.ToString());

            SearchScope scope;
            // The comparison with the enum names is exact and case-sensitive. For example,
            // scope=OneLevel selects SearchScope.OneLevel, while "onelevel" throws
            // ArgumentException.
            if (scopeStr == SearchScope.Subtree.ToString())
            {
                scope = SearchScope.Subtree;
            }
            else if (scopeStr == SearchScope.Base.ToString())
            {
                scope = SearchScope.Base;
            }
            else if (scopeStr == SearchScope.OneLevel.ToString())
            {
                scope = SearchScope.OneLevel;
            }
            else
            {
                throw new ArgumentException(String.Format("Invalid argument: '{0}'", scopeStr));
            }

            // Repeating the parameter, as in attrs=cn&attrs=mail, gives {"cn","mail"}. A null
            // array makes DirectorySearcher load every attribute.
            string[] attrs = queryParams.GetValues("attrs"); // null indicates all attributes

            // int.Parse throws FormatException on non-numeric text. The default 0 turns off paged
            // searching and leaves the size limit to the server.
            int pageSize = int.Parse(HttpHandler.GetSingleValOrDefault(queryParams, "pageSize", "0"));
            int sizeLimit = int.Parse(HttpHandler.GetSingleValOrDefault(queryParams, "sizeLimit", "0"));

            // Disposes whichever root was chosen above, including the Global Catalog child.
            using (rootEntry)
            {
                using (DirectorySearcher searcher = new DirectorySearcher(rootEntry, filter, attrs, scope))
                {
                    searcher.PageSize = pageSize;
                    // Every referral is followed, so hits can come from other domains or servers.
                    searcher.ReferralChasing = ReferralChasingOption.All;
                    searcher.SizeLimit = sizeLimit;
                    using (System.DirectoryServices.SearchResultCollection results = searcher.FindAll())
                    {
                        SetResults(results);
                    }
                }
            }
        }

        void SetResults(System.DirectoryServices.SearchResultCollection results)
        {
            // An empty result returns early and leaves AdResultCollection as it was.
            if (results.Count == 0)
            {
                return;
            }
            List<ActiveDirectoryEntry> adResList = new List<ActiveDirectoryEntry>();
            foreach (SearchResult sr in results)
            {
                ActiveDirectoryEntry adr = new ActiveDirectoryEntry();
                adResList.Add(adr);

                // The hit's ADsPath is what becomes the dn attribute in the XML.
                adr.Dn = sr.Path;

                List<AdAttribute> attrs = new List<AdAttribute>();

                foreach (string attrName in sr.Properties.PropertyNames)
                {
                    if (attrName == "adspath")
                    {
                        // skip. we want only 'dn' and not 'path' or 'adspath' which are duplicates
                        continue;
                    }

                    AdAttribute attr = new AdAttribute();
                    attrs.Add(attr);

                    attr.Name = attrName;

                    ResultPropertyValueCollection values = sr.Properties[attrName];
                    List<Value> valList = new List<Value>();
                    // Each non-binary value is stored as its ToString text. An attribute whose
                    // values are all byte arrays still appears, but with an empty values list.
                    foreach (var obj in values)
                    {
                        // we skip byte[], because cannot be serialized
                        if (!(obj is byte[]))
                        {
                            Value value = new Value();
                            value.data = obj.ToString();
                            valList.Add(value);
                        }
                    }

                    attr.ValuesCollection = valList.ToArray();
                }

                adr.AdAttributeCollection = attrs.ToArray();
            }

            AdResultCollection = adResList.ToArray();
        }
    }
}
