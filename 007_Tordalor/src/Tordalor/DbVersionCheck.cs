/*
 * Creates and checks a one-column version table in a SQLite database. CreateVersionTable builds
 * the table and stores one schema number. DbVersionOk reads it back and accepts the database only
 * when exactly one row matches the expected number. On a mismatch it asks the supplied
 * DbVersionUpgrade whether an upgrade applies, and that call also records both numbers inside the
 * upgrader for the caller's later Upgrade or IsDeleteExistingFile calls. Both methods work on the
 * caller's already open connection and neither opens nor closes it.
 */
using NLog;
using System;
using System.Data;
using System.Data.SQLite;

namespace Tordalor
{
    /// <summary>
    /// Summary description for DbVersionCheck
    /// </summary>
    public static class DbVersionCheck
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Table definition used by CreateVersionTable; ver is the primary key, so the same version
        /// value cannot be stored twice.
        /// </summary>
        private static string createVersionTableText = "\r\n" +
            "CREATE TABLE [version] (\r\n" +
            "[ver] INTEGER PRIMARY KEY\r\n" +
        ");";

        public static void CreateVersionTable(SQLiteConnection connection, int version)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                try
                {
                    // Creating the table fails if it already exists, so this suits only a freshly
                    // created file; any SQLite error is logged as fatal and rethrown to the
                    // caller.
                    cmd.CommandText = createVersionTableText;
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO version (ver) VALUES(@ver);";
                    // The version is bound as a parameter, not formatted into the SQL text.
                    cmd.Parameters.AddWithValue("@ver", version);
                    cmd.ExecuteNonQuery();
                }
                catch (SQLiteException ex)
                {
                    TordalorEventLogger.Instance.Fatal(EventLogFailureDesc.SqlCreateTableFailure, ex, "Create version table error");
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true only when the query succeeds, returns exactly one row, and that row equals
        /// version. Example: rows {3} with version 3 give true; rows {3,3} give false because count
        /// ends at 2; an SQLite error such as a missing version table gives false with a warning.
        /// </summary>
        public static bool DbVersionOk(SQLiteConnection connection, int version, ref DbVersionUpgrade versionUpgrader)
        {
            bool ok = false;
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                int count = 0;
                try
                {
                    cmd.CommandText = "SELECT ver FROM version";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                int DbVer = reader.GetInt32(0);
                                count++;
                                if (DbVer != version)
                                {
                                    // Side effect: when the numbers differ, this stores DbVer and
                                    // version in the upgrader, and the caller relies on those
                                    // values afterwards.
                                    if (versionUpgrader.IsNeedUpgradeVersion(DbVer, version))
                                    {
                                        log.Warn("DB '{0}' version will modified from {1} to {2}", connection.DataSource, DbVer, version);
                                    }
                                    else
                                    {
                                        log.Warn("DB '{0}' version mismatch. Found {1}, expected {2}", connection.DataSource, DbVer, version);
                                    }
                                    ok = false;
                                }
                                else
                                {
                                    ok = true;
                                }
                            }
                        }
                        else
                        {
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.DBVerCheckFailure, "No version DB");
                        }
                        // Also covers the empty table, where count stays 0, so no rows always
                        // yields false.
                        if (count != 1)
                        {
                            ok = false;
                            TordalorEventLogger.Instance.Error(EventLogFailureDesc.DBVerCheckFailure, "Unexpected number of versions found: {0}", count);
                        }
                        reader.Close();
                    }
                }
                catch (SQLiteException ex)
                {
                    ok = false;
                    log.WarnException("Version check failed: ", ex);
                }
            }
            return ok;
        }
    }
}
