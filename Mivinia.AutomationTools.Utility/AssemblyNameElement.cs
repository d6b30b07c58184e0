using System.Configuration;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Specifies an assembly name element, which represents a configuration element inside a collection of elements.
	/// </summary>
	public sealed class AssemblyNameElement : ConfigurationElement
	{
		const string valuePropertyName = "AssemblyName";
		/// <summary>
		/// Required and used as the collection key; the string goes to Assembly.Load as written.
		/// </summary>
		[ConfigurationProperty(valuePropertyName, IsRequired = true, IsKey = true)]
		public string Value
		{
			get { return base[valuePropertyName].ToString(); }
			set { base[valuePropertyName] = value; }
		}
	}
}
