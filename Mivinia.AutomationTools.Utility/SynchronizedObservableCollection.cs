/*
 * An ObservableCollection whose notices are raised on the SynchronizationContext that was current
 * when it was created. Changes made on another thread are reported through a blocking Send.
 * CollectionChanged then arrives as a Reset, losing the detail of the change, while
 * PropertyChanged keeps its original arguments. If no context was captured, notices are raised on
 * the calling thread.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace Mivinia.AutomationTools.Utility
{
	public class SynchronizedObservableCollection<T> : ObservableCollection<T>
	{
		/// <summary>
		/// The initializer runs during construction, so this is the constructing thread's context.
		/// </summary>
		private SynchronizationContext synchronizationContext = SynchronizationContext.Current;

		public SynchronizedObservableCollection()
		{ }
		public SynchronizedObservableCollection(IEnumerable<T> list)
			: base(list)
		{ }

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (SynchronizationContext.Current == synchronizationContext || synchronizationContext == null)
				RaiseCollectionChanged(e);
			else
				synchronizationContext.Send(RaiseCollectionChanged, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		protected override void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (SynchronizationContext.Current == synchronizationContext || synchronizationContext == null)
				RaisePropertyChanged(e);
			else
				synchronizationContext.Send(RaisePropertyChanged, e);
		}

		private void RaiseCollectionChanged(object param)
		{
			base.OnCollectionChanged((NotifyCollectionChangedEventArgs)param);
		}
		private void RaisePropertyChanged(object param)
		{
			base.OnPropertyChanged((PropertyChangedEventArgs)param);
		}
	}
}
