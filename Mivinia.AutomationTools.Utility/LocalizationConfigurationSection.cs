/*
 * Reads the Localization section through ConfigurationHelper. When that lookup returns null, it
 * builds a section with the default language, adds it under the same name and saves the
 * configuration, so later reads find it in the file. DefaultLanguage is typed as CultureInfo,
 * while its default is the culture name held in a constant.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System.Configuration;
    using System.Globalization;

    /// <summary>
    /// Maps the Localization section read by CultureService's static constructor. The language is
    /// stored by culture name, such as "en" or "ru-RU".
    /// </summary>
    public class LocalizationConfigurationSection : ConfigurationSection
    {
        private const string sectionName = "Localization";

        private const string defaultLanguagePropName = "DefaultLanguage";

        private const string defaultLanguageDefaultValue = "en";

        /// <summary>
        /// An attribute default must be a constant, so it is given as the culture name string; the
        /// configuration property converts it to a CultureInfo when the attribute is missing.
        /// </summary>
        [ConfigurationProperty(defaultLanguagePropName, IsRequired = false, DefaultValue = defaultLanguageDefaultValue)]
        public CultureInfo DefaultLanguage
        {
            get => (CultureInfo)this[defaultLanguagePropName];
            set => this[defaultLanguagePropName] = value;
        }

        public static LocalizationConfigurationSection GetConfigurationSection()
        {
            LocalizationConfigurationSection configurationSection = ConfigurationHelper.GetConfigurationSection<LocalizationConfigurationSection>(sectionName);
            // The new section is the one returned, so the first call and later calls give the same
            // language even before the file is read again.
            if (configurationSection == null)
            {
                configurationSection = CreateDefaultSection();
                System.Configuration.Configuration configuration = ConfigurationHelper.GetConfiguration();
                configuration.Sections.Add(sectionName, configurationSection);
                // Save writes the configuration file during the getter; if it cannot write, the
                // error comes out of GetConfigurationSection.
                configuration.Save();
            }

            return configurationSection;
        }

        private static LocalizationConfigurationSection CreateDefaultSection()
        {
            // Uses the same constant as the attribute default, so a created section and a section
            // with no DefaultLanguage attribute give the same language.
            return new LocalizationConfigurationSection()
            {
                DefaultLanguage = new CultureInfo(defaultLanguageDefaultValue)
            };
        }
    }
}
