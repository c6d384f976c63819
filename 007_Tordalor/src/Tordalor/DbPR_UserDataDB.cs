/*
 * Keeps one registration row per user and server pair in a SQLite table, with expiry stored as UTC
 * DateTime ticks plus an IM flag. DbPR_UserData carries a row in memory; SipPR_UserDataDB creates
 * the table and indexes, checks they can be read, and offers insert-or-replace, expiry updates,
 * deletes and reads through the Connection, TableName, ReadItems and ExecuteNonQuery it inherits.
 * Expired rows are listed by GetExpiredItems with a one-minute margin, handed one at a time to
 * subscribers by RaiseEventOfExpiredItems, and removed through ExpireUsers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using NLog;

namespace Tordalor
{
    /// <summary>
    /// One registration: user and host parts of a SIP URI plus an absolute UTC expiry. Server and
    /// User cannot change after construction; expiry and the IM flag can.
    /// </summary>
    public class DbPR_UserData
    {
        private string _server; // Host part of user sip URI
        private string _user; // User part of ip URI
        private DateTime _expiryUtc;
        private bool _isProvideIM;

        /// <summary>
        /// Truncates toward zero: an expiry 90 seconds ahead gives 1, and any expiry at or before
        /// now gives 0, never a negative count.
        /// </summary>
        public int RemainExpiryMunutes()
        {
            if (_expiryUtc.Ticks <= DateTime.UtcNow.Ticks)
            {
                return 0;
            }
            else
            {
                return (int)(TimeSpan.FromTicks(_expiryUtc.Ticks - DateTime.UtcNow.Ticks).TotalMinutes);
            }
        }

        // This is a "DELETE" non-empty dbUserData with empty expiry
        public DbPR_UserData(string user, string server, bool isProvideIM)
        {
            this._server = server;
            this._user = user;
            this._expiryUtc = DateTime.MinValue; // In the past
            this._isProvideIM = isProvideIM;
        }

        public DbPR_UserData(string user, string server, int expiryMinutes, bool isProvideIM)
        {
            this._server = server;
            this._user = user;
            // Minutes count from the moment of construction; a negative value gives an expiry
            // already in the past.
            this._expiryUtc = DateTime.UtcNow.AddMinutes(expiryMinutes);
            this._isProvideIM = isProvideIM;
        }

        public DbPR_UserData(string user, string server, long expiryTicks, bool isProvideIM)
        {
            this._server = server;
            this._user = user;
            // Ticks must lie between DateTime.MinValue.Ticks and DateTime.MaxValue.Ticks,
            // otherwise the DateTime constructor throws ArgumentOutOfRangeException.
            this._expiryUtc = new DateTime(expiryTicks, DateTimeKind.Utc);
            this._isProvideIM = isProvideIM;
        }

        // Getters only: SO we don't mix _writingDatabase by changing values after items were added
        public string Server { get { return _server; } }
        public string User { get { return _user; } }
        public DateTime ExpiryUtc { 
            get { return this._expiryUtc; }
            set { this._expiryUtc = value; } 
        }
        public bool IsProvideIM
        {
            get { return this._isProvideIM; }
            set { this._isProvideIM = value; }
        }
        
        /// <summary>
        /// True when both entries name the same user and server, ignoring expiry and the IM flag;
        /// strings compare by value, and the argument is dereferenced, so it must not be null.
        /// </summary>
        public bool UpdateExiryOnlyRequired(DbPR_UserData dbUserData)
        {
            return this._server == dbUserData._server &&
                this._user == dbUserData._user;
        }
    }
    
    /// <summary>
    /// Answers no both to upgrading and to deleting the existing file, and Upgrade does nothing.
    /// </summary>
    class DbVersionUpgrade_SipPR_UserDataDB : DbVersionUpgrade
    {
        public override bool IsNeedUpgradeVersion()
        {
            return false;
        }
        public override void Upgrade(SQLiteCommand cmd)
        {
        }
        public override bool IsDeleteExistingFile()
        {
            return false;
        }
    }
    public class SipPR_UserDataDB : SipDbDetails
    {
        /// <summary>
        /// Schema version handed to the base constructor with the file name and the table name.
        /// </summary>
        private static int _schemaVersion = 3;
        public static SipPR_UserDataDB db; // Global reference provided in SipDbDetails
                
        public SipPR_UserDataDB() : base("papi_user_data_registration.s3db", _schemaVersion, "Registration")
        {
        }
        

        override protected DbVersionUpgrade GetDbVersionUpgrader()
        {
            return new DbVersionUpgrade_SipPR_UserDataDB();
        }

        override protected void InitDb(SQLiteCommand cmd)
        {
            // Hint: SQLite has no bool - we will use 0/1 instead
            string sqlStmt = "\r\nCREATE TABLE [registration] (\r\n[user] VARCHAR(256) NOT NULL,\r\n[server] VARCHAR(200) NOT NULL,\r\n[expiry] INTEGER  NOT NULL,\r\n[provide_IM] BOOLEAN  NOT NULL,\r\n[spare] VARCHAR(200)\r\n);";
            string sqlStmt2 = "\r\nCREATE UNIQUE INDEX [idx_user_server] ON [registration](\r\n[user], [server]\r\n);\r\nCREATE INDEX [idx_expiry] ON [registration](\r\n[expiry]  ASC\r\n);\r\n";
        
            try
            {
                // The table statement must run before the index statement, which refers to it; the
                // unique index on user and server is what makes AddItem's INSERT OR REPLACE
                // overwrite an existing pair instead of adding a second row. Any failure is logged
                // as fatal and rethrown.
                cmd.CommandText = sqlStmt;
                cmd.ExecuteNonQuery();
                cmd.CommandText = sqlStmt2;
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlCreateTableFailure, ex, "Create table/index error");
                throw;
            }
        }

        override protected void VerifyDb(SQLiteCommand cmd)
        {
            // Check we know how to access DB
            try
            {
                cmd.CommandText = "SELECT Count(expiry) FROM registration";
                // SQLite returns COUNT as a 64-bit integer, hence the cast to long; a missing
                // table or column raises SQLiteException, logged as fatal and rethrown.
                long rows = (long)cmd.ExecuteScalar();
                log.Info("Registration DB opened OK with {0} initial rows", rows);
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlDbVerificationFailure, ex, "Database verification failed");
                throw;
            }
        }

        /// <summary>
        /// Returns every row, expired or not, since the query has no WHERE clause; each row becomes
        /// an entry through ReadItem_from_GetUsers.
        /// </summary>
        public List<DbPR_UserData> GetUsers()
        {
            var returnedList = new List<DbPR_UserData>();
            using (var cmd = new SQLiteCommand(Connection))
            {
                // Hint: SQLite DISTINCT stmt is quite slow compared to direct read
                cmd.CommandText = "SELECT user,server,expiry,provide_IM FROM " + TableName;
                foreach (var item in ReadItems(cmd, ReadItem_from_GetUsers))
                {
                    returnedList.Add(item as DbPR_UserData);
                }
            }
            return returnedList;
        }

        public object ReadItem_from_GetUsers(SQLiteDataReader dataReader)
        {
            string user = dataReader.GetString(0);
            string server = dataReader.GetString(1);
            long expiryTicks = dataReader.GetInt64(2);
            bool isProvideIM = dataReader.GetBoolean(3);

            DateTime expiryUtc;
            try
            {
                // Stored ticks outside the DateTime range throw here; such a row is logged and
                // returned as null instead of ending the read.
                expiryUtc = new DateTime(expiryTicks, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                log.WarnException(String.Format("DateTime create error for '{0}' with {1} ticks", server, expiryTicks), ex);
                return null;
            }
            // Keeps the stored expiry, unlike ReadItem_from_GetExpiredItems.
            return new DbPR_UserData(user, server, isProvideIM) { ExpiryUtc = expiryUtc };
        }

        // Returns number of rows added (1) or 0
        public int AddItem(DbPR_UserData dbUserData)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // An existing row for the same user and server is replaced, overwriting its expiry
                // and IM flag.
                cmd.CommandText = "INSERT OR REPLACE INTO " + TableName + " (user, server, expiry, provide_IM) VALUES(@user, @server, @expiry, @provide_IM);";
                cmd.Parameters.AddWithValue("@user", dbUserData.User);
                cmd.Parameters.AddWithValue("@server", dbUserData.Server);
                cmd.Parameters.AddWithValue("@expiry", dbUserData.ExpiryUtc.Ticks);
                cmd.Parameters.AddWithValue("@provide_IM", dbUserData.IsProvideIM);
                string cmdDescription = String.Format("DB {0} add entry ['{1}', '{2}', {3}]",
                TableName, dbUserData.Server, dbUserData.User, dbUserData.ExpiryUtc.ToString());
                return ExecuteNonQuery(cmd, cmdDescription);
            }
        }

        public int UpdateItem(DbPR_UserData dbUserData)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // Touches only the expiry of the matching pair; the IM flag is left as stored, and
                // a pair with no row is not inserted.
                cmd.CommandText = "UPDATE " + TableName + " SET expiry = @expiry WHERE user= @user AND server= @server;";
                cmd.Parameters.AddWithValue("@expiry", dbUserData.ExpiryUtc.Ticks);
                cmd.Parameters.AddWithValue("@server", dbUserData.Server);
                cmd.Parameters.AddWithValue("@user", dbUserData.User);
                string cmdDescription = String.Format("DB {0} update entry ['{1}', '{2}', {3}]",
                TableName, dbUserData.Server, dbUserData.User, dbUserData.ExpiryUtc.ToString());
                return ExecuteNonQuery(cmd, cmdDescription);
            }
        }

        public int UpdateExpiry(DbPR_UserData dbUserData, ref int rows)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // Same statement as UpdateItem, with its own log description.
                cmd.CommandText = "UPDATE " + TableName + " SET expiry = @expiry WHERE user= @user AND server= @server;";
                cmd.Parameters.AddWithValue("@expiry", dbUserData.ExpiryUtc.Ticks);
                cmd.Parameters.AddWithValue("@server", dbUserData.Server);
                cmd.Parameters.AddWithValue("@user", dbUserData.User);
                string cmdDescription = String.Format("DB {0} update expiry entry ['{1}', '{2}', {3}]",
                TableName, dbUserData.Server, dbUserData.User, dbUserData.ExpiryUtc.ToString());
                return ExecuteNonQuery(cmd, cmdDescription);
            }
        }

        // Returns number of rows deleted (can be 0 or more)
        public int DeleteUser(string user)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // Matches on user only, so one call removes that user's rows for every server.
                cmd.CommandText = "DELETE FROM " + TableName + " WHERE user= @user;";
                cmd.Parameters.AddWithValue("@user", user);
                string cmdDescription = String.Format("DB {0} delete entry '{1}'", TableName, user);
                return ExecuteNonQuery(cmd, cmdDescription, true);
            }
        }

        public int DeleteUserByServer(string user, string server)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // Removes at most one row, given the unique index on user and server.
                cmd.CommandText = "DELETE FROM " + TableName + " WHERE user= @user AND server= @server;";
                cmd.Parameters.AddWithValue("@server", server);
                cmd.Parameters.AddWithValue("@user", user);
                string cmdDescription = String.Format("DB {0} delete entry ['{1}', '{2}']", TableName, server, user);
                return ExecuteNonQuery(cmd, cmdDescription);
            }
        }

        public int ExpireUsers()
        {
            // 15/3/2015 - used UTC Ticks
            return DeleteExpiredItems(DateTime.UtcNow.Ticks);
        }

        // Returns all entries expired more than 1 minute ago
        public List<DbPR_UserData> GetExpiredItems()
        {
            long nowUtcTicks = DateTime.UtcNow.Ticks;
            // Give 1 munute contingency by decrease nanoTicks of 1 minute from currentTicks
            nowUtcTicks -= 600000000L;
            var returnedList = new List<DbPR_UserData>();
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                cmd.CommandText = "SELECT user,server,expiry,provide_IM FROM " + TableName + " WHERE expiry <= @expiry;";
                cmd.Parameters.AddWithValue("@expiry", nowUtcTicks);
                foreach (var item in ReadItems(cmd, ReadItem_from_GetExpiredItems))
                {
                    returnedList.Add(item as DbPR_UserData);
                }
            }
            return returnedList;
        }

        public object ReadItem_from_GetExpiredItems(SQLiteDataReader dataReader)
        {
            string user = dataReader.GetString(0);
            string server = dataReader.GetString(1);
            long expiryTicks = dataReader.GetInt64(2);
            bool isProvideIM = dataReader.GetBoolean(3);

            try
            {
                // The DateTime is built only to validate the ticks and log the time in local form;
                // it is not kept.
                var expiryUtc = new DateTime(expiryTicks, DateTimeKind.Utc);
                log.Info("Found expired user ['{0}', '{1}'], expiry: {2}", user, server, expiryUtc.ToLocalTime().ToString());
            }
            catch (ArgumentOutOfRangeException ex)
            {
                log.WarnException(string.Format("ExpireUsers: invalid expire {0} for ['{1}', '{2}']", expiryTicks, user, server), ex);
                return null;
            }
            // The three-argument constructor sets DateTime.MinValue as expiry, so the returned
            // entry does not carry the stored expiry.
            return new DbPR_UserData(user, server, isProvideIM);
        }

        public event EventHandler<DbPR_UserDataExpiredEventArgs> DbUserDataExpiredHandler;
        
        /// <summary>
        /// Raises the event once per list entry, in list order, on the calling thread; with no
        /// subscribers nothing happens, and null entries are passed on as they are.
        /// </summary>
        public void RaiseEventOfExpiredItems(List<DbPR_UserData> expiredUsersList)
        {
            foreach (DbPR_UserData dbUserData in expiredUsersList)
            {
                if (DbUserDataExpiredHandler != null)
                {
                    DbUserDataExpiredHandler(this, new DbPR_UserDataExpiredEventArgs(dbUserData));
                }
            }
        }
    }

    /// <summary>
    /// Carries one expired entry to DbUserDataExpiredHandler subscribers.
    /// </summary>
    public class DbPR_UserDataExpiredEventArgs : EventArgs
    {
        private DbPR_UserData _dbUserData;

        public DbPR_UserDataExpiredEventArgs(DbPR_UserData dbUserData)
        {
            this._dbUserData = dbUserData;
        }

        public DbPR_UserData DbUserData { get { return _dbUserData; } }
    }

}
