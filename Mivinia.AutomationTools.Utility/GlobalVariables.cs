/*
 * Application-wide settings, cached in static fields and backed by the GlobalVariables
 * configuration section. The static constructor loads each field once from the section, and each
 * getter returns only the cached value. Later edits to the configuration file are therefore not
 * seen while the process runs. Each setter updates the cache, copies the value into the section
 * and saves the whole configuration at once, so every assignment writes the file, even when the
 * value is unchanged.
 */
namespace Mivinia.AutomationTools.Utility
{
    public static class GlobalVariables
    {
        private static bool showFloatingWindowsInTaskbar;

        private static bool isParanoidModeOn;

        private static bool debugMode;

        private static bool requestPassword;

        private static string adminPublicKey;

        private static bool showRuler;

        private static string windowingManager;

        /// <summary>
        /// Each line calls GetConfigurationSection again; the first call creates and saves a
        /// default section when the file has none. Reading AdminPublicKey and WindowingManager can
        /// also save the file, because those getters write a default over an empty entry.
        /// </summary>
        static GlobalVariables()
        {
            isParanoidModeOn = GlobalVariablesConfigurationSection.GetConfigurationSection().IsParanoidModeOn;
            showFloatingWindowsInTaskbar = GlobalVariablesConfigurationSection.GetConfigurationSection().ShowFloatingWindowsInTaskbar;
            debugMode = GlobalVariablesConfigurationSection.GetConfigurationSection().DebugMode;
            adminPublicKey = GlobalVariablesConfigurationSection.GetConfigurationSection().AdminPublicKey;
            requestPassword = GlobalVariablesConfigurationSection.GetConfigurationSection().RequestPassword;
            showRuler = GlobalVariablesConfigurationSection.GetConfigurationSection().ShowRuler;
            windowingManager = GlobalVariablesConfigurationSection.GetConfigurationSection().WindowingManager;
        }

        public static bool IsParanoidModeOn
        {
            get => isParanoidModeOn;

            // The field is set before the save. If Save throws, the cached value and the file
            // disagree until a later save succeeds.
            set
            {
                isParanoidModeOn = value;
                GlobalVariablesConfigurationSection configurationSection = GlobalVariablesConfigurationSection.GetConfigurationSection();
                configurationSection.IsParanoidModeOn = value;
                configurationSection.CurrentConfiguration.Save();
            }
        }

        public static bool ShowFloatingWindowsInTaskbar
        {
            get => showFloatingWindowsInTaskbar;

            set
            {
                showFloatingWindowsInTaskbar = value;
                GlobalVariablesConfigurationSection configurationSection = GlobalVariablesConfigurationSection.GetConfigurationSection();
                configurationSection.ShowFloatingWindowsInTaskbar = value;
                configurationSection.CurrentConfiguration.Save();
            }
        }

        public static bool DebugMode
        {
            get => debugMode;

            set
            {
                debugMode = value;
                GlobalVariablesConfigurationSection configurationSection = GlobalVariablesConfigurationSection.GetConfigurationSection();
                configurationSection.DebugMode = value;
                configurationSection.CurrentConfiguration.Save();
            }
        }

        /// <summary>
        /// The value is stored as given and is not hashed here, unlike the default that the section
        /// writes when the entry is empty.
        /// </summary>
        public static string AdminPublicKey
        {
            get => adminPublicKey;

            set
            {
                adminPublicKey = value;
                GlobalVariablesConfigurationSection configurationSection = GlobalVariablesConfigurationSection.GetConfigurationSection();
                configurationSection.AdminPublicKey = value;
                configurationSection.CurrentConfiguration.Save();
            }
        }

        public static bool RequestPassword
        {
            get => requestPassword;

            set
            {
                requestPassword = value;
                GlobalVariablesConfigurationSection configurationSection = GlobalVariablesConfigurationSection.GetConfigurationSection();
                configurationSection.RequestPassword = value;
                configurationSection.CurrentConfiguration.Save();
            }
        }

        public static bool ShowRuler
        {
            get => showRuler;
            set
            {
                showRuler = value;
                GlobalVariablesConfigurationSection configurationSection = GlobalVariablesConfigurationSection.GetConfigurationSection();
                configurationSection.ShowRuler = value;
                configurationSection.CurrentConfiguration.Save();
            }
        }

        public static string WindowingManager
        {
            get => windowingManager;
            set
            {
                windowingManager = value;
                GlobalVariablesConfigurationSection configurationSection = GlobalVariablesConfigurationSection.GetConfigurationSection();
                configurationSection.WindowingManager = value;
                configurationSection.CurrentConfiguration.Save();
            }
        }
    }
}
