/*
 * ReadOnlyList exposes index and count access over a list without offering any mutating members.
 * ObservableReadOnlyList adds the source list's change notices. The IList constructor keeps the
 * given list, so later changes to it show through, while the array and sequence constructors copy
 * their input. ObservableReadOnlyList re-raises notices with itself as the sender and detaches its
 * handlers in its finalizer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Mivinia.AutomationTools.Utility
{
	public class ReadOnlyList<T> : IReadOnlyList<T>
	{
		protected IList<T> list;

		/// <summary>
		/// Called as ReadOnlyList(a, b) or with an array. A null array gives an empty list.
		/// </summary>
		public ReadOnlyList(params T[] items)
		{
			if(items != null)
			{
				list = new List<T>(items.Length);
				foreach(var item in items)
					list.Add(item);
			}
			else
				list = new List<T>();
		}

		public ReadOnlyList(IList<T> list)
		{
			Requires.NotNull(list, nameof(list));

			// The caller's list is shared, not copied.
			this.list = list;
		}

		public ReadOnlyList(IEnumerable<T> collection)
		{
			Requires.NotNull(collection, nameof(collection));

			// Takes a snapshot of the sequence at construction.
			list = new List<T>(collection);
		}

		public T this[int index]
		{
			get { return list[index]; }
		}

		public int Count
		{
			get { return list.Count; }
		}

		public IEnumerator<T> GetEnumerator()
		{
			return list.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return list.GetEnumerator();
		}
	}

	public class ObservableReadOnlyList<T> : ReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged
	{
		private readonly NotifyCollectionChangedEventHandler collectionChangedHandler;
		private readonly PropertyChangedEventHandler propertyChangedHandler;

		public ObservableReadOnlyList(IObservableList<T> list)
			: base(list)
		{
			Requires.NotNull(list, nameof(list));

			// The handlers reach this wrapper through a weak reference, so the source list does not
			// keep it alive and the finalizer below can run.
			var self = new WeakReference<ObservableReadOnlyList<T>>(this);
			collectionChangedHandler = (s, e) => { if (self.TryGetTarget(out var target)) target.List_CollectionChanged(s, e); };
			propertyChangedHandler = (s, e) => { if (self.TryGetTarget(out var target)) target.List_PropertyChanged(s, e); };
			list.CollectionChanged += collectionChangedHandler;
			list.PropertyChanged += propertyChangedHandler;
		}

		/// <summary>
		/// Runs only after the wrapper has been collected. Until then, notices keep arriving
		/// through the weak handlers.
		/// </summary>
		~ObservableReadOnlyList()
		{
			((IObservableList<T>)list).CollectionChanged -= collectionChangedHandler;
			((IObservableList<T>)list).PropertyChanged -= propertyChangedHandler;
		}

		private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Listeners see this wrapper as the sender rather than the source list.
			CollectionChanged.RaiseEvent(this, e);
		}

		private void List_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			PropertyChanged.RaiseEvent(this, e);
		}

		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event PropertyChangedEventHandler PropertyChanged;
	}
}
