using System.Configuration;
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

        /// <summary>
        /// Gives AppConfig.Instance the sections of the given file, which it then saves to, as
        /// the service does with its exe.config.
        /// </summary>
        public static AppConfig Open(string file)
        {
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
            var config = (AppConfig)FormatterServices.GetUninitializedObject(typeof(AppConfig));
            Set(config, "_configuration", configuration);
            Set(config, "_generalConfig", configuration.GetSection("General"));
            Set(config, "_ocsEndpointConfig", configuration.GetSection("OcsEndpoint"));
            Set(config, "_fsEndpointConfig", configuration.GetSection("FreeSwitchEndpoint"));
            Set(null, "_instance", config);
            return config;
        }

        private static void Set(AppConfig config, string field, object value)
        {
            typeof(AppConfig).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).SetValue(config, value);
        }
    }
}
