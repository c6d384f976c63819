using System;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using Tordalor.Utils.ConsoleTableBuilder;
using HttpUtils;
using NLog;


namespace Tordalor.HttpApi
{
    /// <summary>
    /// A one-row table listing the things that TORDALOR is trying to recover. 
    /// </summary>
    [Serializable]
    public class DbgRecoveryInfo
    {
        /// <summary>
        /// Provides a table title to show in the browser
        /// </summary>
        [XmlAttribute("title")]
        public string Title;

        /// <summary>
        /// Browsers can automatically refresh attached pages
        /// </summary>
        [XmlAttribute("autoRefreshSecs")]
        public int AutoRefreshSecs;

        [XmlAttribute("Total Users")]
        public int TotalUsers;

        [XmlAttribute("Registered Users")]
        public int RegisteredUsers;

        [XmlAttribute("App endpoint URI")]
        public string AppEndpointUri;

        [XmlAttribute("App endpoint state")]
        public string AppEndpointState;

        [XmlAttribute("Init count")]
        public int InitCount;

        [XmlAttribute("Application pool")]
        public string ApplicationPool;

        [XmlAttribute("Application site")]
        public string ApplicationSiteId;

        /// <summary>
        /// Prints only the six values below; Title, AutoRefreshSecs and InitCount are not part of
        /// the text. Every string field must be non-null here, since each one goes through
        /// ToString().
        /// </summary>
        public override string ToString()
        {
            TableBuilder tb = new TableBuilder();

            tb.AddRow(new object[] { "TotalUsers", TotalUsers.ToString() });
            tb.AddRow(new object[] { "RegisteredUsers", RegisteredUsers.ToString() });
            tb.AddRow(new object[] { "AppEndpointUri", AppEndpointUri.ToString() });
            tb.AddRow(new object[] { "AppEndpointState", AppEndpointState.ToString() });
            tb.AddRow(new object[] { "ApplicationPool", ApplicationPool.ToString() });
            tb.AddRow(new object[] { "ApplicationSiteId", ApplicationSiteId.ToString() });

            return tb.Output();
        }
    }

    /// <summary>
    /// A one-row table listing the tordalor license params. 
    /// </summary>
    [Serializable]
    public class DbgLicenseParams
    {
        /// <summary>
        /// Provides a table title to show in the browser
        /// </summary>
        [XmlAttribute("title")]
        public string Title;

        [XmlAttribute("Autonomic License Expire Time in Minutes")]
        public Int32 AddExpireMinutes;

        [XmlAttribute("Expire Check Timer Period in Seconds")]
        public Int32 ExpireTimerSeconds;

        /// <summary>
        /// Uses the same name/value layout as DbgRecoveryInfo, with one row per setting and the
        /// field name on the left.
        /// </summary>
        public override string ToString()
        {
            TableBuilder tb = new TableBuilder();

            tb.AddRow(new object[] { "AddExpireMinutes", AddExpireMinutes.ToString() });
            tb.AddRow(new object[] { "ExpireTimerSeconds", ExpireTimerSeconds.ToString() });

            return tb.Output();
        }
    }

    /// <summary>
    ///  GET Activation State result wrapper in XML
    /// </summary>
    [Serializable]
    public class GetActivationState
    {
        /// <summary>
        /// Unqualified form writes the attribute without a namespace prefix, so it reads as plain
        /// "result".
        /// </summary>
        [XmlAttribute("result", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Result;

        /// <summary>
        /// Returns the raw result, which is null when nothing was set.
        /// </summary>
        public override string ToString()
        {
            return Result;
        }
    }

    /// <summary>
    ///  GET identity ExpirationDateUtc result wrapper in XML
    /// </summary>
    [Serializable]
    public class GetExpirationDate
    {
        [XmlAttribute("result", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Result;

        public override string ToString()
        {
            return Result;
        }
    }


    /// <summary>
    /// Row of a table which represent a result of dns query of 'service'
    /// </summary>
    [Serializable]
    public class GetDnsServicesTableRow
    {
        [XmlAttribute("target", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Target;

        [XmlAttribute("port", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Port;

        /// <summary>
        /// Priority and weight are 16-bit unsigned, like the DNS SRV record fields, so values run
        /// from 0 to 65535.
        /// </summary>
        [XmlAttribute("priority", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public UInt16 Priority;

        [XmlAttribute("weight", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public UInt16 Weight;

        /// <summary>
        /// Excluded from the XML and used only for the text table. Cells run priority, weight,
        /// port, target, which differs from the attribute order above. This order must match the
        /// Columns and the separator in GetDnsServicesTableResult.ToString.
        /// </summary>
        [XmlIgnore]
        public string[] Row
        {
            get
            {
                return new string[] {
                    Priority.ToString(), 
                    Weight.ToString(),
                    Port.ToString(), 
                    Target
                }; 
            }
        }
    }

    /// <summary>
    /// A entity to represent a results of a dns query of requested 'service'
    /// </summary>
    [Serializable]
    public class GetDnsServicesTableResult
    {
        /// <summary>
        /// Provides a table title to show in the browser
        /// </summary>
        [XmlAttribute("title")]
        public string Title;

        /// <summary>
        /// Browsers can automatically refresh attached pages
        /// </summary>
        [XmlAttribute("autoRefreshSecs")]
        public int AutoRefreshSecs;

        /// <summary>
        /// Describes the column data
        /// </summary>
        [XmlArray("columns")]
        [XmlArrayItem("column")]
        public DbgHandlerNameDescription[] Columns;

        /// <summary>
        /// Lists each Service that TORDALOR looks up.
        /// </summary>
        [XmlArray("rows")]
        [XmlArrayItem("row")]
        public GetDnsServicesTableRow[] Rows;

        /// <summary>
        /// Columns and Rows must both be non-null. An empty Rows prints just the header and the
        /// separator line.
        /// </summary>
        public override string ToString()
        {
            // The header comes first, then the dashes, then one line per row. Each dash string
            // sits under the cell in the same position of GetDnsServicesTableRow.Row.
            TableBuilder tb = new TableBuilder();

            //
            // Output columns with widths
            //
            tb.AddRow(Columns);

            //
            // Output separator for each respective column width
            //
            tb.AddRow(new [] {
                    "--------", 
                    "------", 
                    "----", 
                    "------",
                });
            foreach (var row in Rows)
            {
                //
                // Output the row with data
                //
                tb.AddRow(row.Row);
            }
            return tb.Output();
        }
    }

    /// <summary>
    /// A row for a result of tlsping request
    /// </summary>
    [Serializable]
    public class TlsPingTableRow
    {
        [XmlAttribute("target", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Target;

        [XmlAttribute("port", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Port;

        [XmlAttribute("available", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string AvailableState;

        [XmlAttribute("details", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Details;

        /// <summary>
        /// Cells run target, port, available, details. This order must match the Columns and the
        /// four dash strings in TlsPingTableResult.ToString.
        /// </summary>
        [XmlIgnore]
        public string[] Row
        {
            get
            {
                return new string[] {
                    Target, 
                    Port.ToString(),
                    AvailableState, 
                    Details
                }; 
            }
        }
    }

    /// <summary>
    /// A entity to represent a result of a tlsping request
    /// </summary>
    [Serializable]
    public class TlsPingTableResult
    {
        /// <summary>
        /// Provides a table title to show in the browser
        /// </summary>
        [XmlAttribute("title")]
        public string Title;

        /// <summary>
        /// Browsers can automatically refresh attached pages
        /// </summary>
        [XmlAttribute("autoRefreshSecs")]
        public int AutoRefreshSecs;

        /// <summary>
        /// Describes the column data
        /// </summary>
        [XmlArray("columns")]
        [XmlArrayItem("column")]
        public DbgHandlerNameDescription[] Columns;

        /// <summary>
        /// Lists each pinged target.
        /// </summary>
        [XmlArray("rows")]
        [XmlArrayItem("row")]
        public TlsPingTableRow[] Rows;

        /// <summary>
        /// Rows, and every cell in them, must be non-null. A null Target, AvailableState or Details
        /// throws in the Contains check.
        /// </summary>
        public override string ToString()
        {
            TableBuilder tb = new TableBuilder();

            //
            // Output columns with widths
            //
            tb.AddRow(Columns);

            //
            // Output separator for each respective column width
            //
            tb.AddRow(new[] {
                    "------", 
                    "----", 
                    "---------", 
                    "-------",
                });

            // Set when any cell of any row contains the lowercase substring "failed". The match is
            // case-sensitive, so "Failed" does not count.
            bool fFailed = false;

            foreach (var row in Rows)
            {
                //
                // Output the row with data
                //
                tb.AddRow(row.Row);
                foreach(string cell in row.Row)
                {
                    if (cell.Contains("failed"))
                    {
                        fFailed = true;
                        // Leaves only the cell scan for this row. The remaining rows are still
                        // added to the table and checked.
                        break;
                    }
                }
            }

            // A single row with a failure discards the whole table, so the caller gets only the
            // fixed message and none of the rows that succeeded.
            if (fFailed == false)
            {
                return tb.Output();
            }
                
            return "Exception occured\r\n";
        }
    }

    /// <summary>
    /// For viewing the contents of the cached ContactStatus data, if the TORDALOR is recording it.
    /// </summary>
    [Serializable]
    public class DbgCachedPresenceRow
    {
        /// <summary>
        /// typically a SIP uri
        /// </summary>
        [XmlAttribute("uri", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Uri;

        /// <summary>
        /// e.g., Active, Pending, etc
        /// </summary>
        [XmlAttribute("subscription", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string SubscriptionState;

        /// <summary>
        /// e.g., Available, Busy
        /// </summary>
        [XmlAttribute("availability", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Availability;

        /// <summary>
        /// e.g., "I'm on the phone"
        /// </summary>
        [XmlAttribute("activity", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Activity;

        /// <summary>
        /// The last time we received a notification. If this is too much in the past
        /// give up on it and get a fresh state.
        /// </summary>
        [XmlAttribute("maxValidTimeUtc", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string MaxValidTimeUtc;

        /// <summary>
        /// "active", or "other"
        /// </summary>
        [XmlAttribute("rfc4235Dialog", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string DialogState;

        /// <summary>
        /// True if we have ever received an initial notification. One might be outstanding.
        /// </summary>
        [XmlAttribute("notifReceived", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]        
        public bool NotificationEverReceived;
    }

    /// <summary>
    /// Provides an tabular output of the cached presence data.
    /// </summary>
    [Serializable]
    public class DbgCachedPresenceTableResult
    {
        /// <summary>
        /// Provides a table title to show in the browser
        /// </summary>
        [XmlAttribute("title")]
        public string Title;

        /// <summary>
        /// Browsers can automatically refresh attached pages
        /// </summary>
        [XmlAttribute("autoRefreshSecs")]
        public int AutoRefreshSecs;

        /// <summary>
        /// Describes the column data
        /// </summary>
        [XmlArray("columns")]
        [XmlArrayItem("column")]
        public DbgHandlerNameDescription[] Columns;

        /// <summary>
        /// Lists each cached presence entry.
        /// </summary>
        [XmlArray("rows")]
        [XmlArrayItem("row")]
        public DbgCachedPresenceRow[] Rows;
    }
}
