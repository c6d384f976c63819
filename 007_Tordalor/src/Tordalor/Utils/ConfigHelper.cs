/*
 * Reads and writes configuration section properties by reflection over
 * AppConfig.Instance.Configuration. GetAllConfigData walks the sections that are declared or
 * present and records each public instance property declared on the section's own class as a
 * name/value pair. GetSingleConfigData and GetConfigDefaultValue look up one property by section
 * and property name. They return its current value, or the default in its
 * ConfigurationPropertyAttribute. SetSingleConfigData converts a value to the property's type and
 * assigns it in memory; nothing here saves the configuration. Errors are logged as warnings and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Tordalor.Utils
{
    /// <summary>
    /// Immutable name/value pair for one section property; Value is whatever the getter returned,
    /// null included.
    /// </summary>
    class PropVal
    {         
        private string _property;
        private object _value;
        public string Property
        {
            get { return _property; }
        }
        public object Value
        {
            get { return _value; }
        }

        public PropVal(string property, object value)
        {
            _property = property;
            _value = value;
        }
    }

    /// <summary>
    /// One section's name with its property snapshot, in the order reflection returned the
    /// properties.
    /// </summary>
    class SectionConfigItems
    {
        private string _sectionName;
        private IEnumerable<PropVal> _propVals;
        public string SectionName
        {
            get { return _sectionName; }
        }
        public IEnumerable<PropVal> PropVals
        {
            get { return _propVals; }
        }

        public SectionConfigItems(string sectionName, IEnumerable<PropVal> propVals)
        {
            _sectionName = sectionName;
            _propVals = propVals;
        }
    }

    class ConfigHelper
    {
        static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds a new list on each call; a section that fails the declared-or-present test is
        /// left out entirely.
        /// </summary>
        public static IEnumerable<SectionConfigItems> GetAllConfigData()
        {
            var config = AppConfig.Instance.Configuration;
            List<SectionConfigItems> listAllConfigs = new List<SectionConfigItems>();
            foreach (var section in config.Sections)
            {
                var configSection = section as ConfigurationSection;
                // Mono reports no section as declared: a section present in the file is one of them
                if (configSection.SectionInformation.IsDeclared == true || configSection.ElementInformation.IsPresent)
                {
                    // DeclaredOnly keeps inherited ConfigurationSection members such as
                    // SectionInformation out of the snapshot, leaving only the section class's own
                    // properties.
                    var props = configSection.GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                                      System.Reflection.BindingFlags.Instance |
                                                                      System.Reflection.BindingFlags.DeclaredOnly);
                    List<PropVal> allProps = new List<PropVal>(props.Count());
                    foreach (var p in props)
                    {
                        // retrieves empty values or default values only, not user settings
                        object value = p.GetValue(configSection, null);
                        PropVal propVal = new PropVal(p.Name, value);
                        allProps.Add(propVal);
                    }
                    var sectionConfigItem = new SectionConfigItems(configSection.SectionInformation.Name, allProps);
                    listAllConfigs.Add(sectionConfigItem);
                }
            }
            return listAllConfigs;
        }

        /// <summary>
        /// Type.GetProperty matches the exact, case-sensitive CLR property name, not the XML
        /// attribute name. A missing section or property becomes an ArgumentException so it goes
        /// through the same log-and-rethrow path.
        /// </summary>
        public static object GetSingleConfigData(string section, string property)
        {
            var config = AppConfig.Instance.Configuration;
            try
            {
                var configSection = config.GetSection(section) as ConfigurationSection;
                if (configSection == null)
                    throw new ArgumentException("Section not found");

                var propInfo = configSection.GetType().GetProperty(property);
                if (propInfo == null)
                    throw new ArgumentException("property not found");

                // retrieves default values only, not user settings
                return (propInfo.GetValue(configSection, null));
            }
            catch (Exception e)
            {
                // throw; rethrows after logging and keeps the original stack trace.
                log.WarnException(String.Format("GetSingleConfigData('{0}', '{1}') error", section, property), e);
                throw;
            }
        }

        /// <summary>
        /// Returns the DefaultValue declared on the property, not its current value; a property
        /// without ConfigurationPropertyAttribute raises InvalidCastException.
        /// </summary>
        public static object GetConfigDefaultValue(string section, string property)
        {
            var config = AppConfig.Instance.Configuration;
            try
            {
                var configSection = config.GetSection(section) as ConfigurationSection;
                if (configSection == null)
                    throw new ArgumentException("Section not found");

                var propInfo = configSection.GetType().GetProperty(property);
                if (propInfo == null)
                    throw new ArgumentException("property not found");

                var customAttrs = propInfo.GetCustomAttributes(typeof(ConfigurationPropertyAttribute), true);
                if (customAttrs.Length > 0 && customAttrs[0] is ConfigurationPropertyAttribute)
                    return (customAttrs[0] as ConfigurationPropertyAttribute).DefaultValue;
                else 
                    throw new InvalidCastException("Cannot get ConfigurationPropertyAttribute");
            }
            catch (Exception e)
            {
                log.WarnException(String.Format("GetConfigPropertyAttribute('{0}', '{1}) error", section, property), e);
                throw;
            }
        }

        /// <summary>
        /// ValidatePresenceConfigValues only logs warnings and throws nothing, so the value is
        /// still applied below.
        /// </summary>
        public static void SetSingleConfigData(string section, string property, object value)
        {
            ValidatePresenceConfigValues(section, property, value);

            var config = AppConfig.Instance.Configuration;
            try
            {
                // config stores all sections that were read from a config
                var configSection = config.Sections[section];
                if (configSection == null)
                {
                    throw new ArgumentException(String.Format("invalid section: '{0}'", section));
                }
                var propInfo = configSection.GetType().GetProperty(property);
                if (propInfo == null)
                {
                    throw new ArgumentException(String.Format("invalid property: '{0}' for section '{1}'", property, section));
                }

                object convertedValue;
                // Enum.Parse accepts a member name or a number, so IsDefined is what rejects
                // numbers with no member. For example, "7" parses for an enum without a value 7
                // but fails here.
                if (propInfo.PropertyType.IsEnum)
                {
                    convertedValue = Enum.Parse(propInfo.PropertyType, value.ToString());
                    if (!Enum.IsDefined(propInfo.PropertyType, convertedValue))
                        throw new ArgumentException(String.Format("Cannot convert '{0}' to '{1}'", value.ToString(), propInfo.PropertyType.Name));
                }
                else
                {
                    // Other types go through Convert.ChangeType, so the string "15" becomes int
                    // 15. An unconvertible value throws and is logged below.
                    convertedValue = Convert.ChangeType(value, propInfo.PropertyType);
                }

                // The setter changes only the in-memory section object held by the configuration.
                propInfo.SetValue(configSection, convertedValue, null);
                log.Info("SetConfigData: setting {0}.{1}={2}", section, property, value.ToString());
            }
            catch (Exception e)
            {
                log.WarnException("SetConfigData error", e);
                throw;
            }
        }

        /// <summary>
        /// Checks only the two inactivity properties of OcsEndpoint; the range is -1 to 1000
        /// inclusive. A non-string value makes sVal null, so TryParse fails and the int warning is
        /// logged. A null value gets the unknown-type warning.
        /// </summary>
        private static void ValidatePresenceConfigValues(string section, string property, object value)
        {
            if (section == "OcsEndpoint")
            {
                if (property == "showInactiveAfterMinutes" || property == "showAwayAfterInactiveMinutes")
                {
                    var sVal = value as string;
                    if (value != null)
                    {
                        int nVal;
                        if (int.TryParse(sVal, out nVal))
                        {
                            if (nVal < -1 || nVal > 1000)
                            {
                                log.Warn("section '{0}', property '{1}',"
                                    + " illegal value '{2}'. legal value range is between -1 to 1000",
                                    section, property, nVal);
                                return;
                            }
                        }
                        else
                        {
                            log.Warn("section '{0}', property '{1}', value type should be int",
                                    section, property);
                            return;
                        }
                    }
                    else
                    {
                        log.Warn("section '{0}', property '{1}', unknown value type",
                                     section, property);
                    }
                }
            }
        }
    }
}
