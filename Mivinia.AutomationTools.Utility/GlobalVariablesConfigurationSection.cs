/*
 * Configuration section holding the application's global switches, read and written through the
 * ConfigurationSection indexer. GetConfigurationSection loads the section from the configuration
 * that ConfigurationHelper supplies. When the section is absent, it adds and saves a default one,
 * and it records the configuration in CurrentConfiguration so later saves reach the file. The
 * AdminPublicKey and WindowingManager getters replace an empty entry with the default and save, so
 * reading them can change the file. A section must therefore come from GetConfigurationSection
 * before those getters or the GlobalVariables setters call Save, since CurrentConfiguration is set
 * only there.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System.Configuration;

    public class GlobalVariablesConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Computed once, when the type is initialized, so every default written during one process
        /// run is the same stored string.
        /// </summary>
        private static readonly string adminPublicKeyDefaultValue = SaltedPasswordHasher.HashPassword("admin");

        private static readonly string windowingManagerDefaultValue = "AvalonDockWindowingManager";

        private const string sectionName = "GlobalVariables";

        private const string paranoidModePropName = "IsParanoidModeOn";

        /// <summary>
        /// These default constants are shared by the attributes below and by CreateDefaultSection.
        /// A newly created section and a missing attribute therefore give the same value for these
        /// four flags.
        /// </summary>
        private const bool isParanoidModeOnPropDefaultValue = true;

        private const string showFloatingWindowsInTaskbarPropName = "ShowFloatingWindowsInTaskbar";

        private const bool showFloatingWindowsInTaskbarDefaultValue = true;

        private const string debugModePropName = "DebugMode";

        private const bool debugModeDefaultValue = false;

        private const string requestPasswordPropName = "RequestPassword";

        private const bool requestPasswordDefaultValue = false;

        private const string adminPublicKeyPropName = "AdminPublicKey";

        private const string showRulerPropName = "ShowRuler";

        private const bool showRulerDefaultValue = false;

        private const string windowingManagerPropName = "WindowingManager";

        [ConfigurationProperty(paranoidModePropName, IsRequired = true, IsKey = true, DefaultValue = isParanoidModeOnPropDefaultValue)]
        public bool IsParanoidModeOn
        {
            get => (bool)base[paranoidModePropName];

            set => base[paranoidModePropName] = value;
        }

        [ConfigurationProperty(showFloatingWindowsInTaskbarPropName, IsRequired = true, IsKey = true, DefaultValue = showFloatingWindowsInTaskbarDefaultValue)]
        public bool ShowFloatingWindowsInTaskbar
        {
            get => (bool)base[showFloatingWindowsInTaskbarPropName];

            set => base[showFloatingWindowsInTaskbarPropName] = value;
        }

        [ConfigurationProperty(debugModePropName, IsRequired = false, IsKey = true, DefaultValue = debugModeDefaultValue)]
        public bool DebugMode
        {
            get => (bool)base[debugModePropName];

            set => base[debugModePropName] = value;
        }

        [ConfigurationProperty(requestPasswordPropName, IsRequired = false, IsKey = true, DefaultValue = requestPasswordDefaultValue)]
        public bool RequestPassword
        {
            get => (bool)base[requestPasswordPropName];
            set => base[requestPasswordPropName] = value;
        }

        [ConfigurationProperty(adminPublicKeyPropName, IsRequired = false, IsKey = true)]
        public string AdminPublicKey
        {
            get
            {
                // An empty entry is replaced: the default is written and saved at once. This needs
                // CurrentConfiguration to have been set by GetConfigurationSection.
                string adminPublicKey = (string)base[adminPublicKeyPropName];
                if (StringHelper.IsNotEmpty(adminPublicKey))
                {
                    return adminPublicKey;
                }

                base[adminPublicKeyPropName] = adminPublicKeyDefaultValue;
                this.CurrentConfiguration.Save();
                return adminPublicKeyDefaultValue;
            }

            set => base[adminPublicKeyPropName] = value;
        }

        /// <summary>
        /// Unlike the flags above, this attribute and the WindowingManager attribute give no
        /// DefaultValue. CreateDefaultSection supplies the value when the whole section is created.
        /// </summary>
        [ConfigurationProperty(showRulerPropName, IsRequired = false, IsKey = true)]
        public bool ShowRuler
        {
            get => (bool)base[showRulerPropName];

            set => base[showRulerPropName] = value;
        }

        [ConfigurationProperty(windowingManagerPropName, IsRequired = false, IsKey = true)]
        public string WindowingManager
        {
            get
            {
                string currentWindowingManager = (string)base[windowingManagerPropName];
                if (StringHelper.IsNotEmpty(currentWindowingManager))
                {
                    return currentWindowingManager;
                }

                // Same replacement of an empty entry as in AdminPublicKey, using the
                // windowing-manager default.
                base[windowingManagerPropName] = windowingManagerDefaultValue;
                this.CurrentConfiguration.Save();
                return windowingManagerDefaultValue;
            }

            set => base[windowingManagerPropName] = value;
        }

        /// <summary>
        /// The configuration the section was read from or added to, which the self-repairing
        /// getters above and the setters of GlobalVariables save. Mono's ConfigurationElement has no
        /// CurrentConfiguration, so the section keeps its own.
        /// </summary>
        public new System.Configuration.Configuration CurrentConfiguration { get; private set; }

        public static GlobalVariablesConfigurationSection GetConfigurationSection()
        {
            System.Configuration.Configuration configuration = ConfigurationHelper.GetConfiguration();
            GlobalVariablesConfigurationSection configurationSection = configuration.GetSection(sectionName) as GlobalVariablesConfigurationSection;
            if (configurationSection == null)
            {
                configurationSection = CreateDefaultSection();
                // Added to this configuration object and saved immediately, so the next call finds
                // the section in the file.
                configuration.Sections.Add(sectionName, configurationSection);
                configuration.Save();
            }

            // Set on every call, both for a section read from the file and for a newly added one,
            // because the getters above rely on it.
            configurationSection.CurrentConfiguration = configuration;
            return configurationSection;
        }

        private static GlobalVariablesConfigurationSection CreateDefaultSection()
        {
            return new GlobalVariablesConfigurationSection()
            {
                IsParanoidModeOn = isParanoidModeOnPropDefaultValue,
                ShowFloatingWindowsInTaskbar = showFloatingWindowsInTaskbarDefaultValue,
                DebugMode = debugModeDefaultValue,
                RequestPassword = requestPasswordDefaultValue,
                AdminPublicKey = adminPublicKeyDefaultValue,
                ShowRuler = showRulerDefaultValue,
                WindowingManager = windowingManagerDefaultValue
            };
        }
    }
}
