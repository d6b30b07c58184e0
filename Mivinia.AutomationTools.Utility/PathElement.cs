using System.Configuration;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Specifies a path element, which represents a configuration element inside a collection of elements.
	/// </summary>
	public sealed class PathElement : ConfigurationElement
	{
		const string valuePropertyName = "Path";
		/// <summary>
		/// Required and used as the collection key; the string goes to Assembly.LoadFrom as given.
		/// </summary>
		[ConfigurationProperty(valuePropertyName, IsRequired = true, IsKey = true)]
		public string Value
		{
			get { return base[valuePropertyName].ToString(); }
			set { base[valuePropertyName] = value; }
		}
	}
}
