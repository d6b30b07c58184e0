/*
 * The Logging configuration section that Logger reads once, when its type is initialized. It holds
 * the output path, the on/off switch and how an existing file is treated. GetConfigurationSection
 * asks ConfigurationHelper for the section. When none exists, it adds and saves a disabled default
 * that points at Test.log in append mode. Unlike GlobalVariablesConfigurationSection, it does not
 * keep the configuration it came from.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System.Configuration;

    public class LoggingConfigurationSection : ConfigurationSection
    {
        private const string sectionName = "Logging";

        private const string filePathPropName = "FilePath";

        private const string isEnabledPropName = "IsEnabled";

        private const string fileOptionsPropName = "FileOptions";

        /// <summary>
        /// Required and without a default, so a section in the file that lacks FilePath fails
        /// validation when it is loaded.
        /// </summary>
        [ConfigurationProperty(filePathPropName, IsRequired = true, IsKey = true)]
        public string LogFilePath
        {
            get => (string)this[filePathPropName];
            set => this[filePathPropName] = value;
        }

        [ConfigurationProperty(isEnabledPropName, IsRequired = false, DefaultValue = false)]
        public bool LogIsEnabled
        {
            get => (bool)this[isEnabledPropName];
            set => this[isEnabledPropName] = value;
        }

        [ConfigurationProperty(fileOptionsPropName, IsRequired = false, DefaultValue = Logger.FileOptions.AppendToExistingFile)]
        public Logger.FileOptions LogFileOptions
        {
            get => (Logger.FileOptions)this[fileOptionsPropName];
            set => this[fileOptionsPropName] = value;
        }

        public static LoggingConfigurationSection GetConfigurationSection()
        {
            LoggingConfigurationSection configurationSection = ConfigurationHelper.GetConfigurationSection<LoggingConfigurationSection>(sectionName);
            if (configurationSection == null)
            {
                configurationSection = CreateDefaultSection();
                System.Configuration.Configuration configuration = ConfigurationHelper.GetConfiguration();
                configuration.Sections.Add(sectionName, configurationSection);
                // Saved immediately so later reads find the section in the file.
                configuration.Save();
            }

            return configurationSection;
        }

        private static LoggingConfigurationSection CreateDefaultSection()
        {
            // Logging starts disabled, so Logger adds no listener until the configuration is
            // changed.
            return new LoggingConfigurationSection()
            {
                LogIsEnabled = false,
                LogFilePath = "Test.log",
                LogFileOptions = Logger.FileOptions.AppendToExistingFile
            };
        }
    }
}
