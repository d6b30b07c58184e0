using System.Threading;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// An async-compatible manual-reset event.
	/// </summary>
	/// <remarks>
	/// <para>Provides the core of an async-compatible manual-reset event. This class and its members are thread-safe.</para>
	/// </remarks>
	public class AsyncManualResetEvent
	{
		/// <summary>
		/// Creates an async-compatible manual-reset event.
		/// </summary>
		public AsyncManualResetEvent() : this(false) { }

		/// <summary>
		/// Creates an async-compatible manual-reset event.
		/// </summary>
		/// <param name="initialState">The initial state for the event.</param>
		public AsyncManualResetEvent(bool initialState)
		{
			if (initialState)
			{
				tcs.SetResult(true);
			}
		}

		/// <summary>
		/// The source of the current completion.
		/// </summary>
		private volatile TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

		/// <summary>
		/// Determines whether the event is in a state that will never transition to an active state due to cancellation.
		/// </summary>
		public bool IsCanceled
		{
			get { return tcs.Task.IsCanceled; }
		}

		/// <summary>
		/// Determines whether the event is currently set.
		/// </summary>
		public bool IsSet
		{
			// A cancelled event reports neither IsSet nor IsReset.
			get { return tcs.Task.Status == TaskStatus.RanToCompletion; }
		}

		/// <summary>
		/// Determines whether the event is currently reset.
		/// </summary>
		public bool IsReset
		{
			get { return !tcs.Task.IsCompleted; }
		}

		/// <summary>
		/// Resets the event. If the event is already reset, this method does nothing.
		/// </summary>
		public void Reset()
		{
			// Swaps in a fresh source only when the current one has completed. If another thread
			// replaced it between the read and the swap, the loop rereads, so two concurrent
			// resets leave one new source.
			while (true)
			{
				var tcs = this.tcs;
				if (!tcs.Task.IsCompleted ||
					Interlocked.CompareExchange(ref this.tcs, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), tcs) == tcs)
					return;
			}
		}

		/// <summary>
		/// Sets the event, atomically completing every task returned by <see cref="WaitAsync()"/> since the previous call to <see cref="Reset"/>.
		/// If the event is already set, this method does nothing.
		/// </summary>
		public void Set()
		{
			var tcs = this.tcs;
			tcs.TrySetResult(true);

			// allow async tasks to exit main thread
			TaskHelper.WhenFinished(tcs.Task).Wait();
		}

		/// <summary>
		/// Marks the event as cancelled if it isn't currently set, atomically completing every task returned by <see cref="WaitAsync()"/> since the previous call to <see cref="Reset"/>.
		/// </summary>
		public void SetCanceled()
		{
			SetCanceled(CancellationToken.None);
		}

		/// <summary>
		/// Marks the event as cancelled if it isn't currently set, atomically completing every task returned by <see cref="WaitAsync()"/> since the previous call to <see cref="Reset"/>.
		/// </summary>
		/// <param name="cancellationToken">The cancellation token that indicates cancellation.</param>
		public void SetCanceled(CancellationToken cancellationToken)
		{
			var tcs = this.tcs;
			// A source that is still pending only needs to be cancelled.
			if (tcs.TrySetCanceled())
				return;

			// When the current source has already completed, a separate source cancelled with the
			// token replaces it. If another thread replaced the source meanwhile, the loop rereads
			// it, and a pending one is cancelled in place.
			var canceledTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			canceledTcs.TrySetCanceled(cancellationToken);
			while (!tcs.Task.IsCanceled && Interlocked.CompareExchange(ref this.tcs, canceledTcs, tcs) != tcs)
			{
				tcs = this.tcs;
				if (tcs.TrySetCanceled())
					return;
			}
		}

		/// <summary>
		/// Asynchronously waits for this event to be set or canceled.
		/// </summary>
		public Task WaitAsync()
		{
			// Waiters keep the task they got here; a later Reset gives new waiters a new task and
			// leaves the earlier ones unchanged.
			return tcs.Task;
		}
	}
}
