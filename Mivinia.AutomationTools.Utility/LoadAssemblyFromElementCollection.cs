/*
 * Configuration collection whose entries are added with the "LoadAssemblyFrom" tag and keyed by
 * their path.
 */
using System.Configuration;

namespace Mivinia.AutomationTools.Utility
{
	[ConfigurationCollection(typeof(PathElement), AddItemName = "LoadAssemblyFrom", CollectionType = ConfigurationElementCollectionType.BasicMap)]
	public class LoadAssemblyFromElementCollection : TConfigurationElementCollection<PathElement>
	{
		#region Abstract method implementations
		protected override ConfigurationElement CreateNewElement()
		{
			return new PathElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			// The key is the exact path string held in the element's Path attribute.
			return ((PathElement)element).Value;
		}
		#endregion
	}
}
