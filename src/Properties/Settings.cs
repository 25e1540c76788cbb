/*
 * Exposes three per-user settings through one synchronized shared instance. Each property reads
 * and writes the settings store by its string key, casting to its declared type.
 */
using System.Configuration;

namespace Skrypter.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that calls from several threads are serialized.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// A user-scoped value can change at run time; until one is set, the DefaultSettingValue
        /// text "False" is parsed into the bool.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool checkUpdate
        {
            // The indexer key must match the property name, or the lookup fails.
            get { return (bool)this["checkUpdate"]; }
            set { this["checkUpdate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string chooseLanguage
        {
            get { return (string)this["chooseLanguage"]; }
            set { this["chooseLanguage"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ServerExcludINF
        {
            get { return (bool)this["ServerExcludINF"]; }
            set { this["ServerExcludINF"] = value; }
        }
    }
}
