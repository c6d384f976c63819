/*
 * Reads the install directory from the registry. It tries the native key first and then the 32-bit
 * Wow6432Node view, and caches the first non-null answer in a static field. GetUsersDirectoryPath
 * appends a fixed subdirectory to that path, and returns null when no install directory is
 * recorded.
 */
using System;
using Microsoft.Win32;

using NLog;
using System.IO;

namespace TordalorHttpCfg
{
    public class FsAdmin
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private static String _regInstallPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Dorbevio\TORDALOR\TORDALOR Switch";
        private static String _regInstallPath6432 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Dorbevio\TORDALOR\TORDALOR Switch";

        private static String _regInstallValue = "InstallDir";

        /// <summary>
        /// Null means "not found yet". Only a non-null result stays cached, so a missing value is
        /// looked up again on every call.
        /// </summary>
        private static String _regInstallData = null;

        public static String GetInstallDir()
        {
            if (_regInstallData == null)
            {
                try
                {
                    _regInstallData = (String)Registry.GetValue(_regInstallPath, _regInstallValue, null);
                    if (_regInstallData == null)
                    {
                        _regInstallData = (String)Registry.GetValue(_regInstallPath6432, _regInstallValue, null);
                    }
                }
                catch (Exception x)
                {
                    log.WarnException("Error reading registry", x);
                    // Registry errors are logged and then rethrown to the caller.
                    throw;
                }
            }
            return _regInstallData;
        }

        public static String GetUsersDirectoryPath()
        {
            String instDir = GetInstallDir();
            if (instDir == null)
            {
                return null;
            }
            // For example, "C:\App" becomes "C:\App\conf\directory\default".
            return Path.Combine(instDir, "conf\\directory\\default");
        }
    }
}
