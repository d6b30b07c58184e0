/*
 * Relays a collection's change notices to the thread whose SynchronizationContext was current when
 * the wrapper was built. Enumeration goes straight to the wrapped collection, and only
 * CollectionChanged is marshalled. A notice arriving from another thread is sent synchronously and
 * replaced with a Reset. Listeners then have to re-read the whole collection instead of applying
 * the original change.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;

namespace Mivinia.AutomationTools.Utility
{
	public class ObservableCollectionSynchronizationWrapper<TCollection, TElement> : INotifyCollectionChanged, IEnumerable<TElement>
		where TCollection : INotifyCollectionChanged, IEnumerable<TElement>
	{
		/// <summary>
		/// The context of the thread that built the wrapper; notices are raised on it.
		/// </summary>
		private SynchronizationContext synchronizationContext;
		private TCollection collection;
		public ObservableCollectionSynchronizationWrapper(TCollection collection)
		{
			// Captured before the null check. It is null when the wrapper is built on a thread
			// with no context, and then notices are raised on whichever thread raises them.
			synchronizationContext = SynchronizationContext.Current;
			Requires.NotNull(collection, nameof(collection));

			this.collection = collection;
			// Through this handler, the wrapped collection keeps the wrapper reachable for as long
			// as the collection lives.
			collection.CollectionChanged += OnCollectionChanged;
		}

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		public IEnumerator<TElement> GetEnumerator()
		{
			return collection.GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return collection.GetEnumerator();
		}

		private void RaiseCollectionChanged(object param)
		{
			CollectionChanged.RaiseEvent(this, (NotifyCollectionChangedEventArgs)param);
		}
		private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (SynchronizationContext.Current == synchronizationContext || synchronizationContext == null)
				RaiseCollectionChanged(e);
			else
				synchronizationContext.Send(RaiseCollectionChanged, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
