/*
 * Keeps a SQLite cache of SIP subscriptions, one row per raw target and user pair, on top of the
 * SipDbDetails base class. That base class supplies the connection, the table name, row reading,
 * command execution and deletion of expired rows. The constructor hands the base class the file
 * name, schema version and table name, and the overrides create the schema on a new file, check it
 * on open and supply the upgrader. Reads turn rows into SubscribeData through
 * ReadItem_from_GetSubscriptions. Writes insert or replace a whole row, refresh only the expiry
 * inside one transaction, or delete by owner, and expiry is kept as UTC DateTime ticks throughout.
 */
using Tordalor.HttpApi;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace Tordalor.Blf
{
    /// <summary>
    /// Data access logic for caching SIP subscriptions.
    /// </summary>
    public class SipSubscribeDB : SipDbDetails
    {
        /// <summary>
        /// Schema version handed to the base class together with the database file name and the
        /// table name.
        /// </summary>
        private static int _schemaVersion = 4;

        public SipSubscribeDB() : base("fs_subscription.s3db", _schemaVersion, "Subscription")
        {
        }

        protected override DbVersionUpgrade GetDbVersionUpgrader()
        {
            return new DbVersionUpgrade_SipSubscribeDB();
        }

        /// <summary>
        /// Builds the schema on a fresh file. The table comes first because both indexes refer to
        /// it, then an ascending index on expiry, then a unique index on raw_target plus fs_user.
        /// That unique index is what lets the INSERT OR REPLACE in AddSubscription overwrite an
        /// existing pair instead of adding a second row.
        /// </summary>
        protected override void InitDb(SQLiteCommand cmd)
        {
            string createTableSql = @"
CREATE TABLE [subscription] (
[raw_target] VARCHAR(200) NOT NULL,
[fs_user] VARCHAR(200) NOT NULL,
[expiry] INTEGER  NOT NULL,
[resolved_uri] VARCHAR(200),
[owner_uri] VARCHAR(200) NOT NULL,
[spare] VARCHAR(200)
);";
            string createIndexSql = @"
CREATE INDEX [idx_expiry] ON [subscription](
[expiry]  ASC
);";

            string createIndexSql1 = @"
CREATE UNIQUE INDEX [raw_target_sub] ON [subscription](
[raw_target], [fs_user]
);";

            try
            {
                cmd.CommandText = createTableSql;
                cmd.ExecuteNonQuery();

                cmd.CommandText = createIndexSql;
                cmd.ExecuteNonQuery();

                cmd.CommandText = createIndexSql1;
                cmd.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlCreateTableFailure, ex, "Create table/index error");
                // Rethrowing after the fatal log keeps the caller from going on with a partly
                // built schema.
                throw;
            }
        }

        /// <summary>
        /// The count query fails with a SQLiteException if the table or its expiry column is
        /// missing, and that failure is logged as fatal and rethrown. The row count itself is only
        /// logged.
        /// </summary>
        protected override void VerifyDb(SQLiteCommand cmd)
        {
            try
            {
                cmd.CommandText = "SELECT Count(expiry) FROM subscription";
                long itemCount = (long)cmd.ExecuteScalar();
                log.Info("Registration DB opened OK with {0} initial rows", itemCount);
            }
            catch (SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlDbVerificationFailure, ex, "Database verification failed");
                throw;
            }
        }

        /// <summary>
        /// Accepts only ticks strictly between DateTime.MinValue and DateTime.MaxValue. This
        /// rejects 0 (the MinValue ticks), any negative value and MaxValue itself, so any accepted
        /// value can be turned into a DateTime.
        /// </summary>
        public static bool IsValidUtcTicks(long utcTicks)
        {
            return ((utcTicks > DateTime.MinValue.Ticks) && (utcTicks < DateTime.MaxValue.Ticks));
        }

        /// <summary>
        /// Returns a list of subscriptions from DB.
        /// </summary>
        public List<SubscribeData> GetSubscriptions()
        {
            List<SubscribeData> subscriptions = new List<SubscribeData>();
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // No filter, so every row is read; the column order here is the order in which
                // ReadItem_from_GetSubscriptions reads by index.
                cmd.CommandText = "SELECT raw_target,fs_user,expiry,resolved_uri,owner_uri FROM " + TableName;
                foreach (object itemObj in ReadItems(cmd, ReadItem_from_GetSubscriptions))
                {
                    // The cast uses as, so a null item stays null instead of throwing.
                    subscriptions.Add(itemObj as SubscribeData);
                }
            }
            return subscriptions;
        }

        public List<SubscribeData> GetOwnerSubscriptions(string ownerUri)
        {
            List<SubscribeData> subscriptions = new List<SubscribeData>();
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // Same columns and order as GetSubscriptions, limited to one owner through a bound
                // parameter; an owner with no rows gives an empty list.
                cmd.CommandText = "SELECT raw_target,fs_user,expiry,resolved_uri,owner_uri FROM " + TableName + " WHERE owner_uri=@owner_uri";
                cmd.Parameters.AddWithValue("@owner_uri", ownerUri);
                foreach (object itemObj in ReadItems(cmd, ReadItem_from_GetSubscriptions))
                {
                    subscriptions.Add(itemObj as SubscribeData);
                }
            }
            return subscriptions;
        }

        /// <summary>
        /// Maps one row by position: 0 raw_target, 1 fs_user, 2 expiry, 3 resolved_uri, 4
        /// owner_uri. Only resolved_uri is nullable in the schema, so only it is checked with
        /// IsDBNull. A row whose expiry fails IsValidUtcTicks is logged and returned as null; a
        /// valid row becomes a SubscribeData marked as coming from the database.
        /// </summary>
        public object ReadItem_from_GetSubscriptions(SQLiteDataReader dataReader)
        {
            string rawTarget = dataReader.GetString(0);
            string fsUser = dataReader.GetString(1);
            long expiry = dataReader.GetInt64(2);
            string resolvedUri = dataReader.IsDBNull(3) ? null : dataReader.GetString(3);
            string ownerUri = dataReader.GetString(4);

            if (!IsValidUtcTicks(expiry))
            {
                log.Warn("Invalid expiry ticks: {0}", expiry);
                return null;
            }
            return new SubscribeData(SubscribeData.EntrySource.FromDb, fsUser, rawTarget, expiry) { ResolvedUri = resolvedUri, OwnerUri = ownerUri };
        }

        public int AddSubscription(SubscribeData subscribeData)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // With the unique raw_target and fs_user index, adding the same pair twice leaves
                // a single row holding the latest expiry, resolved URI and owner.
                cmd.CommandText = "INSERT OR REPLACE INTO " + TableName + " (raw_target,fs_user,expiry,resolved_uri,owner_uri) VALUES(@raw_target,@fs_user,@expiry,@resolved_uri,@owner_uri);";
                cmd.Parameters.AddWithValue("@raw_target", subscribeData.RawTarget);
                cmd.Parameters.AddWithValue("@fs_user", subscribeData.FsUser);
                cmd.Parameters.AddWithValue("@expiry", subscribeData.ExpiryUtcTicks);
                cmd.Parameters.AddWithValue("@resolved_uri", subscribeData.ResolvedUri);
                cmd.Parameters.AddWithValue("@owner_uri", subscribeData.OwnerUri);
                string logStr = string.Format("DB {0} add entry ['{1}', '{2}']", TableName, subscribeData.RawTarget, subscribeData.FsUser);
                return ExecuteNonQuery(cmd, logStr);
            }
        }

        /// <summary>
        /// Writes only the expiry of each listed subscription, all inside one transaction so the
        /// updates commit together. An entry with out-of-range ticks is not written; its in-memory
        /// expiry is set to the current UTC time and its UpdateDbExpiryNeeded flag is cleared. A
        /// SQLiteException is logged and not rethrown, and because Commit is then never reached,
        /// disposing the transaction rolls back the updates made so far.
        /// </summary>
        public int UpdateMultiExpiryOnly(List<SubscribeData> subscribeDataCollection)
        {
            int numUpdated = 0;
            try
            {
                using (SQLiteTransaction transaction = Connection.BeginTransaction())
                {
                    foreach (var subscribeData in subscribeDataCollection)
                    {
                        if (!IsValidUtcTicks(subscribeData.ExpiryUtcTicks))
                        {
                            log.Warn("Invalid expiry ticks: {0}", subscribeData.ExpiryUtcTicks);
                            subscribeData.ExpiryUtcTicks = DateTime.UtcNow.Ticks;
                            subscribeData.UpdateDbExpiryNeeded = false;
                            continue;
                        }
                        using (SQLiteCommand cmd = new SQLiteCommand(Connection))
                        {
                            cmd.CommandText = "UPDATE " + TableName + " SET expiry=@expiry WHERE raw_target=@raw_target AND fs_user=@fs_user;";
                            cmd.Parameters.AddWithValue("@expiry", subscribeData.ExpiryUtcTicks);
                            cmd.Parameters.AddWithValue("@raw_target", subscribeData.RawTarget);
                            cmd.Parameters.AddWithValue("@fs_user", subscribeData.FsUser);
                            string logStr = string.Format("DB {0} update entry ['{1}', '{2}', {3}]", TableName, subscribeData.RawTarget, subscribeData.FsUser, subscribeData.ExpiryUtcTicks.ToString());
                            // The total is the sum of what the base ExecuteNonQuery returns for
                            // each update.
                            numUpdated += ExecuteNonQuery(cmd, logStr);
                        }
                        subscribeData.UpdateDbExpiryNeeded = false;
                    }
                    transaction.Commit();
                }
            }
            catch (SQLiteException ex)
            {
                log.WarnException(string.Format("DB update multiple expiry failed"), ex);
            }
            return numUpdated;
        }

        public int DeleteOwnerTargets(string ownerSipUri)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                // Removes every row of the given owner, whatever its target or user.
                cmd.CommandText = "DELETE FROM " + TableName + " WHERE owner_uri= @owner_uri;";
                cmd.Parameters.AddWithValue("@owner_uri", ownerSipUri);
                string logStr = string.Format("DB {0} delete entry '{1}'", TableName, ownerSipUri);
                return ExecuteNonQuery(cmd, logStr);
            }
        }

        /// <summary>
        /// Deletes expired subscriptions from the database.
        /// Returns the number of records deleted.
        /// </summary>
        public int ExpireSubscriptions()
        {
            // Rows are judged against the current UTC ticks, the same unit stored in the expiry
            // column.
            return DeleteExpiredItems(DateTime.UtcNow.Ticks);
        }
    }
}
