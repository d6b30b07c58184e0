using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// A list that notifies of changes to its items and properties.
	/// </summary>
	public interface IObservableList<T> : IList<T>, INotifyCollectionChanged, INotifyPropertyChanged
	{
	}
}
