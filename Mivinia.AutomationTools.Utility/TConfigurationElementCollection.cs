/*
 * A typed layer over ConfigurationElementCollection that exposes its protected Base members and
 * casts elements to TElement. Subclasses still supply CreateNewElement and GetElementKey.
 */
using System.Configuration;

namespace Mivinia.AutomationTools.Utility
{
	public abstract class TConfigurationElementCollection<TElement> : ConfigurationElementCollection
		where TElement : ConfigurationElement
	{
		public void Add(TElement element)
		{
			BaseAdd(element);
		}

		public void Clear()
		{
			BaseClear();
		}

		public void Remove(string name)
		{
			BaseRemove(name);
		}

		public void Remove(TElement element)
		{
			BaseRemove(GetElementKey(element));
		}

		public void RemoveAt(int index)
		{
			BaseRemoveAt(index);
		}

		public string GetKey(int index)
		{
			// The cast throws InvalidCastException if GetElementKey returns a key that is not a
			// string.
			return (string)BaseGetKey(index);
		}

		public TElement this[int index]
		{
			get { return (TElement) BaseGet(index); }
			set
			{
				// Replacing an element removes the old one first, then inserts the new one at the
				// same position.
				if(BaseGet(index) != null)
					BaseRemoveAt(index);
				BaseAdd(index, value);
			}
		}
	}
	
}
