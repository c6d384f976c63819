/*
 * Stores target and server subscription pairs with their expiry in a SQLite table so they can be
 * reloaded after a restart. DbPR_TargetData carries one row, with the expiry held as UTC ticks.
 * SipPR_TargetDataDB creates and checks the table through its base class and reads every row back.
 * It writes single rows with insert-or-replace, updates expiries in one transaction, and deletes
 * rows by target, by target and server, or by expiry cutoff. The unique index on (target, server)
 * keeps at most one row per pair, and the insert-or-replace depends on it.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Tordalor.PresenceApi
{
    /// <summary>
    /// Provide a database of pervious target and expiry pair in case of system crush and restart
    /// All expired target will be removed on system starts
    /// Also on-expiry subscribed target will be cleared on starts
    /// </summary>
    public class DbPR_TargetData
    {
        string _server;
        string _target;
        /// <summary>
        /// Absolute expiry in UTC ticks (100 ns units), the same value that is written to and read
        /// from the expiry column.
        /// </summary>
        long _expiryUtcTicks;

        public DbPR_TargetData(string target, string server, long ticks)
        {
            _server = server;
            _target = target;
            _expiryUtcTicks = ticks;
        }

        public DbPR_TargetData(TargetSubscribeInfo subscribeRequest)
        {
            _server = subscribeRequest.NotifUrl;
            _target = subscribeRequest.Target;
            // Expires is taken as minutes from now, and NotifUrl becomes the server value; for
            // example Expires 30 gives the ticks of the current UTC time plus 30 minutes.
            _expiryUtcTicks = DateTime.UtcNow.AddMinutes(subscribeRequest.Expires).Ticks;
        }

        public string Server { get { return _server; } }
        public string Target { get { return _target; } }
        public Int64 ExpiryUtcTicks { get { return _expiryUtcTicks; } set { _expiryUtcTicks = value; } }
        /// <summary>
        /// Gives whole minutes left, truncated toward zero: 90 seconds left gives 1, 59 seconds
        /// gives 0. An expiry at or before now gives 0 without building a negative span.
        /// </summary>
        public int RemainExpiryMunutes()
        {
            return _expiryUtcTicks <= DateTime.UtcNow.Ticks ? 0 : (int)TimeSpan.FromTicks(_expiryUtcTicks - DateTime.UtcNow.Ticks).TotalMinutes;
        }
        /// <summary>
        /// True when both server and target match this instance, using ordinal case-sensitive
        /// string equality; the expiry is not compared.
        /// </summary>
        public bool UpdateExiryOnlyRequired(DbPR_TargetData dbTargetData)
        {
            return _server == dbTargetData._server && _target == dbTargetData._target;
        }
    }

    /// <summary>
    /// Upgrader for this database: it never asks for an upgrade or for the existing file to be
    /// deleted, and its Upgrade step runs no commands.
    /// </summary>
    class DbVersionUpgrade_SipPR_TargetDataDB : DbVersionUpgrade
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

    /// <summary>
    /// Sip P-GROUP delivery substitute API presence subscription database
    /// The Target specifies of who wants to get beat from who. When mutilple servers subscribe same target Item,
    /// these servers will get beat equally. Its actually N/n SA time for Outbound delievering, n is the number of
    /// servers. Thus this class does not do anything about the notification routeing.
    /// </summary>
    public class SipPR_TargetDataDB : SipDbDetails
    {
        /// <summary>
        /// Schema version passed to the base class together with the database file name and the
        /// table name.
        /// </summary>
        static int _schemaVersion = 1;

        public SipPR_TargetDataDB() : base("papi_target_data_subscription.s3db", _schemaVersion, "Subscription")
        {
        }

        protected override DbVersionUpgrade GetDbVersionUpgrader()
        {
            return new DbVersionUpgrade_SipPR_TargetDataDB();
        }

        /// <summary>
        /// Creates the table first and its two indexes after it, because an index cannot be built
        /// on a missing table. The unique index on target and server makes a second row for the
        /// same pair a conflict, which AddSubscription resolves as a replacement. Any SQLite error
        /// is logged as fatal and rethrown to the caller.
        /// </summary>
        protected override void InitDb(SQLiteCommand cmd)
        {
            string cmdText =
@"
CREATE TABLE [subscription] (
[target] VARCHAR(200) NOT NULL,
[server] VARCHAR(200) NOT NULL,
[expiry] INTEGER  NOT NULL,
[spare] VARCHAR(200)
);";
            string cmdTextIdwxpiry =
@"
CREATE INDEX [idx_expiry] ON [subscription](
[expiry]  ASC
);";
            string cmdTextTgtSvr =
@"
CREATE UNIQUE INDEX [idx_target_server] ON [subscription](
[target], [server]
);";
            try
            {
                cmd.CommandText = cmdText;
                cmd.ExecuteNonQuery();

                cmd.CommandText = cmdTextIdwxpiry;
                cmd.ExecuteNonQuery();

                cmd.CommandText = cmdTextTgtSvr;
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlCreateTableFailure,
                    ex, "Create table/index error");
                throw;
            }
        }

        protected override void VerifyDb(SQLiteCommand cmd)
        {
            try
            {
                // A cheap query that fails if the table or its expiry column is missing. SQLite
                // returns COUNT as a 64-bit integer, which is why the result is cast to long.
                cmd.CommandText = @"SELECT Count(expiry) FROM subscription";
                long rows = (long)cmd.ExecuteScalar();
                log.Info("Registration DB opened OK with {0} initial rows", rows);
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlDbVerificationFailure,
                    ex, "Database verification failed");
                throw;
            }
        }

        public static bool IsValidUtcTicks(Int64 utcTicks)
        {
            // Accepts only ticks strictly inside the DateTime range, so 0 (DateTime.MinValue),
            // DateTime.MaxValue.Ticks and any negative value are all rejected.
            return utcTicks > DateTime.MinValue.Ticks && utcTicks < DateTime.MaxValue.Ticks ? true : false;
        }

        public List<DbPR_TargetData> GetSubscriptions()
        {
            var ret = new List<DbPR_TargetData>();
            using (var cmdSelectSubscription = new SQLiteCommand(Connection))
            {
                // The column order here must match the reader indices 0, 1 and 2 used in
                // ReadItem_from_GetSubscriptions.
                cmdSelectSubscription.CommandText = "SELECT target,server,expiry FROM " + TableName;
                foreach (var item in ReadItems(cmdSelectSubscription, ReadItem_from_GetSubscriptions))
                {
                    ret.Add(item as DbPR_TargetData);
                }
            }

            return ret;
        }

        /// <summary>
        /// Row reader handed to ReadItems: maps target, server and expiry to a DbPR_TargetData. If
        /// the stored ticks fall outside the DateTime range, it logs a warning and returns null
        /// instead.
        /// </summary>
        public object ReadItem_from_GetSubscriptions(SQLiteDataReader dataReader)
        {
            string target = dataReader.GetString(0);
            string server = dataReader.GetString(1);
            long ticks = dataReader.GetInt64(2);
            if (!IsValidUtcTicks(ticks))
            {
                log.Warn("Invalid expiry ticks: {0}", ticks);
                return null;
            }

            return new DbPR_TargetData(target, server, ticks);
        }

        public int AddSubscription(DbPR_TargetData targetData)
        {
            // If this subscription enties already exist in DB, simply update its expiry time
            using (var cmdInsertSubscription = new SQLiteCommand(Connection))
            {
                // Because of the unique index on (target, server), a row that already exists for
                // the pair is deleted and inserted again with the new expiry. That row's spare
                // column therefore ends up NULL.
                cmdInsertSubscription.CommandText = "INSERT OR REPLACE INTO " + TableName + " (target,server,expiry) VALUES(@target,@server,@expiry);";
                cmdInsertSubscription.Parameters.AddWithValue("@target", targetData.Target);
                cmdInsertSubscription.Parameters.AddWithValue("@server", targetData.Server);
                cmdInsertSubscription.Parameters.AddWithValue("@expiry", targetData.ExpiryUtcTicks);

                string info = string.Format("DB {0} add entry ['{1}', '{2}', remain {3} min]", TableName,
                    targetData.Target, targetData.Server, targetData.RemainExpiryMunutes());
                return ExecuteNonQuery(cmdInsertSubscription, info);
            }
        }

        /// <summary>
        /// Only update expiry
        /// </summary>
        public int UpdateMultiExpiryOnly(List<DbPR_TargetData> targetDataCollection)
        {
            // Adds up whatever the base ExecuteNonQuery returns for each update. Rows for pairs
            // not already in the table are not created, since only UPDATE is used.
            int modifiedCount = 0;
            try
            {
                // All updates run inside one transaction; they are only kept if Commit is reached.
                using (var dbTran = Connection.BeginTransaction())
                {
                    foreach (var item in targetDataCollection)
                    {
                        // An item with out-of-range ticks is not written. Instead its
                        // ExpiryUtcTicks is overwritten with the current UTC time on the caller's
                        // own object.
                        if (!IsValidUtcTicks(item.ExpiryUtcTicks))
                        {
                            log.Warn("Invalid expiry ticks: {0}", item.ExpiryUtcTicks);
                            item.ExpiryUtcTicks = DateTime.UtcNow.Ticks;
                        }
                        else
                        {
                            using (var cmd = new SQLiteCommand(Connection))
                            {
                                cmd.CommandText = "UPDATE " + TableName + " SET expiry=@expiry WHERE target=@target AND server=@server;";
                                cmd.Parameters.AddWithValue("@expiry", item.ExpiryUtcTicks);
                                cmd.Parameters.AddWithValue("@target", item.Target);
                                cmd.Parameters.AddWithValue("@server", item.Server);
                                string info = string.Format("DB {0} update entry ['{1}', '{2}', {3}, remain {4} min]",
                                    TableName, item.Target, item.Server, item.ExpiryUtcTicks.ToString(), item.RemainExpiryMunutes());
                                modifiedCount += ExecuteNonQuery(cmd, info);
                            }
                        }
                    }

                    dbTran.Commit();
                }
            }
            catch (SQLiteException ex)
            {
                // The exception is logged and not rethrown. The transaction is disposed without
                // Commit, which rolls it back, and the count gathered before the failure is
                // returned.
                log.WarnException(string.Format("DB update multiple expiry failed"), ex);
            }

            return modifiedCount;
        }

        public int DeleteTarget(string target)
        {
            // Removes every row for the target, across all servers.
            return Delete_Where_StringEqual("target", target, true);
        }

        public int DeleteTargetByServer(string target, string server)
        {
            // Removes only the row for this target and server pair.
            return Delete_Where_BothTwoStringsEqual("target", target, "server", server);
        }

        public int DeleteListOfTargets(List<string> targetList)
        {
            return Delete_Where_StringEqual("target", targetList);
        }

        public int DeleteListOfTargetsByServer(List<string> targetList, List<string> serverList)
        {
            return Delete_Where_BothTwoStringsEqual("target", targetList, "server", serverList);
        }

        public int ExpireSubscriptions()
        {
            // Passes the current UTC ticks as the cutoff to the base DeleteExpiredItems, which
            // matches the time base the expiry column is written in.
            return DeleteExpiredItems(DateTime.UtcNow.Ticks);
        }
    }
}
