/*
 * Wraps one SQLite file and one table in a base class whose constructor opens the file, checks its
 * integrity and schema version, and leaves an open connection that derived classes reach through
 * Connection and TableName. Derived classes supply three callbacks: InitDb builds the table in a
 * new file, GetDbVersionUpgrader decides between migrating and deleting a file whose version check
 * fails, and VerifyDb runs last on the final connection. After construction, the shown queries go
 * through ReadItems and ExecuteNonQuery, which share one lock object with a timeout, so commands
 * sent through them run one at a time. The Delete and Update helpers build DELETE or UPDATE text
 * from a column name, bind the value as a parameter named after that column, and hand the command
 * to ExecuteNonQuery.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Tordalor
{
    /// <summary>
    /// Base class for DB details
    /// </summary>
    public abstract class SipDbDetails
    {
        /// <summary>
        /// Callback that ReadItems calls once per row, with the reader positioned on that row;
        /// returning null leaves the row out of the result list.
        /// </summary>
        public delegate object ReadItem_Delegate(SQLiteDataReader dataReader);
        protected static Logger log = LogManager.GetCurrentClassLogger();

        private int _schemaVersion;
        private string _dbFileName;
        private string _dbTableName;
        /// <summary>
        /// Opened by the constructor and left open when it finishes; every helper below builds its
        /// commands on this one connection.
        /// </summary>
        private SQLiteConnection _connection;
        /// <summary>
        /// Lock object taken through TimedLock by ReadItems and ExecuteNonQuery, each waiting up to
        /// _dbLockTimeout.
        /// </summary>
        private object _syncRoot = new object();

        /// <summary>
        /// Timeout for acquiring lock to DB
        /// </summary>
        protected TimeSpan _dbLockTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// This function should returns a derived DbVersionUpgrade class with appropriate DB lines
        /// </summary>
        /// <returns></returns>
        protected abstract DbVersionUpgrade GetDbVersionUpgrader();
        /// <summary>
        /// This callback function should initialize the table DB and load the initial items
        /// </summary>
        /// <param name="cmd"></param>
        protected abstract void InitDb(SQLiteCommand cmd);
        /// <summary>
        /// This callback function should verifies the DB for all existing items and to take an appropriate action, i.e delete items that destinations are no longer exist
        /// </summary>
        /// <param name="cmd"></param>
        protected abstract void VerifyDb(SQLiteCommand cmd);

        /// <summary>
        /// table name
        /// </summary>
        protected string TableName
        {
            get { return _dbTableName; }
        }
        /// <summary>
        /// DB connection
        /// </summary>
        protected SQLiteConnection Connection
        {
            get { return _connection; }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbFileName"></param>
        /// <param name="schemaVersion"></param>
        /// <param name="dbTableName"></param>
        public SipDbDetails(string dbFileName, int schemaVersion, string dbTableName)
        {
            _schemaVersion = schemaVersion;
            _dbFileName = dbFileName;
            _dbTableName = dbTableName;

            // FailIfMissing starts as true, so the first open succeeds only on an existing file; a
            // missing file makes Open throw and leads this pass to the create path below.
            SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
            connectionStringBuilder.DataSource = _dbFileName;
            connectionStringBuilder.SyncMode = SynchronizationModes.Normal;
            connectionStringBuilder.FailIfMissing = true;
            _connection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
            // Set only after a pass has closed and deleted the file, so the next pass skips
            // reopening it and goes straight to creating a new file.
            bool pragmaCommandExecuted = false;
            // At most two passes. A pass ends early when the version check passes. Otherwise the
            // first pass either deletes the file or runs one upgrade and closes the connection,
            // and the second pass repeats the open, integrity and version checks. On the second
            // pass a delete decision throws, and an upgrade decision runs the upgrade and leaves
            // the loop without checking again.
            for (int retry = 0; retry < 2; retry++)
            {
                try
                {
                    if (!pragmaCommandExecuted)
                        _connection.Open();
                }
                catch (SQLiteException ex)
                {
                    // Open failures, such as a missing file while FailIfMissing is true, are only
                    // logged; the state check further down then sends this pass to the create
                    // path.
                    log.WarnException("SQLiteConnection open exception", ex);
                }
                if (_connection.State == ConnectionState.Open)
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(_connection))
                    {
                        string result = "";
                        try
                        {
                            cmd.CommandText = "PRAGMA integrity_check;";
                            result = (string)cmd.ExecuteScalar();
                        }
                        catch (Exception ex)
                        {
                            _connection.Close();
                            log.WarnException("Database integrity_check failed. It will be replaced by empty one.", ex);
                        }
                        if (!result.Equals("ok", StringComparison.OrdinalIgnoreCase))
                        {
                            _connection.Close();
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.DbIntegrityFailure, 
                                "Database '{0}' integrity_check failed. It will be replaced by empty one.", _dbFileName);
                            try
                            {
                                // A failed delete is only reported; the create path then opens
                                // whatever file remains, with FailIfMissing switched off.
                                File.Delete(_dbFileName);
                            }
                            catch (Exception ex)
                            {
                                TordalorEventLogger.Instance.Error(EventLogFailureDesc.DeletingDbFileFailure, ex, 
                                    "Error deleting DB file '{0}'", _dbFileName);
                            }
                        }
                    }
                }
                // Reached when the first open failed, when the integrity check closed the
                // connection, or when the previous pass deleted the file.
                if (_connection.State != ConnectionState.Open)
                {
                    log.Info("Trying to create " + _dbTableName + " DB");
                    // Switching FailIfMissing off lets Open create an empty file; the connection
                    // keeps this string, so any reopen on the next pass also uses it.
                    connectionStringBuilder.FailIfMissing = false;
                    _connection.ConnectionString = connectionStringBuilder.ConnectionString;
                    try
                    {
                        _connection.Open();
                    }
                    catch (SQLiteException ex)
                    {
                        TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlOpenConnectionFailure, ex, 
                            "SQLiteConnection open exception creating new DB. Aborting");
                        // A new file that cannot be opened ends construction with the original
                        // exception.
                        throw;
                    }
                    using (SQLiteCommand cmd = new SQLiteCommand(_connection))
                    {
                        // The derived class creates its table and indexes in the empty file.
                        InitDb(cmd);
                    }
                    // Stamps the new file with _schemaVersion before the version check below runs
                    // on it.
                    DbVersionCheck.CreateVersionTable(_connection, _schemaVersion);
                }

                // A new upgrader is made on every pass, and DbVersionOk may replace it through the
                // ref parameter before IsDeleteExistingFile or Upgrade is consulted.
                DbVersionUpgrade upgrader = GetDbVersionUpgrader();
                if (DbVersionCheck.DbVersionOk(_connection, _schemaVersion, ref upgrader))
                {
                    break;
                }
                else
                {
                    // The upgrader decides whether the file is dropped and recreated or migrated
                    // in place.
                    if (upgrader.IsDeleteExistingFile())
                    {
                        // On the second pass a delete decision is treated as fatal, and
                        // construction stops with an exception.
                        if (retry > 0)
                        {
                            TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.DBVerCheckFailure, "DB version check failed second time");
                            throw new Exception("DB version check failed second time");
                        }
                        else
                        {
                            log.Warn("Delete old DB and create new empty DB file.");
                            // Closed first so the file is not held open by this connection while
                            // it is deleted.
                            _connection.Close();
                            try
                            {
                                File.Delete(_dbFileName);
                            }
                            catch(Exception ex)
                            {
                                TordalorEventLogger.Instance.Error(EventLogFailureDesc.DeletingDbFileFailure, ex, 
                                    "Error deleting DB file '{0}' ", _dbFileName);
                            }
                            pragmaCommandExecuted = true;
                        }
                    }
                    else
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(_connection))
                        {
                            // Runs the migration on the open connection. On the first pass the
                            // connection is then closed, so the next pass reopens it and checks
                            // integrity and version again on the migrated file.
                            upgrader.Upgrade(cmd);
                            if (retry == 0)
                            {
                                _connection.Close();
                            }
                        }
                    }
                }
            }
            // VerifyDb runs once, on the connection the loop leaves open, after any create, delete
            // or upgrade.
            using (SQLiteCommand cmd = new SQLiteCommand(_connection))
            {
                VerifyDb(cmd);
            }
        }

        /// <summary>
        /// SELECT 
        /// Gets parameters
        /// Reads items from DB
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="readItem"></param>
        /// <returns></returns>
        public List<object> ReadItems(SQLiteCommand cmd, ReadItem_Delegate readItem)
        {
            // Rows are collected here and returned even when a SQLiteException cuts the read
            // short, which is only logged, so callers can get a partial or empty list instead of
            // an error.
            List<object> items = new List<object>();
            try
            {
                try
                {
                    // Waits up to _dbLockTimeout (30 seconds unless a derived class changes it)
                    // for the lock shared with ExecuteNonQuery.
                    using (TimedLock.Lock(_syncRoot, _dbLockTimeout))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // The delegate reads the current row. A null result, for
                                    // example for a stored value it rejects, drops only that row.
                                    object newItem = readItem(reader);
                                    if (newItem != null)
                                    {
                                        items.Add(newItem);
                                    }
                                }
                            }
                            reader.Close();
                        }
                    }
                }
                catch (LockTimeoutException ex)
                {
                    // A lock timeout is reported as fatal and rethrown here instead of producing
                    // an empty list.
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LockTimeOutException, ex,
                        "Timeout acquiring lock to DB {0}:{1}", _dbTableName, _dbFileName);
                    throw;
                }
                if (items.Count > 0)
                {
                    log.Info("{0} items found in DB {1}:{2}", items.Count, _dbTableName, _dbFileName);
                }
            }
            catch (SQLiteException ex)
            {
                log.WarnException(string.Format("ReadItems() in DB {0}:{1}", _dbTableName, _dbFileName) + " failed: ", ex);
            }
            return items;
        }

        /// <summary>
        /// Runs a prepared command under the shared lock and returns the number of rows it changed,
        /// with msgFormat labelling the log lines. The optional first extra argument is read as a
        /// suppress-warning flag: true keeps a zero-row result out of the warning log, as
        /// DeleteExpiredItems does. A SQLiteException is logged as a warning, so both a failure and
        /// a statement that matched no rows return 0.
        /// </summary>
        public int ExecuteNonQuery(SQLiteCommand cmd, string msgFormat, params object[] list)
        {
            bool suppressWarn = false;
            // Convert.ToBoolean turns a bool, or a string such as "true", into the flag; a value
            // it cannot convert throws here, before the lock is taken.
            if (list.Length > 0)
                suppressWarn = Convert.ToBoolean(list[0]);
            int rowsChanged = 0;
            try
            {
                try
                {
                    using (TimedLock.Lock(_syncRoot, _dbLockTimeout))
                    {
                        rowsChanged = cmd.ExecuteNonQuery();
                        // A positive count is logged at trace level; only the zero-row case can
                        // produce a warning.
                        if (rowsChanged > 0)
                        {
                            log.Trace(msgFormat + " succeeded. Rows: {0}", rowsChanged);
                        }
                        else if (!suppressWarn)
                        {
                            log.Warn(msgFormat + " failed: not found", rowsChanged);
                        }
                    }
                }
                catch (LockTimeoutException ex)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.LockTimeOutException, ex,
                        "Timeout acquiring lock to DB {0}:{1}", _dbTableName, _dbFileName);
                    throw;
                }
            }
            catch (SQLiteException ex)
            {
                log.WarnException(msgFormat + " failed: ", ex);
            }
            return rowsChanged;
        }

        #region delete expired entries
        /// <summary>
        /// DELETE FROM TABLE_NAME WHERE expiry <= minExpiryTicks
        /// </summary>
        /// <param name="minExpiryTicks"></param>
        /// <returns></returns>
        public int DeleteExpiredItems(long minExpiryTicks)
        {
            // The table must have an expiry column holding numbers comparable to minExpiryTicks;
            // the registration table stores DateTime ticks there. Passing true silences the
            // not-found warning when nothing has expired.
            using (SQLiteCommand cmd = new SQLiteCommand(Connection))
            {
                cmd.CommandText = "DELETE FROM " + TableName + " WHERE expiry <= @expiry;";
                cmd.Parameters.AddWithValue("@expiry", minExpiryTicks);
                string msg = string.Format("DB {0} delete expiry entry '{1}'", TableName, minExpiryTicks);
                return ExecuteNonQuery(cmd, msg, true);
            }
        }
        #endregion

        #region Delete functions
        /// <summary>
        /// DELETE FROM TABLE_NAME WHERE Name = Value
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public int Delete_Where_StringEqual(string Name, string Value, bool IsNoWarn)
        {
            // Name is spliced into the SQL text as both the column and the parameter name, while
            // only Value is bound; for Name "contact" on table Registration the text becomes
            // DELETE FROM Registration WHERE contact=@contact;.
            string msg = string.Format("Delete from DB {0} '{1}:{2}'", _dbTableName, Name, Value);
            string whereText = string.Format("{0}=@{1}", Name, Name);
            string commandText = string.Format("DELETE FROM {0} WHERE {1};", _dbTableName, whereText);
            using (SQLiteCommand cmd = new SQLiteCommand(_connection))
            {
                cmd.CommandText = commandText;
                cmd.Parameters.AddWithValue("@" + Name, Value);
                // IsNoWarn becomes ExecuteNonQuery's suppress-warning flag.
                return ExecuteNonQuery(cmd, msg, IsNoWarn);
            }
        }
        /// <summary>
        /// DELETE FROM TABLE_NAME WHERE Name = Value
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="valueList"></param>
        /// <returns></returns>
        public int Delete_Where_StringEqual(string Name, List<string> valueList)
        {
            // Deletes one value at a time, each as its own locked command, and sums the changed
            // rows; an empty list returns 0, and every value that matches nothing logs a warning.
            int rowsChanged = 0;
            foreach (var value in valueList)
            {
                rowsChanged += Delete_Where_StringEqual(Name, value, false);
            }
            return rowsChanged;
        }
        /// <summary>
        /// DELETE FROM TABLE_NAME WHERE n1=v1 AND n2=v2
        /// </summary>
        /// <param name="n1"></param>
        /// <param name="v1"></param>
        /// <param name="n2"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public int Delete_Where_BothTwoStringsEqual(string n1, string v1, string n2, string v2)
        {
            // The label lists both names and then both values: for n1 "a", v1 "1", n2 "b", v2 "2"
            // it ends in a:b=1:2.
            string msg = string.Format("Delete from DB {0} '{1}:{2}={3}:{4}'", _dbTableName, n1, n2, v1, v2);
            // Each column gets a parameter of the same name, so n1 and n2 must be different
            // columns for two distinct values to be bound.
            string whereText = string.Format("{0}=@{1} AND {2}=@{3}", n1, n1, n2, n2);
            string commandText = string.Format("DELETE FROM {0} WHERE {1};", _dbTableName, whereText);
            using (SQLiteCommand cmd = new SQLiteCommand(_connection))
            {
                cmd.CommandText = commandText;
                cmd.Parameters.AddWithValue("@" + n1, v1);
                cmd.Parameters.AddWithValue("@" + n2, v2);
                return ExecuteNonQuery(cmd, msg);
            }
        }
        /// <summary>
        /// DELETE FROM TABLE_NAME WHERE n1=v1 AND n2=v2
        /// </summary>
        /// <param name="n1"></param>
        /// <param name="v1"></param>
        /// <param name="n2"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public int Delete_Where_BothTwoStringsEqual(string n1, List<string> v1, string n2, List<string> v2)
        {
            int rowsChanged = 0;
            // Pairs v1[i] with v2[i]. Lists of unequal length delete nothing, log an error event
            // and return 0.
            if (v1.Count == v2.Count)
            {
                int size = v1.Count;
                for (int i = 0; i < size; i++)
                {
                    rowsChanged += Delete_Where_BothTwoStringsEqual(n1, v1[i], n2, v2[i]);
                }
            }
            else
            {
                TordalorEventLogger.Instance.Error(EventLogFailureDesc.InconsistentSizeOfArrays, "Error: Delete_Where_BothTwoStringsEqual() : v1[], v2[] inconsistent size.");
            }
            return rowsChanged;
        }
        #endregion

        #region Update functions

        /// <summary>
        /// UPDATE TABLE_NAME SET setText WHERE n1=v1
        /// </summary>
        /// <param name="cmdSetParameters"></param>
        /// <param name="setText"></param>
        /// <param name="n1"></param>
        /// <param name="v1"></param>
        /// <returns></returns>
        public int Update_Where_StringEqual(SQLiteCommand cmdSetParameters, string setText, string n1, string v1)
        {
            // The caller passes a command that already holds the parameters named in setText, for
            // example setText "expiry=@expiry" with @expiry added. This method only fills in
            // CommandText and the WHERE parameter, and it leaves disposing the command to the
            // caller.
            string msg = string.Format("Update DB {0} '{1}={2}'", _dbTableName, n1, v1);
            string whereText = string.Format("{0}=@{1}", n1, n1);
            string commandText = string.Format("UPDATE {0} SET {1} WHERE {2};", _dbTableName, setText, whereText);
            cmdSetParameters.CommandText = commandText;
            // The WHERE value is bound as @ followed by the column name, so placeholders in
            // setText need other names.
            cmdSetParameters.Parameters.AddWithValue("@" + n1, v1);
            return ExecuteNonQuery(cmdSetParameters, msg);
        }
        /// <summary>
        /// UPDATE TABLE_NAME SET setText WHERE n1=v1 AND n2=v2
        /// </summary>
        /// <param name="cmdSetParameters"></param>
        /// <param name="setText"></param>
        /// <param name="n1"></param>
        /// <param name="v1"></param>
        /// <param name="n2"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public int Update_Where_BothTwoStringsEqual(SQLiteCommand cmdSetParameters, string setText, string n1, string v1, string n2, string v2)
        {
            // Same contract as Update_Where_StringEqual, with a second WHERE column bound in the
            // same way.
            string msg = string.Format("Update DB {0} '{1}:{2}={3}:{4}'", _dbTableName, n1, n2, v1, v2);
            string whereText = string.Format("{0}=@{1} AND {2}=@{3}", n1, n1, n2, n2);
            string commandText = string.Format("UPDATE {0} SET {1} WHERE {2};", _dbTableName, setText, whereText);
            cmdSetParameters.CommandText = commandText;
            cmdSetParameters.Parameters.AddWithValue("@" + n1, v1);
            cmdSetParameters.Parameters.AddWithValue("@" + n2, v2);
            return ExecuteNonQuery(cmdSetParameters, msg);
        }

        #endregion

        #region Database functions
        /// <summary>
        /// Delete Name <= Value
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public int Delete_WhereEqualOrLess(string Name, Object Value)
        {
            // Takes any object as the value, so it fits numeric columns: with Name "expiry" and a
            // tick count, rows whose expiry is at or below that count are removed. No suppress
            // flag is passed, so a delete that matches nothing logs a warning.
            string msg = string.Format("Delete from DB {0} '{1}<={2}'", _dbTableName, Name, Value);
            string whereText = string.Format("{0}<=@{1}", Name, Name);
            string commandText = string.Format("DELETE FROM {0} WHERE {1};", _dbTableName, whereText);
            using (SQLiteCommand cmd = new SQLiteCommand(_connection))
            {
                cmd.CommandText = commandText;
                cmd.Parameters.AddWithValue("@" + Name, Value);
                return ExecuteNonQuery(cmd, msg);
            }
        }
        /// <summary>
        /// Delete Name=Value
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <returns></returns>
        public int Delete_WhereEqual(string Name, Object Value)
        {
            // Works like Delete_Where_StringEqual with IsNoWarn false, except that the bound value
            // can be of any type.
            string msg = string.Format("Delete from DB {0} '{1}:{2}'", _dbTableName, Name, Value);
            string whereText = string.Format("{0}=@{1}", Name, Name);
            string commandText = string.Format("DELETE FROM {0} WHERE {1};", _dbTableName, whereText);
            using (SQLiteCommand cmd = new SQLiteCommand(_connection))
            {
                cmd.CommandText = commandText;
                cmd.Parameters.AddWithValue("@" + Name, Value);
                return ExecuteNonQuery(cmd, msg);
            }
        }
        /// <summary>
        /// Delete n1=v1 AND n2=v2
        /// </summary>
        /// <param name="n1"></param>
        /// <param name="v1"></param>
        /// <param name="n2"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public int Delete_WhereEqualAND(string n1, Object v1, string n2, Object v2)
        {
            // Object-valued form of Delete_Where_BothTwoStringsEqual; both conditions must hold
            // for a row to be deleted.
            string msg = string.Format("Delete from DB {0} '{1}:{2}={3}:{4}'", _dbTableName, n1, n2, v1, v2);
            string whereText = string.Format("{0}=@{1} AND {2}=@{3}", n1, n1, n2, n2);
            string commandText = string.Format("DELETE FROM {0} WHERE {1};", _dbTableName, whereText);
            using (SQLiteCommand cmd = new SQLiteCommand(_connection))
            {
                cmd.CommandText = commandText;
                cmd.Parameters.AddWithValue("@" + n1, v1);
                cmd.Parameters.AddWithValue("@" + n2, v2);
                return ExecuteNonQuery(cmd, msg);
            }
        }

        /// <summary>
        /// Update n1 <= v1 SET
        /// </summary>
        /// <param name="n1"></param>
        /// <param name="v1"></param>
        /// <returns></returns>
        public int Update_WhereEqualOrLess(SQLiteCommand cmdSetParameters, string setText, string n1, Object v1)
        {
            // Uses the same command contract as Update_Where_StringEqual with a <= test: every row
            // whose n1 is at or below v1 gets the SET clause.
            string msg = string.Format("Update DB {0} '{1}<={2}'", _dbTableName, n1, v1);
            string whereText = string.Format("{0}<=@{1}", n1, n1);
            string commandText = string.Format("UPDATE {0} SET {1} WHERE {2};", _dbTableName, setText, whereText);
            cmdSetParameters.CommandText = commandText;
            cmdSetParameters.Parameters.AddWithValue("@" + n1, v1);
            return ExecuteNonQuery(cmdSetParameters, msg);
        }
        /// <summary>
        /// Update n1=v1 SET
        /// </summary>
        /// <param name="n1"></param>
        /// <param name="v1"></param>
        /// <returns></returns>
        public int Update_WhereEqual(SQLiteCommand cmdSetParameters, string setText, string n1, Object v1)
        {
            // Object-valued form of Update_Where_StringEqual; the SET parameters must already be
            // on cmdSetParameters.
            string msg = string.Format("Update DB {0} '{1}={2}'", _dbTableName, n1, v1);
            string whereText = string.Format("{0}=@{1}", n1, n1);
            string commandText = string.Format("UPDATE {0} SET {1} WHERE {2};", _dbTableName, setText, whereText);
            cmdSetParameters.CommandText = commandText;
            cmdSetParameters.Parameters.AddWithValue("@" + n1, v1);
            return ExecuteNonQuery(cmdSetParameters, msg);
        }
        /// <summary>
        /// SET n1=v1 AND n2=v2
        /// </summary>
        /// <param name="cmdSetParameters"></param>
        /// <param name="setText"></param>
        /// <param name="n1"></param>
        /// <param name="v1"></param>
        /// <param name="n2"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public int Update_WhereEqualAND(SQLiteCommand cmdSetParameters, string setText, string n1, Object v1, string n2, Object v2)
        {
            // Object-valued form of Update_Where_BothTwoStringsEqual; only rows matching both
            // columns are updated.
            string msg = string.Format("Update DB {0} '{1}:{2}={3}:{4}'", _dbTableName, n1, n2, v1, v2);
            string whereText = string.Format("{0}=@{1} AND {2}=@{3}", n1, n1, n2, n2);
            string commandText = string.Format("UPDATE {0} SET {1} WHERE {2};", _dbTableName, setText, whereText);
            cmdSetParameters.CommandText = commandText;
            cmdSetParameters.Parameters.AddWithValue("@" + n1, v1);
            cmdSetParameters.Parameters.AddWithValue("@" + n2, v2);
            return ExecuteNonQuery(cmdSetParameters, msg);
        }
        #endregion

    }
}
