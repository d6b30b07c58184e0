using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;

namespace Mivinia.AutomationTools.Utility
{
	public partial class ObservableCollectionSynchronizationWrapper<TCollection, TElement>
		where TCollection : INotifyCollectionChanged, IEnumerable<TElement>
	{
		/// <summary>
		/// The context of the thread that built the wrapper; notices are raised on it.
		/// </summary>
		private SynchronizationContext synchronizationContext;
	}
}
