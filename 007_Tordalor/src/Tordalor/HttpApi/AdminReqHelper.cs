/*
 * Builds a fresh admin API URL and credentials from the current configuration on every access, so
 * changed settings apply to the next request.
 */
using Tordalor.Utils;

namespace Tordalor.HttpApi
{
    internal static class AdminReqHelper
    {
        public static UrlUserPassword UrlUserPassword => new UrlUserPassword(
                    AppConfig.Instance.GeneralConfig.adminApiUrl,
                    AppConfig.Instance.GeneralConfig.adminApiUser,
                    AppConfig.Instance.GeneralConfig.adminApiPassword);
    }
}
