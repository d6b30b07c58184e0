/*
 * Exposes the paths of the .NET configuration files and the per-user settings folders, and opens
 * the application's exe configuration. The exe-level properties and GetConfiguration each call
 * ConfigurationManager.OpenExeConfiguration, so every call yields a new Configuration object
 * rather than a shared one.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;

namespace Mivinia.AutomationTools.Utility
{
	public static class ConfigurationHelper
	{
		public static string MachineConfigFilePath
		{
			// GetRuntimeDirectory ends with a directory separator, so the relative part is
			// appended directly.
			get { return RuntimeEnvironment.GetRuntimeDirectory() + "CONFIG\\machine.config"; }
		}

		public static string CurrentAppDomainConfigFilePath
		{
			get { return AppDomain.CurrentDomain.SetupInformation.ConfigurationFile; }
			// SetupInformation returns a copy, so the domain's own setting is changed through its
			// APP_CONFIG_FILE entry.
			set { AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", value); }
		}

		public static string AppConfigFile
		{
			get { return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath; }
		}

		public static string LocalUserSettingsDirectoryPath
		{
			get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
		}

		public static string RoamingUserSettingsDirectoryPath
		{
			get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); }
		}
		
		public static string LocalUserSettingsFilePath
		{
			// PerUserRoamingAndLocal gives the local user.config path, while PerUserRoaming below
			// gives the roaming one.
			get { return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath; }
		}

		public static string RoamingUserSettingsFilePath
		{
			get { return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming).FilePath; }
		}

		public static Configuration GetConfiguration()
		{
			return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
		}

		public static TConfigSection GetConfigurationSection<TConfigSection>(string sectionName) 
			where TConfigSection : ConfigurationSection
		{
			// Returns null when the section is missing or has another type, because of the "as"
			// cast.
			return GetConfiguration().GetSection(sectionName) as TConfigSection;
		}
	}
}
