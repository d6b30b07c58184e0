/*
 * Configuration collection whose entries are added with the "LoadAssemblyByName" tag and keyed by
 * their assembly name.
 */
using System.Configuration;

namespace Mivinia.AutomationTools.Utility
{
	[ConfigurationCollection(typeof(AssemblyNameElement), AddItemName = "LoadAssemblyByName", CollectionType = ConfigurationElementCollectionType.BasicMap)]
	public class LoadAssemblyByNameElementCollection : TConfigurationElementCollection<AssemblyNameElement>
	{
		#region Abstract method implementations
		protected override ConfigurationElement CreateNewElement()
		{
			return new AssemblyNameElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			// The key is the exact name string held in the element's AssemblyName attribute.
			return ((AssemblyNameElement)element).Value;
		}
		#endregion
	}
}
