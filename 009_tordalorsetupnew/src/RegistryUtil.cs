using Microsoft.Win32;

namespace tordalor_setup_new
{
    public class RegistryUtil
    {
        internal const string KEY_ROOT = @"HKEY_LOCAL_MACHINE";

        /// <summary>
        /// subkey root for 64 bit windows
        /// </summary>
        internal const string SUB_ROOT_64 = @"SOFTWARE\Wow6432Node\";

        /// <summary>
        /// subkey root for 32 bit windows
        /// </summary>
        internal const string SUB_ROOT = @"SOFTWARE\";

        /// <summary>
        /// Opens the key read-only. Returns null when the key is absent or opening throws; the
        /// caller owns a returned key and should dispose it.
        /// </summary>
        public static RegistryKey GetKeysRegistry(RegistryKey regRoot, string subRoot)
        {
            try
            {
                return regRoot.OpenSubKey(subRoot);

            }
            catch
            {
                return null;
            }
        }
    }
}
