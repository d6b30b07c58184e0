using System.Configuration;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Entries appear as Directory elements and are keyed by their Path value.
	/// </summary>
	[ConfigurationCollection(typeof(DirectoryElement), AddItemName = "Directory", CollectionType = ConfigurationElementCollectionType.BasicMap)]
	public class DirectoryElementCollection : TConfigurationElementCollection<DirectoryElement>
	{
		#region Abstract method implementations
		protected override ConfigurationElement CreateNewElement()
		{
			return new DirectoryElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((DirectoryElement)element).Path;
		}
		#endregion
	}
}
