// Stand-in for the IDE's Utilities assembly: application properties and the settings owner the
// wizard plug-in's Settings class is built on.
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace Utilities
{
    public static class ApplicationPropertiesHelper
    {
        /// <summary>
        /// The application property of that name, or T's default when it is missing or of another
        /// type.
        /// </summary>
        public static T GetProperty<T>(string name)
        {
            var properties = Application.Current?.Properties;
            return properties != null && properties[name] is T value ? value : default(T);
        }
    }

    public static class ApplicationSettingsHelper
    {
        /// <summary>
        /// Owner of an assembly's settings class.
        /// </summary>
        public class ConfigurationFileApplicationSettings : Component
        {
            public ConfigurationFileApplicationSettings(Assembly assembly, Type settingsType)
            {
            }
        }
    }
}
