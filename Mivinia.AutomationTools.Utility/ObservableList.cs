/*
 * An ObservableCollection that can mute its notices during a batch and can add many items with a
 * single notice. BeginChange turns notices off until the returned handle is disposed. Disposing
 * turns them back on and raises one Reset. The flag is a single switch, so nested BeginChange
 * calls are not counted: the first handle disposed re-enables notices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Mivinia.AutomationTools.Utility
{
	public class ObservableList<T> : ObservableCollection<T>, IObservableList<T>
	{
		private volatile bool notificationsEnabled = true;

		public ObservableList()
			: base()
		{ }

		public ObservableList(int capacity)
			: base(new List<T>(capacity))
		{ }

		public ObservableList(List<T> list)
			: base(list)
		{ }

		public ObservableList(IEnumerable<T> collection)
			: base(collection)
		{ }

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			if(notificationsEnabled)
				base.OnCollectionChanged(args);
		}

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if(notificationsEnabled)
				base.OnPropertyChanged(e);
		}

		public IDisposable BeginChange()
		{
			// While off, every change, AddRange included, raises neither CollectionChanged nor
			// PropertyChanged.
			notificationsEnabled = false;
			return new OperationHandle(() => EndChange());
		}

		private void EndChange()
		{
			notificationsEnabled = true;
			// The individual changes made while notices were off were never reported, so a Reset
			// tells listeners to re-read everything.
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		public void AddRange(IEnumerable<T> enumerable)
		{
			// Follows the base class rule: this throws if called from inside a CollectionChanged
			// handler while more than one listener is attached.
			CheckReentrancy();
			var index = Count;
			// Copied first, so a sequence is walked once and the notice lists the items added.
			var items = new List<T>(enumerable);
			foreach(var el in items)
				Items.Add(el);

			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items, index));
			// "Count" and "Item[]" are the property names ObservableCollection reports for its own
			// changes, so bindings refresh as they do for single adds.
			OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
		}
	}
}
