/*
 * Base for schema upgrade policies: it holds the database file's version and the application's
 * version, and a derived class decides whether to upgrade, how to upgrade, and whether to discard
 * the file instead. The two-argument IsNeedUpgradeVersion records both versions before deferring
 * to the derived check, so callers such as DbVersionCheck must call it before Upgrade or
 * IsDeleteExistingFile see real numbers. GetTransaction merges a table of UpgradeEntry steps into
 * one combined entry.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Tordalor
{
    public abstract class DbVersionUpgrade
    {
        public int ExistingFileVersion { get; set; }
        public int ApplicationVersion { get; set; }
        public bool SameVserion { get; private set; }
        public abstract bool IsNeedUpgradeVersion();
        public abstract void Upgrade(SQLiteCommand cmd);
        public abstract bool IsDeleteExistingFile();
        public DbVersionUpgrade(int existingFileVersion, int applicationVersion)
        {
            ExistingFileVersion = existingFileVersion;
            ApplicationVersion = applicationVersion;
            SameVserion = ExistingFileVersion == ApplicationVersion;
        }
        /// <summary>
        /// With no arguments both versions are -1, and SameVserion stays true until
        /// IsNeedUpgradeVersion sees a difference.
        /// </summary>
        public DbVersionUpgrade()
        {
            ExistingFileVersion = -1;
            ApplicationVersion = -1;
            SameVserion = true;
        }
        public virtual bool IsNeedUpgradeVersion(int existingFileVersion, int applicationVersion)
        {
            // Equal versions return false and leave the stored versions and SameVserion untouched.
            if (existingFileVersion != applicationVersion)
            {
                SameVserion = false;
                ExistingFileVersion = existingFileVersion;
                ApplicationVersion = applicationVersion;
                return IsNeedUpgradeVersion();
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Collects the SQL of every entry whose NewVersion lies in ExistingFileVersion+1 through
        /// ApplicationVersion, in version order. Example: existing 3, application 5, entries for 4
        /// {A,B} and 5 {C} give {A,B,C}. If existing is below minimalFileVersionToStart, the result
        /// has no commands and the delete flag set. If existing is not below application, the loop
        /// does not run and the list is empty.
        /// </summary>
        public UpgradeEntry GetTransaction(int minimalFileVersionToStart, UpgradeEntry[] upgradeEntries)
        {
            bool deleteExistingFile = false;
            List<String> sqlCommands = new List<string>();
            if (ExistingFileVersion < minimalFileVersionToStart)
            {
                deleteExistingFile = true;
            }
            else
            {
                for (int ver = ExistingFileVersion + 1; ver <= ApplicationVersion; ver++)
                {
                    foreach (UpgradeEntry entry in upgradeEntries)
                    {
                        if (ver == entry.NewVersion)
                        {
                            // A delete entry drops the commands gathered so far, but commands from
                            // later versions are still appended after it.
                            if (entry.IsDeleteFile)
                            {
                                // delete existing file and cancel transaction
                                deleteExistingFile = true;
                                sqlCommands.Clear();
                            }
                            else
                            {
                                foreach (var item in entry.SqlCommands)
                                {
                                    sqlCommands.Add(item);
                                }
                            }
                        }
                    }
                }
            }
            return new UpgradeEntry(ApplicationVersion, sqlCommands.ToArray(), deleteExistingFile, null);
        }
    }
}
