using System.Configuration;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Specifies a directory element, which represents a configuration element inside a collection of elements.
	/// </summary>
	public sealed class DirectoryElement : ConfigurationElement
	{
		const string pathPropertyName = "Path";
		/// <summary>
		/// Required and used as the collection key.
		/// </summary>
		[ConfigurationProperty(pathPropertyName, IsRequired = true, IsKey = true)]
		public string Path
		{
			get { return base[pathPropertyName].ToString(); }
			set { base[pathPropertyName] = value; }
		}

		const string includeSubdirectoriesPropertyName = "IncludeSubdirectories";
		[ConfigurationProperty(includeSubdirectoriesPropertyName, IsRequired = false, DefaultValue = false)]
		public bool IncludeSubdirectories
		{
			get { return (bool)base[includeSubdirectoriesPropertyName]; }
			set { base[includeSubdirectoriesPropertyName] = value; }
		}
	}
}
