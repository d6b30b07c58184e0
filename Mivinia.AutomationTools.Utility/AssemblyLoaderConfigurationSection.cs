/*
 * Reads the "AssemblyLoader" configuration section and uses it to preload managed assemblies and
 * to set the native DLL search directory. GetConfigurationSection fetches the section through
 * ConfigurationHelper. When the helper returns null, it adds a new empty section to the
 * configuration and saves it. LoadAssembliesFromConfig works through configured directories, then
 * file paths, then assembly names, in that order. SetNativeLibSearchDirFromConfig passes the
 * configured native directory path on to AssemblyLoader.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Represents a section within a configuration file.
	 /// </summary> 
	public class AssemblyLoaderConfigurationSection : ConfigurationSection
	{
		#region Configuration Properties
		/// <summary>
		/// Used both to look the section up and to register the default section, so the two stay
		/// under one name.
		/// </summary>
		const string sectionName = "AssemblyLoader";

		const string loadAssemblyDirectoriesPropertyName = "LoadAssemblyDirectories";
		[ConfigurationProperty(loadAssemblyDirectoriesPropertyName, IsRequired = false)]
		public DirectoryElementCollection LoadAssemblyDirectories
		{
			get { return (DirectoryElementCollection)base[loadAssemblyDirectoriesPropertyName]; }
			set { base[loadAssemblyDirectoriesPropertyName] = value; }
		}

		const string nativeLibraryDirectoriesPropertyName = "NativeLibraryDirectory";
		[ConfigurationProperty(nativeLibraryDirectoriesPropertyName, IsRequired = false)]
		public DirectoryElement NativeLibraryDirectory
		{
			get { return (DirectoryElement)base[nativeLibraryDirectoriesPropertyName]; }
			set { base[nativeLibraryDirectoriesPropertyName] = value; }
		}

		const string loadAssembliesFromFilesPropertyName = "LoadAssembliesFromFiles";
		[ConfigurationProperty(loadAssembliesFromFilesPropertyName, IsRequired = false)]
		public LoadAssemblyFromElementCollection LoadAssembliesFromFiles
		{
			get { return (LoadAssemblyFromElementCollection)base[loadAssembliesFromFilesPropertyName]; }
			set { base[loadAssembliesFromFilesPropertyName] = value; }
		}

		const string loadAssembliesByNamesPropertyName = "LoadAssembliesByNames";
		[ConfigurationProperty(loadAssembliesByNamesPropertyName, IsRequired = false)]
		public LoadAssemblyByNameElementCollection LoadAssembliesByNames
		{
			get { return (LoadAssemblyByNameElementCollection)base[loadAssembliesByNamesPropertyName]; }
			set { base[loadAssembliesByNamesPropertyName] = value; }
		}
		#endregion

		public static AssemblyLoaderConfigurationSection GetConfigurationSection()
		{
			// A null result means the section could not be obtained, which triggers creating and
			// persisting a default one.
			AssemblyLoaderConfigurationSection configSection = ConfigurationHelper.GetConfigurationSection<AssemblyLoaderConfigurationSection>(sectionName);
			if (configSection == null)
			{
				// create default section
				configSection = CreateDefaultSection();
				
				var config = ConfigurationHelper.GetConfiguration();
				config.Sections.Add(sectionName, configSection);
				// Saving writes the new section into the configuration so later reads can find it
				// instead of creating it again.
				config.Save();
			}

			return configSection;
		}

		public static void LoadAssembliesFromConfig()
		{
			AssemblyLoaderConfigurationSection configSection = GetConfigurationSection();
			if (configSection != null)
			{
				foreach (DirectoryElement loadAssemblyDirectory in configSection.LoadAssemblyDirectories)
				{
					// A configured directory that does not exist is skipped without any log entry;
					// existing ones are scanned with the "*.*" pattern.
					if (Directory.Exists(loadAssemblyDirectory.Path))
					{
						// load assemblies
						AssemblyLoader.LoadAssembliesFromDirectory(loadAssemblyDirectory.Path, loadAssemblyDirectory.IncludeSubdirectories, "*.*");
					}
				}

				foreach (PathElement loadAssemblyFile in configSection.LoadAssembliesFromFiles)
				{
					// Each failing path is logged and skipped, so one bad entry does not stop the
					// remaining files or the name-based loads that follow.
					try
					{
						Assembly.LoadFrom(loadAssemblyFile.Value);
					}
					catch (Exception ex)
					{
						Logger.Write($@"Couldn't load assembly {loadAssemblyFile.Value}", typeof(AssemblyLoaderConfigurationSection), "Assembly.LoadFrom", ex);
					}
				}

				foreach (AssemblyNameElement loadAssemblyName in configSection.LoadAssembliesByNames)
				{
					try
					{
						// Names are resolved through the runtime's normal binding rules rather
						// than a file path; failures are logged per entry like the file loads.
						Assembly.Load(loadAssemblyName.Value);
					}
					catch (Exception ex)
					{
						Logger.Write($@"Couldn't load assembly {loadAssemblyName.Value}", typeof(AssemblyLoaderConfigurationSection), "Assembly.Load", ex);
					}
				}
			}
		}

		public static void SetNativeLibSearchDirFromConfig()
		{
			AssemblyLoaderConfigurationSection configSection = GetConfigurationSection();
			if (configSection != null)
			{
				// Any exception from reading the configured path or setting the search directory
				// is logged and swallowed, so the caller continues.
				try
				{
					AssemblyLoader.SetNativeDllSearchDirectory(configSection.NativeLibraryDirectory.Path);
				}
				catch (Exception ex)
				{
					Logger.Write(typeof(AssemblyLoaderConfigurationSection), "SetNativeLibSearchDirFromConfig", ex);
				}
			}
		}

		private static AssemblyLoaderConfigurationSection CreateDefaultSection()
		{
			return new AssemblyLoaderConfigurationSection();
		}
	}
}
