/*
 * Keeps SIP registrations in a SQLite table, built on SipDbDetails with the file
 * fs_registration.s3db, schema version 9 and table name Registration, which SQLite treats as the
 * same identifier as the [registration] used in the SQL. DbUserData carries one row between
 * callers and the table, and rows are keyed by contact, with expiry stored as DateTime ticks. The
 * upgrade classes migrate an older file by running the SQL of one versioned entry per Upgrade
 * call, or mark a file for deletion when its version is above the application's. A 60-second timer
 * looks for rows that expired more than a minute earlier and raises DbUserDataExpiredHandler for
 * each one, without deleting them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Data.SQLite;
using System.Data;

using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Tordalor
{
	/// <summary>
	/// Value object for one registration row; every field is fixed at construction except IsLocked.
	/// The readers in SipRegisterDB always pass true for inDb.
	/// </summary>
	public class DbUserData
	{
		private string _ocsSipUri;
		private string _fsSipUri;
		private string _contact;
		private bool _inDb;
		/// <summary>
		/// Stored in the table as raw Ticks, so it needs to be a UTC time to compare correctly with
		/// the DateTime.UtcNow cutoffs used for expiry.
		/// </summary>
		private DateTime _expiryUtc;
		private string _ipAddr;
		private int _port;
		private string _userAgent;
		private bool _isLocked;
		private bool _isBypassMedia;
		private string _customHeaders;

		public DbUserData( bool inDb, string ocsSipUri, string fsSipUri, string contact, DateTime expiryUtc, string ipAddr, int port, string userAgent, bool isLocked, bool isBypassMedia, string customHeaders)
		{
			_ocsSipUri = ocsSipUri;
			_contact = contact;
			_fsSipUri = fsSipUri;

			_inDb = inDb;
			_expiryUtc = expiryUtc;

			_ipAddr = ipAddr;
			_port = port;
			_userAgent = userAgent;
			_isLocked = isLocked;
			_isBypassMedia = isBypassMedia;
			_customHeaders = customHeaders;
		}

        public string OcsSipUri
        {
            get
            {
                return _ocsSipUri;
            }
        }

        public string FsSipUri
        {
            get
            {
                return _fsSipUri;
            }
        }

        public string Contact
        {
            get
            {
                return _contact;
            }
        }

        public bool InDb
        {
            get
            {
                return _inDb;
            }
        }

        public DateTime ExpiryUtc
        {
            get
            {
                return _expiryUtc;
            }
        }

        public string IpAddr
        {
            get
            {
                return _ipAddr;
            }
        }

        public int Port
        {
            get
            {
                return _port;
            }
        }

        public string UserAgent
        {
            get
            {
                return _userAgent;
            }
        }

        public bool IsLocked
        {
            get
            {
                return _isLocked;
            }
            set
            {
                _isLocked = value;
            }
        }

        public bool IsBypassMedia
        {
            get
            {
                return _isBypassMedia;
            }
        }

        public string CustomHeaders
        {
            get
            {
                return _customHeaders;
            }
        }

		/// <summary>
		/// True when every field except the expiry matches the other object, so a refresh can use
		/// UpdateUserExpiryOnly instead of UpdateUser; InDb and ExpiryUtc are not compared. Strings
		/// compare by value, and a null argument throws.
		/// </summary>
		public bool UpdateExiryOnlyRequired(DbUserData dbUserData)
		{
			return _ocsSipUri == dbUserData._ocsSipUri 
					&& _contact == dbUserData._contact
					&& _fsSipUri == dbUserData._fsSipUri				
					&& IpAddr == dbUserData.IpAddr
					&& Port == dbUserData.Port
					&& UserAgent == dbUserData.UserAgent
					&& IsLocked== dbUserData.IsLocked
					&& IsBypassMedia == dbUserData.IsBypassMedia
					&& _customHeaders == dbUserData._customHeaders;
		}

	};

	/// <summary>
	/// Groups an old schema version with a handler that receives a command and a flag for deleting
	/// the file instead.
	/// </summary>
	public class UpgradeDetails
	{
		public delegate void UpgradeHandler(SQLiteCommand cmd);

		public int OldVersion { get; private set; }
		public bool IsDeleteFile { get; private set; }

		public UpgradeHandler myUpgradeHandler { get; private set; }

		public UpgradeDetails(int oldVersion, UpgradeHandler upgradeHandler, bool isDeleteFile)
		{
			OldVersion = oldVersion;
			myUpgradeHandler = upgradeHandler;
			IsDeleteFile = isDeleteFile;
		}

	} // UpgradeDetails
	/// <summary>
	/// One step of the schema migration: the version it reaches, the SQL statements that get there,
	/// and whether the file should be deleted instead.
	/// </summary>
	public class UpgradeEntry
    {
        protected static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        public int NewVersion { get; private set; }
        public bool IsDeleteFile { get; private set; }
        public string[] SqlCommands { get; private set; }
        public string CustomSpare { get; private set; }

        public UpgradeEntry(int newVersion, string[] sqlCommands, bool isDeleteFile, string customSpare)
        {
            NewVersion = newVersion;
            SqlCommands = sqlCommands;
            IsDeleteFile = isDeleteFile;
            CustomSpare = customSpare;
        }

        /// <summary>
        /// Runs the statements in array order on the one command, replacing CommandText each time.
        /// s keeps the statement being run, so a SQLiteException is reported with that text and
        /// then rethrown, and the remaining statements are skipped.
        /// </summary>
        public void MakeSqlCommands(SQLiteCommand cmd)
        {
            string s="";
            try
            {
                foreach (string sqlCommandString in SqlCommands)
                {
                    s = sqlCommandString;
                    cmd.CommandText = sqlCommandString;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlUpgradeFailure, ex, "Upgrade table fail on '{0}'", s);
                throw;
            }
        }
    }
	/// <summary>
	/// Migration table for the registration file. Each entry alters the table and ends by writing
	/// its own number into the version table, so after entry 8 runs the file reports version 8. The
	/// last entry, 9, matches SipRegisterDB's schema version.
	/// </summary>
	internal static class VersionTable__SqliteRegisterDb
    {
        /// <summary>
        /// Passed with UpgradeEntries to GetTransaction whenever an entry has to be chosen.
        /// </summary>
        public static int MinimalFileVersionToStart = 6;

        /// <summary>
        /// Entries 7 and 8 add boolean columns and set them to 0 on existing rows; entry 9 adds
        /// custom_headers and leaves it NULL, which GetSafeString reads back as null. None of the
        /// three entries asks for the file to be deleted.
        /// </summary>
        public static UpgradeEntry[] UpgradeEntries = {
              new UpgradeEntry(7
                                , new string[]{
                                    "ALTER TABLE [registration] ADD COLUMN [is_locked] BOOLEAN NULL",
                                    "UPDATE registration SET is_locked=0",
                                    "UPDATE version SET ver=7;"},
                                false,
                                null)
               ,new UpgradeEntry(8
                                , new string[]{
                                    "ALTER TABLE [registration] ADD COLUMN [is_bypass_media] BOOLEAN NULL",
                                    "UPDATE registration SET is_bypass_media=0",
                                    "UPDATE version SET ver=8;"},
                                false,
                                null)
               ,new UpgradeEntry(9
                                , new string[]{
                                    "ALTER TABLE [registration] ADD COLUMN [custom_headers] VARCHAR(200) NULL",                
                                    "UPDATE version SET ver=9;"},
                                false,
                                null)
               };
    }

	/// <summary>
	/// Class to handle upgrading DB version
	/// </summary>
	internal class DbVersionUpgrade_SipRegisterDB:DbVersionUpgrade
	{
		/// <summary>
		/// An upgrade is needed exactly when the file is not to be deleted.
		/// </summary>
		public override bool IsNeedUpgradeVersion()
		{
			return ! IsDeleteExistingFile();
		}

		public override void Upgrade(SQLiteCommand cmd)
		{
			// Each call runs the SQL of the single entry that GetTransaction selects.
			UpgradeEntry upgradeEntry = GetTransaction(VersionTable__SqliteRegisterDb.MinimalFileVersionToStart
            , VersionTable__SqliteRegisterDb.UpgradeEntries);
			upgradeEntry.MakeSqlCommands(cmd);
		}

		public override bool IsDeleteExistingFile()
		{
			// A file whose version is above the application's is always marked for deletion.
			if (ExistingFileVersion > ApplicationVersion)
			{
				return true;
			}

			// Otherwise the decision comes from the delete flag of the selected entry.
			return GetTransaction(VersionTable__SqliteRegisterDb.MinimalFileVersionToStart,
								VersionTable__SqliteRegisterDb.UpgradeEntries).IsDeleteFile;
		}
	} // class DbVersionUpgrade_SipRegisterDB
	/// <summary>
	/// Passes its file name, schema version and table name to the base constructor, which opens or
	/// creates the file before any method here runs.
	/// </summary>
	public class SipRegisterDB : SipDbDetails
    {
        /// <summary>
        /// Must equal the last UpgradeEntry's version and match the columns that InitDb creates.
        /// </summary>
        private static int _schemaVersion = 9;
        public SipRegisterDB()
            : base("fs_registration.s3db", _schemaVersion, "Registration")
        {
        }

        protected override DbVersionUpgrade GetDbVersionUpgrader()
        {
            // Returns a new upgrader on each call; the base constructor asks for one on every
            // pass.
            return new DbVersionUpgrade_SipRegisterDB();
        }

        #region DB Table setup 

        /// <summary>
        /// Creates the table at the current schema in one step, so a new file needs no upgrade
        /// entries. Here is_locked and is_bypass_media are NOT NULL, while in upgraded files they
        /// are nullable. Any SQLite error is logged as fatal and rethrown out of the base
        /// constructor.
        /// </summary>
        protected override void InitDb(SQLiteCommand cmd)
        {
            try
            {
                // create permanent "registration" table
                cmd.CommandText = @"
CREATE TABLE [registration] (
[contact] VARCHAR(256) UNIQUE NOT NULL PRIMARY KEY,
[ocs_sip_uri] VARCHAR(200)  NOT NULL,
[fs_sip_uri] VARCHAR(200)  NOT NULL,
[expiry] INTEGER  NOT NULL,
[ip_addr] VARCHAR[64],
[port] INTEGER  NOT NULL,
[user_agent] VARCHAR[128],
[is_locked] BOOLEAN  NOT NULL,
[is_bypass_media] BOOLEAN  NOT NULL,
[custom_headers] VARCHAR(200) NULL,
[spare] VARCHAR(200)
);";
                cmd.ExecuteNonQuery();

                cmd.CommandText = @"
CREATE INDEX [idx_user] ON [registration](
[ocs_sip_uri]  ASC
);
CREATE INDEX [idx_expiry] ON [registration](
[expiry]  ASC
);
";
                // One command text holds both CREATE INDEX statements: one on ocs_sip_uri and one
                // on expiry, the column the expiry queries filter on.
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlCreateTableFailure, ex, "Create table/index error");
                throw;
            }
        }

        protected override void VerifyDb(SQLiteCommand cmd)
        {
            try
            {
                cmd.CommandText = "SELECT Count(expiry) FROM registration";
                // SQLite returns the count as a 64-bit integer, hence the Int64 cast; any failure
                // here, including a missing table, is fatal and rethrown.
                Int64 count = (Int64)cmd.ExecuteScalar();

                log.Info("Registration DB opened OK with {0} initial rows", count);
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlDbVerificationFailure, ex, "Database verification failed");
                throw;
            }
        }
        #endregion

        #region DB retrieval functions

        /// <summary>
        /// A NULL column comes back as null instead of being read with GetString.
        /// </summary>
        private static string GetSafeString(SQLiteDataReader dataReader, int index)
        {
            if (dataReader.IsDBNull(index))
                return null;

            return dataReader.GetString(index);
        }

        /// <summary>
        /// Columns added by upgrade entries may hold NULL, which reads as defaultVal.
        /// </summary>
        private static Boolean GetSafeBoolean(SQLiteDataReader dataReader, int index, Boolean defaultVal)
        {
            if (dataReader.IsDBNull(index))
                return defaultVal;
            
            return dataReader.GetBoolean(index);
        }

		public List<DbUserData> GetUsers()
		{
			List<DbUserData> users = new List<DbUserData>();

			using (SQLiteCommand cmd = new SQLiteCommand(Connection))
			{
				// The column order in this SELECT fixes the reader indexes used by
				// ReadItem_from_GetUsers, so the two must change together. Rows the reader rejects
				// are left out, and a failed query yields whatever was read before it failed.
				cmd.CommandText = "SELECT contact,ocs_sip_uri,expiry,ip_addr,port,user_agent,fs_sip_uri,is_locked,is_bypass_media,custom_headers FROM " + TableName;

				foreach (object o in ReadItems(cmd, ReadItem_from_GetUsers))
				{
					users.Add(o as DbUserData);
				}
			}

			return users;
		}
        /// <summary>
        /// Builds one DbUserData from a GetUsers row; a tick count outside DateTime's range logs a
        /// warning and returns null, which ReadItems drops.
        /// </summary>
        public object ReadItem_from_GetUsers(SQLiteDataReader dataReader)
        {
            // Columns 0, 1 and 6 are NOT NULL in a newly created table, so they are read without a
            // null check.
            string contact = dataReader.GetString(0);
            string ocsSipUri = dataReader.GetString(1);
            
            Int64 expiryValIgn = dataReader.GetInt64(2);
            
            DateTime expiryDateTimeUtc;
            try
            {
                // A negative tick count, or one above DateTime.MaxValue.Ticks, throws
                // ArgumentOutOfRangeException and sends the row to the catch below.
                expiryDateTimeUtc = new DateTime(expiryValIgn, DateTimeKind.Utc );
				DateTime nowUtc = new DateTime(expiryValIgn);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                log.WarnException(string.Format("DateTime create error for '{0}' with {1} ticks", ocsSipUri, expiryValIgn), ex);
                return null;
            }
            
            string ipAddr = GetSafeString(dataReader, 3);
            int port = dataReader.GetInt32(4);
            string userAgent = GetSafeString(dataReader, 5);
            string fsSipUri = dataReader.GetString(6);
            // A NULL is_locked or is_bypass_media, possible in upgraded files, reads as false.
            Boolean isLocked = GetSafeBoolean(dataReader, 7, false);
            Boolean isBypassMedia = GetSafeBoolean(dataReader, 8, false);
            string customHeaders = GetSafeString(dataReader, 9);

            return new DbUserData(true, ocsSipUri, fsSipUri, contact, expiryDateTimeUtc, ipAddr, port, userAgent, isLocked, isBypassMedia, customHeaders);
        }
		// called by Timer wakeup thread
        public List<DbUserData> GetExpiredItems()
        {
            // The cutoff is now minus 600,000,000 ticks (60 s × 1000 ms × 10,000 ticks per ms), so
            // a row expiring at T ticks is reported once UtcNow reaches T + 600,000,000.
            Int64 val = DateTime.UtcNow.Ticks;
            // also purge old user after 60 secs ticks
            val -= 60 * 1000 * 10000;
			List<DbUserData> expiredItems = new List<DbUserData>();

			using (SQLiteCommand cmd = new SQLiteCommand(Connection))
			{
				cmd.CommandText = "SELECT contact,ocs_sip_uri,fs_sip_uri,expiry FROM " + TableName + " WHERE expiry <= @expiry;";
				cmd.Parameters.AddWithValue("@expiry", val);
                
				foreach (object o in ReadItems(cmd, ReadItem_from_GetExpiredItems))
				{
                    expiredItems.Add(o as DbUserData);
				}
			}
            return expiredItems;
        }

        /// <summary>
        /// Reads only the four selected columns; the rest of the returned object is filled with an
        /// empty string, 0 and false rather than stored values, so it identifies the row without
        /// mirroring it.
        /// </summary>
        public object ReadItem_from_GetExpiredItems(SQLiteDataReader dataReader)
        {
            string contact = dataReader.GetString(0);
            string ocsSipUri = dataReader.GetString(1);
            string fsSipUri = dataReader.GetString(2);
            Int64 junk = dataReader.GetInt64(3);

            DateTime expiryDateTimeUtc;
            try
            {
                // Bad ticks drop the row with a warning, as in ReadItem_from_GetUsers; valid ones
                // are logged in local time.
                expiryDateTimeUtc = new DateTime(junk, DateTimeKind.Utc);
                log.Info("Found expired contact '{0}', expiry: {1}", contact, expiryDateTimeUtc.ToLocalTime().ToString());
            }
            catch (ArgumentOutOfRangeException ex)
            {
                log.WarnException(string.Format("ExpireUsers: invalid expire {0} for contact '{1}'", junk, contact), ex);
                return null;
            }
            string ipAddr = string.Empty;
            int port = 0;
            string userAgent = string.Empty;
            Boolean isLocked = false;

            return new DbUserData(true, ocsSipUri, fsSipUri, contact, expiryDateTimeUtc, ipAddr, port, userAgent, isLocked, false, null);
        }

        /// <summary>
        /// INSERT OR REPLACE is keyed on contact, the primary key: a new contact adds a row, and an
        /// existing one has its row replaced with all ten values. ExpiryUtc goes in as raw Ticks
        /// with no conversion.
        /// </summary>
        public int AddUser(DbUserData dbUserData)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
				cmd.CommandText = "INSERT OR REPLACE INTO " + TableName + " (contact, ocs_sip_uri, expiry, ip_addr, port, user_agent, fs_sip_uri, is_locked, is_bypass_media,custom_headers) VALUES(@contact, @ocs_sip_uri, @expiry, @ip_addr, @port, @user_agent, @fs_sip_uri, @is_locked, @is_bypass_media, @custom_headers);";
                cmd.Parameters.AddWithValue("@contact", dbUserData.Contact);
                cmd.Parameters.AddWithValue("@ocs_sip_uri", dbUserData.OcsSipUri);
                cmd.Parameters.AddWithValue("@expiry", dbUserData.ExpiryUtc.Ticks);
                cmd.Parameters.AddWithValue("@ip_addr", dbUserData.IpAddr);
                cmd.Parameters.AddWithValue("@port", dbUserData.Port);
                cmd.Parameters.AddWithValue("@user_agent", dbUserData.UserAgent);
                cmd.Parameters.AddWithValue("@fs_sip_uri", dbUserData.FsSipUri);
                cmd.Parameters.AddWithValue("@is_locked", dbUserData.IsLocked);
				cmd.Parameters.AddWithValue("@is_bypass_media", dbUserData.IsBypassMedia);
                cmd.Parameters.AddWithValue("@custom_headers", dbUserData.CustomHeaders);
                string logString = string.Format("DB {0} add entry ['{1}', '{2}', {3}]", TableName, dbUserData.OcsSipUri, dbUserData.Contact, dbUserData.ExpiryUtc.ToString());
                return ExecuteNonQuery(cmd, logString);
            }
        }

        /// <summary>
        /// Rewrites every column except contact and ocs_sip_uri for the row with this contact; no
        /// match returns 0 and logs a not-found warning.
        /// </summary>
        public int UpdateUser(DbUserData dbUserData)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
				cmd.CommandText = "UPDATE " + TableName + " SET expiry = @expiry, ip_addr = @ip_addr, port = @port, user_agent = @user_agent, is_locked = @is_locked, fs_sip_uri = @fs_sip_uri, is_bypass_media = @is_bypass_media, custom_headers = @custom_headers WHERE contact= @contact;";
                cmd.Parameters.AddWithValue("@expiry", dbUserData.ExpiryUtc.Ticks);
                cmd.Parameters.AddWithValue("@ip_addr", dbUserData.IpAddr);
                cmd.Parameters.AddWithValue("@port", dbUserData.Port);
                cmd.Parameters.AddWithValue("@user_agent", dbUserData.UserAgent);
                cmd.Parameters.AddWithValue("@is_locked", dbUserData.IsLocked);
                cmd.Parameters.AddWithValue("@fs_sip_uri", dbUserData.FsSipUri);
				cmd.Parameters.AddWithValue("@is_bypass_media", dbUserData.IsBypassMedia);
                cmd.Parameters.AddWithValue("@contact", dbUserData.Contact);
				cmd.Parameters.AddWithValue("@custom_headers", dbUserData.CustomHeaders);
                string logString = string.Format("DB {0} update entry ['{1}', '{2}', {3}]", TableName, dbUserData.OcsSipUri, dbUserData.Contact, dbUserData.ExpiryUtc.ToString());
                return ExecuteNonQuery(cmd, logString);
            }
        }

        /// <summary>
        /// Writes only expiry, for refreshes where UpdateExiryOnlyRequired reports that nothing
        /// else changed.
        /// </summary>
        public int UpdateUserExpiryOnly(DbUserData dbUserData)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                cmd.CommandText = "UPDATE " + TableName + " SET expiry = @expiry WHERE contact= @contact;";
                cmd.Parameters.AddWithValue("@expiry", dbUserData.ExpiryUtc.Ticks);
                cmd.Parameters.AddWithValue("@contact", dbUserData.Contact);
                string logString = string.Format("DB {0} update expiry entry ['{1}', '{2}', {3}]", TableName, dbUserData.OcsSipUri, dbUserData.Contact, dbUserData.ExpiryUtc.ToString());
                return ExecuteNonQuery(cmd, logString);
            }
        }

        /// <summary>
        /// Writes only is_locked, the one field of DbUserData that can be changed after
        /// construction.
        /// </summary>
        public int UpdateUserIsLockedOnly(DbUserData dbUserData)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                cmd.CommandText = "UPDATE " + TableName + " SET is_locked = @is_locked WHERE contact= @contact;";
                cmd.Parameters.AddWithValue("@is_locked", dbUserData.IsLocked);
                cmd.Parameters.AddWithValue("@contact", dbUserData.Contact);
                string logString = string.Format("DB {0} update is_locked entry ['{1}', '{2}', {3}]", TableName, dbUserData.OcsSipUri, dbUserData.Contact, dbUserData.IsLocked);
                return ExecuteNonQuery(cmd, logString);
            }
        }

        /// <summary>
        /// Deleting no rows logs a warning, because no suppress flag is passed.
        /// </summary>
        public int DeleteUserContact(string contact)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                cmd.CommandText = "DELETE FROM " + TableName + " WHERE contact= @contact;";
                cmd.Parameters.AddWithValue("@contact", contact);
                string logString = string.Format("DB {0} delete entry '{1}'", TableName, contact);
                return ExecuteNonQuery(cmd, logString);
            }
        }

        /// <summary>
        /// Deletes rows whose expiry is at or before now, without the one-minute margin that
        /// GetExpiredItems uses, and without a warning when nothing matches.
        /// </summary>
        public int DeleteExpireUsers()
        {
            Int64 val = DateTime.UtcNow.Ticks;
            return DeleteExpiredItems(val);
        }

        #endregion

        // Timer to wake up periodically to check for expired entries
        // This causes timer callback to fire in number of seconds
        private const int _expireCheckPeriodSecs = 60;
        private TimerItem _expireTimerItem;

		/// <summary>
		/// Puts a 60-second TimerItem on the global timer wheel and starts it; the handler restarts
		/// it after each run, which makes the check repeat.
		/// </summary>
		public void StartExpireTimer()
		{
			_expireTimerItem = new TimerItem(GlobalTimerWheel.Instance.TmrWheel, TimeSpan.FromSeconds(_expireCheckPeriodSecs));
			_expireTimerItem.Expired += _expireTimerItem_Expired;

			_expireTimerItem.Start();
		}

		private void _expireTimerItem_Expired(object sender, EventArgs e)
		{
			TimerItem ti = sender as TimerItem;
			ExpireDbUserData();
			// Restarting only after the scan returns means each 60-second wait starts when the
			// previous scan ends.
			ti.Start();
		}

        // Event to signal expire on each user
		public event EventHandler<DbUserDataExpiredEventArgs> DbUserDataExpiredHandler;

		/// <summary>
		/// Raises the event once per expired row, with that row's data. Rows are not removed here,
		/// so a row still in the table is reported again on every later wakeup until something
		/// deletes it; with no subscribers the rows are read and discarded.
		/// </summary>
		public void ExpireDbUserData()
        {
            List<DbUserData> expiredDbUserDatas = GetExpiredItems();
            foreach (DbUserData x in expiredDbUserDatas)
            {
                if (this.DbUserDataExpiredHandler != null)
                {					
					this.DbUserDataExpiredHandler(this, new DbUserDataExpiredEventArgs(x));
                }
            }
            expiredDbUserDatas.Clear();
        }

    }

	/// <summary>
	/// Event data for DbUserDataExpiredHandler. It carries the row built by
	/// ReadItem_from_GetExpiredItems, in which only contact, both URIs and expiry come from the
	/// table.
	/// </summary>
	public class DbUserDataExpiredEventArgs : EventArgs
	{
		private DbUserData _dbUserData;

		public DbUserDataExpiredEventArgs( DbUserData dbUserData )
		{
			_dbUserData = dbUserData;			
		}

		public DbUserData DbUserData
		{
			get
			{
				return _dbUserData;
			}
		}
	}

}
