using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace tordalor_setup_new
{
    /// <summary>
    /// The wizard's checks: which installers are bundled beside the program, and which components
    /// the registry, WMI and the local SQL Server instance show as installed.
    /// </summary>
    class check_util
    {
        private const string UNINSTALL_KEY = @"Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The local instance that the TORDALOR core database installer sets up (the instance the
        /// copy-schema tool also names tordalor_db). A short timeout keeps the checks quick when no
        /// server answers.
        /// </summary>
        private const string SQL_INSTANCE = @".\tordalor_db";
        private const int SQL_CONNECT_TIMEOUT = 3;

        /// <summary>The folder searched for installers: the program's own.</summary>
        internal string setupFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Finds the installer whose file name starts with prefix (case ignored, as on Windows), the
        /// first by name when several do.
        /// </summary>
        public bool getFullPath(string prefix, ref string full)
        {
            string[] files = Directory.GetFiles(setupFolder);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                if (Path.GetFileName(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    full = file;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The file version of the bundled installer, or "" when none is found.</summary>
        public string GetFileVersion(string prefix)
        {
            string full = "";
            if (!getFullPath(prefix, ref full))
                return "";
            return FileVersionInfo.GetVersionInfo(full).FileVersion ?? "";
        }

        /// <summary>Whether WMI reports this computer as a member of a domain.</summary>
        public bool CheckAdding2Domain()
        {
            try
            {
                using (ManagementObject computersys = new ManagementObject(new ManagementPath("Win32_ComputerSystem.Name='" + Environment.MachineName + "'")))
                {
                    return (bool)computersys["PartOfDomain"];
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>.NET Framework 4.5 or later (release 378389), which UCMA 4 needs.</summary>
        public bool CheckDotNetFrameWork()
        {
            object release = Registry.GetValue(RegistryUtil.KEY_ROOT + @"\" + RegistryUtil.SUB_ROOT + @"Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null);
            return release is int && (int)release >= 378389;
        }

        public bool CheckLyncServerInstalled()
        {
            return check_if_app_install("Microsoft Lync Server") || check_if_app_install("Skype for Business Server");
        }

        public bool CheckUCMA()
        {
            return check_if_app_install("Microsoft Unified Communications Managed API 4.0");
        }

        /// <summary>
        /// Whether a program whose display name starts with displayName is listed under the
        /// Uninstall keys, 64-bit or 32-bit.
        /// </summary>
        public bool check_if_app_install(string displayName)
        {
            foreach (string root in new[] { RegistryUtil.SUB_ROOT, RegistryUtil.SUB_ROOT_64 })
            {
                using (RegistryKey uninstall = RegistryUtil.GetKeysRegistry(Registry.LocalMachine, root + UNINSTALL_KEY))
                {
                    if (uninstall == null)
                        continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey app = uninstall.OpenSubKey(name))
                        {
                            string appName = app == null ? null : app.GetValue("DisplayName") as string;
                            if (appName != null && appName.StartsWith(displayName, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>The Version value under HKEY_LOCAL_MACHINE\regKey, or "" when there is none.</summary>
        public string getInstaledVersion(string regKey)
        {
            object version = Registry.GetValue(RegistryUtil.KEY_ROOT + @"\" + regKey, "Version", null);
            return version == null ? "" : version.ToString();
        }

        /// <summary>
        /// Whether the installed version (see getInstaledVersion) is the given version or a later one.
        /// </summary>
        public bool CheckVersion(string regKey, string version)
        {
            string installed = getInstaledVersion(regKey);
            if (installed == "")
                return false;
            Version have, want;
            if (Version.TryParse(installed, out have) && Version.TryParse(version, out want))
                return have >= want;
            return installed == version;
        }

        public bool CheckDatabaseExists(string db)
        {
            return QueryCount("master", "SELECT COUNT(*) FROM sys.databases WHERE name = @name", db);
        }

        /// <summary>Whether any table of tordalor_db holds a row.</summary>
        public bool CheckDatabaseDataExists()
        {
            return QueryCount("tordalor_db", "SELECT COUNT(*) FROM sys.tables t JOIN sys.partitions p ON p.object_id = t.object_id WHERE p.index_id < 2 AND p.rows > 0", null);
        }

        /// <summary>True when the query counts a row; false also when the server can't be reached.</summary>
        private bool QueryCount(string catalog, string sql, string name)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = SQL_INSTANCE;
            builder.IntegratedSecurity = true;
            builder.InitialCatalog = catalog;
            builder.ConnectTimeout = SQL_CONNECT_TIMEOUT;
            try
            {
                using (SqlConnection conn = new SqlConnection(builder.ToString()))
                using (SqlCommand command = new SqlCommand(sql, conn))
                {
                    if (name != null)
                        command.Parameters.AddWithValue("@name", name);
                    conn.Open();
                    return (int)command.ExecuteScalar() > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs an installer and waits for it to end, so the caller's check that follows sees what it
        /// installed. False when it could not be started.
        /// </summary>
        public bool CreateProcess(string file, string args)
        {
            try
            {
                using (Process process = Process.Start(file, args))
                {
                    if (process != null)
                        process.WaitForExit();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
