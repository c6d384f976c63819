using System.Reflection;
using System.Runtime.Serialization;

namespace Tordalor.Tests
{
    /// <summary>
    /// Gives AppConfig.Instance fresh sections at their defaults, as a config file without
    /// settings would; a test then sets what it needs on them. (The service reads its own
    /// exe.config, which a test host doesn't have.)
    /// </summary>
    static class TestConfig
    {
        public static AppConfig Use()
        {
            var config = (AppConfig)FormatterServices.GetUninitializedObject(typeof(AppConfig));
            Set(config, "_generalConfig", new GeneralConfig());
            Set(config, "_ocsEndpointConfig", new OcsEndpointConfig());
            Set(config, "_fsEndpointConfig", new FreeSwitchEndpointConfig());
            Set(null, "_instance", config);
            return config;
        }

        private static void Set(AppConfig config, string field, object value)
        {
            typeof(AppConfig).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).SetValue(config, value);
        }
    }
}
