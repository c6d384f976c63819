/*
 * Stores recovery data in a local SQLite file: DNS SRV records grouped by name and, per user, the
 * registrars that user registered to. The constructor opens the file, or creates the schema with
 * InitDb when the file cannot be opened, then brings it to the current version with
 * UpgradeDbIfNeeded and checks it with VerifyDb. If the upgrade or verification fails on the first
 * pass, the file is deleted and the loop runs again; a second failure is fatal. The four data
 * methods share one connection under _dbLock, and they log and swallow their own failures.
 */
using Tordalor;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Tordalor.Recovery
{
    public class RecoveryDb
    {
        /// <summary>
        /// Opens, creates, upgrades and verifies the database before the object can be used; any
        /// exception thrown from here means no usable recovery DB.
        /// </summary>
        public RecoveryDb()
        {
            {
                // FailIfMissing makes Open fail on a missing file instead of creating an empty one
                // with no tables; the State check below then sends the missing file to the create
                // branch. SyncMode Off lets SQLite skip waiting for writes to reach disk.
                System.Data.SQLite.SQLiteConnectionStringBuilder connectionStrBldr = new System.Data.SQLite.SQLiteConnectionStringBuilder();
                connectionStrBldr.DataSource = _dbFileName;
                connectionStrBldr.SyncMode = System.Data.SQLite.SynchronizationModes.Off;
                connectionStrBldr.FailIfMissing = true;

                _connection = new System.Data.SQLite.SQLiteConnection(connectionStrBldr.ConnectionString);
            }

            int attempts;
            // At most two passes; the second exists only to rebuild the file after the first pass
            // failed to upgrade or verify it.
            for (attempts = 0; attempts < 2; attempts++)
            {
                try
                {
                    _connection.Open();
                }
                catch (System.Data.SQLite.SQLiteException ex)
                {
                    log.WarnException("Recovery SQLiteConnection open exception", ex);
                }

                // Open failures above are only logged, so the connection state decides. With
                // FailIfMissing turned off, Open can create the file, and InitDb then writes every
                // batch.
                if (_connection.State != System.Data.ConnectionState.Open)
                {
                    System.Data.SQLite.SQLiteConnectionStringBuilder connectionStrBldr = new System.Data.SQLite.SQLiteConnectionStringBuilder(_connection.ConnectionString);
                    log.Info("Trying to create recovery DB");
                    connectionStrBldr.FailIfMissing = false;
                    _connection.ConnectionString = connectionStrBldr.ConnectionString;

                    try
                    {
                        _connection.Open();
                        InitDb();
                    }
                    catch (System.Data.SQLite.SQLiteException e)
                    {
                        // A failure to create or initialise a fresh file is fatal at once, without
                        // a second pass.
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlOpenConnectionFailure, e, "SQLiteConnection open exception creating new DB. Aborting");
                        throw;
                    }
                }

                try
                {
                    UpgradeDbIfNeeded();
                    VerifyDb();
                }
                catch (Exception e)
                {
                    // On the first pass the connection is closed and the file deleted before
                    // looping; a second-pass failure is rethrown to the caller.
                    if (attempts > 0)
                    {
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.InitRecoveryDbFailure, e, "Failed to init recovery DB second time");
                        throw;
                    }

                    _connection.Close();

                    try
                    {
                        File.Delete(_dbFileName);
                    }
                    catch (Exception ex2)
                    {
                        // A failed delete is logged, and the loop still continues, so the next
                        // pass reopens whatever file remains.
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.DeletingDbFileFailure, ex2, @"Error deleting recovery db file '{0}' after init fail", _dbFileName);
                    }
                    continue;
                }

                // Reached only after UpgradeDbIfNeeded and VerifyDb both succeed.
                break;
            }
        }

        /// <summary>
        /// Safe to call when the constructor set the connection; errors from closing or disposing
        /// are logged and not rethrown.
        /// </summary>
        public void Terminate()
        {
            if (_connection != null)
            {
                try
                {
                    // The using block disposes the connection after Close.
                    using (_connection)
                    {
                        _connection.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.WarnException("Error terminating recovery DB", ex);
                }
            }
        }

        /// <summary>
        /// Builds a fresh schema by replaying every batch in _dbCreateSql, then records the batch
        /// count as the version.
        /// </summary>
        private void InitDb()
        {
            try
            {
                // All batches run in one transaction, so a failure commits no partly built schema.
                using (System.Data.SQLite.SQLiteTransaction transaction = _connection.BeginTransaction())
                {
                    using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                    {
                        foreach (string[] batch in _dbCreateSql)
                        {
                            foreach (string sqlCode in batch)
                            {
                                cmd.CommandText = sqlCode;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // Batch [0] inserts version 0; this sets it to the batch count, 3 with the
                        // current three batches, which equals _currentSchemaVersion.
                        cmd.CommandText = "UPDATE " + _versionTableName + " SET " + _sbVersionColumnName + "=" + _dbCreateSql.Length; // version index
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            catch (System.Data.SQLite.SQLiteException e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlCreateTableFailure, e, @"Create table/index error");
                throw;
            }
        }

        /// <summary>
        /// Reads the stored version and runs the batches not yet applied, so an older file reaches
        /// the current schema without losing its rows.
        /// </summary>
        private void UpgradeDbIfNeeded()
        {
            object result = null;
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                {
                    cmd.CommandText = "select " + _sbVersionColumnName + " from " + _versionTableName + "";
                    result = cmd.ExecuteScalar();
                }
            }
            catch (System.Data.SQLite.SQLiteException e)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlUpgradeFailure, e, @"Recovery upgrade test/exexute error");
                throw;
            }

            // Null means the version table exists but holds no row.
            if (result == null)
            {
                Exception e = new Exception("unexpected null ExecuteScalar");
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlReadingVersionError, e, @"error reading version");
                throw e;
            }

            // A version above the batch count comes from a schema this code cannot read, and it is
            // fatal rather than downgraded.
            int version = int.Parse(result.ToString());
            if (version > _currentSchemaVersion)
            {
                Exception ex = new Exception("unexpected schema version");
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.UnExpectedSchemaVersion, ex, @"Unexpected schema version: {0} (current: {1})", version, _currentSchemaVersion);
                throw ex;
            }

            if (version == _currentSchemaVersion)  // no upgrade needed
            {
                return;
            }

            log.Warn("Recovery DB read version: {0}, current version: {1}. Starting upgrade", version, _currentSchemaVersion);
            try
            {
                // upgrade db
                using (System.Data.SQLite.SQLiteTransaction transaction = _connection.BeginTransaction())
                {
                    using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                    {
                        // version v -> v+1 (where v=version, see _dbCreateSql[v])
                        for (int i = 0; i < _dbCreateSql.Length; i++)
                        {
                            // Example: stored version 1 runs batches [1] and [2], creating the
                            // registrars table and then adding reg_time, and ends at version 3;
                            // version 2 runs only [2].
                            if (version <= i)
                            {
                                string[] batch = _dbCreateSql[i];
                                foreach (string sqlCode in batch)
                                {
                                    cmd.CommandText = sqlCode;
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // update version
                        cmd.CommandText = "UPDATE " + _versionTableName + " SET " + _sbVersionColumnName + "=" + _dbCreateSql.Length; // version index
                        cmd.ExecuteNonQuery();
                    }
                    // If any statement fails, the transaction is never committed, so the file
                    // keeps its old version. The rethrown exception reaches the constructor, which
                    // deletes and rebuilds the file on its first pass.
                    transaction.Commit();
                }

            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlUpgradeFailure, ex, @"Recovery db upgrade fail");
                throw;
            }

            log.Warn("Recovery DB successfully upgraded to version: {0}", _currentSchemaVersion);
        }

        /// <summary>
        /// Runs SQLite's integrity check; any problem is reported by throwing, which the
        /// constructor treats as a failed verification.
        /// </summary>
        private void DoIntegrityCheck()
        {
            // https://www.sqlite.org/pragma.html#pragma_integrity_check
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                {
                    cmd.CommandText = "pragma integrity_check;";

                    int rowsCount = 0;
                    using (System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // The first row must read exactly "ok"; any other text throws a plain
                        // Exception, which bypasses the SQLiteException handler below and reaches
                        // the constructor.
                        if (reader.Read())
                        {
                            ++rowsCount;
                            if (rowsCount > 1)
                            {
                                throw new Exception("Recovery DB integrity check failed (multiple rows returned)");
                            }
                            string integrityCheckResult = reader.GetString(0);
                            if (integrityCheckResult != "ok")
                            {
                                throw new Exception(string.Format("Recovery DB integrity check failed ('{0}' returned)", integrityCheckResult));
                            }
                        }
                    }
                }
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.DbIntegrityFailure, ex, @"Recovery DB integrity check failed");
                throw;
            }
        }

        /// <summary>
        /// Confirms the file is intact, that the dns_srv table can be queried, and that the stored
        /// version equals the batch count.
        /// </summary>
        private void VerifyDb()
        {
            // Integrity is checked before the schema queries.
            DoIntegrityCheck();

            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                {
                    // try query table
                    cmd.CommandText = "select count(*) from " + _dnsSrvTableName + "";
                    // The count is discarded; the query only proves the table exists and is
                    // readable.
                    int val = int.Parse(cmd.ExecuteScalar().ToString());

                    // verify version
                    cmd.CommandText = "select " + _sbVersionColumnName + " from " + _versionTableName;
                    val = int.Parse(cmd.ExecuteScalar().ToString());
                    // A mismatch here means the version row does not match the batch count after
                    // the upgrade step.
                    if (val != _currentSchemaVersion)
                    {
                        Exception e = new Exception("unexpected schema version");
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.UnExpectedSchemaVersion, e, "Unexpected schema version: {0} (current: {1})", val, _currentSchemaVersion);
                        throw e;
                    }
                }
            }
            catch (System.Data.SQLite.SQLiteException ex)
            {
                TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlDbVerificationFailure, ex, @"Db verify fail");
                throw;
            }
        }

        /// <summary>
        /// Replaces every stored SRV record that has the entries' shared name with the given set,
        /// as one transaction.
        /// </summary>
        public void ReplaceAllDnsSrv(IEnumerable<RecoveryDbDnsSrvEntry> dnsSrvEntries)
        {
            // Empty input writes nothing, so an empty result never wipes the stored entries.
            if ((dnsSrvEntries == null) || (dnsSrvEntries.Count() == 0))
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.DnsServerEntriesFailure, "Null or empty dnsSrvEntries to save in DB");
                return;
            }

            // Every entry must share the first entry's name, compared case-insensitively like the
            // NOCASE column; a mismatch aborts the replace before the DB is touched.
            string firstName = dnsSrvEntries.First().Name;
            foreach (RecoveryDbDnsSrvEntry x in dnsSrvEntries)
            {
                if ((x != dnsSrvEntries.First()) && (!x.Name.Equals(firstName, StringComparison.OrdinalIgnoreCase)))
                {
                    TordalorEventLogger.Instance.Error(EventLogFailureDesc.DnsServerEntriesFailure, @"DNS entries to replace have different names ('{0}', '{1}')", firstName, x.Name);
                    return;
                }
            }

            try
            {
                // If a statement fails, the uncommitted transaction is rolled back when it is
                // disposed, so the previous set for that name survives.
                using (TimedLock.Lock(_dbLock, _dbLockTimeout))
                {
                    using (System.Data.SQLite.SQLiteTransaction transaction = _connection.BeginTransaction())
                    {
                        using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                        {
                            // first, delete all entries with given name
                            cmd.CommandText = string.Format(_dnsSrvDeleteByNameFormat, _dnsSrvTableName);
                            // Deleting by name first removes records missing from the new set; the
                            // unique index over all five columns lets INSERT OR REPLACE absorb
                            // duplicate entries in the input.
                            cmd.Parameters.AddWithValue("@" + _sbNameColumnName, dnsSrvEntries.First().Name);
                            cmd.ExecuteNonQuery();

                            foreach (RecoveryDbDnsSrvEntry dnsSrvEntry in dnsSrvEntries)
                            {
                                cmd.CommandText = string.Format(_dnsSrvInsertOrReplaceFormat, _dnsSrvTableName);

                                cmd.Parameters.AddWithValue("@" + _sbNameColumnName, dnsSrvEntry.Name);
                                cmd.Parameters.AddWithValue("@" + _sbPriorityColumnName, dnsSrvEntry.Priority);
                                cmd.Parameters.AddWithValue("@" + _sbWeightColumnName, dnsSrvEntry.Weight);
                                cmd.Parameters.AddWithValue("@" + _sbPortColumnName, dnsSrvEntry.Port);
                                cmd.Parameters.AddWithValue("@" + _sbTargetColumnName, dnsSrvEntry.Target);

                                cmd.ExecuteNonQuery();
                            }
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers get no signal that nothing was
                // stored.
                log.WarnException("InsertOrReplaceDnsSrv error", ex);
            }
        }

        /// <summary>
        /// Returns the stored records for one name, or null when the read fails.
        /// </summary>
        public IEnumerable<RecoveryDbDnsSrvEntry> GetSortedDnsSrv(string name)
        {
            List<RecoveryDbDnsSrvEntry> list = new List<RecoveryDbDnsSrvEntry>();
            try
            {
                using (TimedLock.Lock(_dbLock, _dbLockTimeout))
                {
                    using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                    {
                        // Rows come back by priority ascending, then weight descending. Example:
                        // (priority 10, weight 5), (10, 60), (20, 100) are returned as (10, 60),
                        // (10, 5), (20, 100).
                        cmd.CommandText = string.Format(_dnsSrvSelectSortedByNameOrderFormat, _dnsSrvTableName);
                        cmd.Parameters.AddWithValue("@" + _sbNameColumnName, name);
                        using (System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    string resultName = reader.GetString(0);
                                    // Columns are read by position in the SELECT order: name,
                                    // priority, weight, port, target.
                                    UInt16 resultPriority = (UInt16)reader.GetInt16(1);
                                    UInt16 resultWeight = (UInt16)reader.GetInt16(2);
                                    UInt16 resultPort = (UInt16)reader.GetInt16(3);
                                    string resultTarget = reader.GetString(4);

                                    RecoveryDbDnsSrvEntry entry = new RecoveryDbDnsSrvEntry(resultName, resultPriority, resultWeight, resultPort, resultTarget);
                                    list.Add(entry);
                                }
                            }
                            reader.Close();

                            // No rows gives an empty list; null is returned only when the query
                            // fails.
                            return list;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException("GetSortedDnsSrv error", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns a user's recorded registrars, most recent first, or null when the read fails.
        /// </summary>
        public IEnumerable<RecoveryDbRegistrarEntry> GetUserRegistrars(string user)
        {
            List<RecoveryDbRegistrarEntry> list = new List<RecoveryDbRegistrarEntry>();
            try
            {
                using (TimedLock.Lock(_dbLock, _dbLockTimeout))
                {
                    using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                    {
                        // Newest reg_time comes first and is_primary breaks ties, so the most
                        // recently recorded registrar leads the list.
                        cmd.CommandText = string.Format(_registrarSelectByUserOrderFormat, _registrarsTableName);
                        cmd.Parameters.AddWithValue("@" + _sbUserColumnName, user);
                        using (System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    string resultUser = reader.GetString(0);
                                    string resultHost = reader.GetString(1);
                                    int resultPort = reader.GetInt32(2);
                                    bool resultIsPrimary = reader.GetBoolean(3);
                                    // reg_time holds DateTime.Ticks as written by
                                    // SetUserRegistrar; rows created before batch [2] carry the
                                    // column default 0, which is DateTime.MinValue.
                                    long resultTime = reader.GetInt64(4);
                                    DateTime dt;
                                    try
                                    {
                                        dt = new DateTime(resultTime);
                                    }
                                    catch (Exception e)
                                    {
                                        log.WarnException(string.Format("Error parsing time value {0} from DB", resultTime), e);
                                        // An out-of-range tick count falls back to
                                        // DateTime.MinValue, so one bad row does not fail the
                                        // whole read.
                                        dt = DateTime.MinValue;
                                    }

                                    RecoveryDbRegistrarEntry registrarEntry = new RecoveryDbRegistrarEntry(resultUser, resultHost, resultPort, resultIsPrimary, dt);

                                    list.Add(registrarEntry);
                                }
                            }
                            reader.Close();

                            return list;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException("GetUserRegistrars error", ex);
                return null;
            }
        }

        /// <summary>
        /// Records or updates one user-registrar row, changing the primary marks first when the new
        /// row is primary.
        /// </summary>
        public void SetUserRegistrar(RecoveryDbRegistrarEntry registrar)
        {
            try
            {
                using (TimedLock.Lock(_dbLock, _dbLockTimeout))
                {
                    using (System.Data.SQLite.SQLiteTransaction transaction = _connection.BeginTransaction())
                    {
                        using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(_connection))
                        {
                            // first, unset previous primaries
                            if (registrar.IsPrimary)
                            {
                                // Clearing is_primary on all of the user's rows first leaves the
                                // new row as that user's only primary.
                                cmd.CommandText = string.Format(_registrarUnsetPrimaryUserFormat, _registrarsTableName);
                                cmd.Parameters.AddWithValue("@" + _sbUserColumnName, registrar.User);
                                cmd.ExecuteNonQuery();
                            }

                            // The unique index on user, host and port makes this replace an
                            // existing row for the same registrar, updating its flag and time,
                            // rather than add a second row.
                            cmd.CommandText = string.Format(_registrarInsertOrReplaceFormat, _registrarsTableName);

                            cmd.Parameters.AddWithValue("@" + _sbUserColumnName, registrar.User);
                            cmd.Parameters.AddWithValue("@" + _sbHostColumnName, registrar.Host);
                            cmd.Parameters.AddWithValue("@" + _sbPortColumnName, registrar.Port);
                            cmd.Parameters.AddWithValue("@" + _sbIsPrimaryColumnName, registrar.IsPrimary);
                            // Stored as ticks and turned back into a DateTime with new
                            // DateTime(ticks) in GetUserRegistrars.
                            cmd.Parameters.AddWithValue("@" + _sbRegTimeColumnName, registrar.RegTime.Ticks);

                            cmd.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException("SetUserRegistrar error", ex);
            }
        }

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private System.Data.SQLite.SQLiteConnection _connection;
        /// <summary>
        /// Guards the single shared connection; each data method takes it through TimedLock with
        /// _dbLockTimeout.
        /// </summary>
        private object _dbLock = new object();

        /// <summary>
        /// A relative name, so the file is resolved against the process's current directory.
        /// </summary>
        private static string _dbFileName = @"recovery.s3db";
        private static TimeSpan _dbLockTimeout = TimeSpan.FromSeconds(30);

        private const string _sbVersionColumnName = "ver";
        private const string _sbNameColumnName = "name";
        private const string _sbPriorityColumnName = "priority";
        private const string _sbWeightColumnName = "weight";
        private const string _sbPortColumnName = "port";
        private const string _sbTargetColumnName = "target";
        private const string _sbUserColumnName = "user";
        private const string _sbHostColumnName = "host";
        private const string _sbIsPrimaryColumnName = "is_primary";
        private const string _sbRegTimeColumnName = "reg_time";

        private const string _versionTableName = "version";
        private const string _dnsSrvTableName = "dns_srv";
        private const string _registrarsTableName = "registrars";

        /// <summary>
        /// These are ordered migration batches: batch [i] moves the schema from version i to i+1.
        /// InitDb and UpgradeDbIfNeeded both replay them, so a change belongs in a new batch at the
        /// end and existing batches stay as they are. [0] creates the single-row version table and
        /// dns_srv, with a unique index on all five columns; [1] adds registrars, unique on user,
        /// host and port; [2] adds reg_time with default 0.
        /// </summary>
        private static string[][] _dbCreateSql =
        {
            // [0]
            new string[] 
            {
                @"CREATE TABLE [" + _versionTableName + @"] (" 
                    + @"[" + _sbVersionColumnName + @"] INTEGER PRIMARY KEY" 
                    + @");",

                @"INSERT INTO version (" + _sbVersionColumnName + @") VALUES(0);",

                @"CREATE TABLE [" + _dnsSrvTableName + @"] (" 
                    + @"[" + _sbNameColumnName + @"] VARCHAR(256) NOT NULL COLLATE NOCASE,"
                    + @"[" + _sbPriorityColumnName + @"] INTEGER  NOT NULL,"
                    + @"[" + _sbWeightColumnName + @"] INTEGER  NOT NULL,"
                    + @"[" + _sbPortColumnName + @"] INTEGER  NOT NULL,"
                    + @"[" + _sbTargetColumnName + @"] VARCHAR(256) NOT NULL COLLATE NOCASE"
                    + @");",

                @"CREATE UNIQUE INDEX [idx_unique] ON [" + _dnsSrvTableName + @"]("
                    + @"[" + _sbNameColumnName + @"], "
                    + @"[" + _sbPriorityColumnName + @"], "
                    + @"[" + _sbWeightColumnName + @"], "
                    + @"[" + _sbPortColumnName + @"], "
                    + @"[" + _sbTargetColumnName + @"]"
                    + @");",

                @"CREATE INDEX [idx_target] ON [" + _dnsSrvTableName + @"]("
                    + @"[" + _sbNameColumnName + @"]  ASC"
                    + @");",
            },

            // [1]
            new string[]
            {
                @"CREATE TABLE [" + _registrarsTableName + @"] (" 
                    + @"[" + _sbUserColumnName + @"] VARCHAR(256) NOT NULL COLLATE NOCASE,"
                    + @"[" + _sbHostColumnName + @"] VARCHAR(256) NOT NULL COLLATE NOCASE,"
                    + @"[" + _sbPortColumnName + @"] INTEGER  NOT NULL,"
                    + @"[" + _sbIsPrimaryColumnName + @"] INTEGER  NOT NULL"
                    + @");",

                @"CREATE UNIQUE INDEX [idx_user_registrar] ON [" + _registrarsTableName + @"]("
                    + @"[" + _sbUserColumnName + @"], "
                    + @"[" + _sbHostColumnName + @"], "
                    + @"[" + _sbPortColumnName + @"]"
                    + @");",

                @"CREATE INDEX [idx_user] ON [" + _registrarsTableName + @"]("
                    + @"[" + _sbUserColumnName + @"]"
                    + @");",
            },

            // [2]
            new string[]
            {
                @"ALTER TABLE " + _registrarsTableName + " ADD COLUMN " + _sbRegTimeColumnName + " INTEGER DEFAULT 0 NOT NULL",
            },
        };
        /// <summary>
        /// Equals the batch count, 3. It must stay after _dbCreateSql because static initializers
        /// run in text order; declared earlier, it would read a null array.
        /// </summary>
        private static int _currentSchemaVersion = _dbCreateSql.Length;


        /// <summary>
        /// Column order here must match the positional reads in GetUserRegistrars.
        /// </summary>
        private static string _registrarSelectByUserOrderFormat = @"SELECT "
                + _sbUserColumnName + @","
                + _sbHostColumnName + @","
                + _sbPortColumnName + @","
                + _sbIsPrimaryColumnName + @","
                + _sbRegTimeColumnName
                + @" FROM {0}"
                + @" WHERE user=@" + _sbUserColumnName
                + @" ORDER BY " + _sbRegTimeColumnName + @" DESC, " + _sbIsPrimaryColumnName + @" DESC";

        /// <summary>
        /// Relies on idx_user_registrar, so a row with the same user, host and port is replaced
        /// instead of added.
        /// </summary>
        private static string _registrarInsertOrReplaceFormat = @"INSERT OR REPLACE INTO {0} ("
                + _sbUserColumnName + @","
                + _sbHostColumnName + @","
                + _sbPortColumnName + @","
                + _sbIsPrimaryColumnName + @","
                + _sbRegTimeColumnName
                + @") VALUES(@" + _sbUserColumnName + @",@" + _sbHostColumnName + @",@" + _sbPortColumnName + @",@" + _sbIsPrimaryColumnName + @",@" + _sbRegTimeColumnName + @");";

        /// <summary>
        /// Clears the flag on every row of the user, whatever the host.
        /// </summary>
        private static string _registrarUnsetPrimaryUserFormat = @"UPDATE {0} SET "
                + _sbIsPrimaryColumnName + @"=0"
                + @" WHERE " + _sbUserColumnName + @"=@" + _sbUserColumnName;

        /// <summary>
        /// Name matching ignores case because the name column is declared COLLATE NOCASE.
        /// </summary>
        private static string _dnsSrvSelectSortedByNameOrderFormat = @"SELECT "
                + _sbNameColumnName + @","
                + _sbPriorityColumnName + @","
                + _sbWeightColumnName + @","
                + _sbPortColumnName + @","
                + _sbTargetColumnName
                + @" FROM {0}"
                + @" WHERE " + _sbNameColumnName + @"=@" + _sbNameColumnName
                + @" ORDER BY " + _sbPriorityColumnName + @" ASC," + _sbWeightColumnName + @" DESC";

        /// <summary>
        /// Column order here must match the parameters ReplaceAllDnsSrv binds.
        /// </summary>
        private static string _dnsSrvInsertOrReplaceFormat = @"INSERT OR REPLACE INTO {0} ("
                + _sbNameColumnName + @","
                + _sbPriorityColumnName + @","
                + _sbWeightColumnName + @","
                + _sbPortColumnName + @","
                + _sbTargetColumnName 
                + @") VALUES(@" + _sbNameColumnName + @",@" + _sbPriorityColumnName + @",@" + _sbWeightColumnName + @",@" + _sbPortColumnName + @",@" + _sbTargetColumnName + @");";

        /// <summary>
        /// Used by ReplaceAllDnsSrv to clear a name before inserting its new set.
        /// </summary>
        private static string _dnsSrvDeleteByNameFormat = @"DELETE FROM {0} WHERE " + _sbNameColumnName + @"=@" + _sbNameColumnName + @";";
    }
}
