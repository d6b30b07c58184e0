using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// An async-compatible semaphore.
	/// </summary>
	/// <remarks>
	/// <para>Provides the core of an async-compatible semaphore. This class and its members are thread-safe.</para>
	/// </remarks>
	[DebuggerDisplay("Available: {" + nameof(AvailableCount) + "}")]
	public class AsyncSemaphore
	{
		/// <summary>
		/// Creates an async-compatible semaphore with the specified number of available slots.
		/// </summary>
		/// <param name="initialCount">The number of available slots in the semaphore.</param>
		public AsyncSemaphore(int initialCount)
		{
			// Zero is allowed; the first WaitAsync call then waits until a handle releases a slot.
			Requires.NotNegative(initialCount, nameof(initialCount));

			this.availableCount = initialCount;
		}

		/// <summary>
		/// The number of slots currently available on the semaphore.
		/// </summary>
		public int AvailableCount
		{
			get
			{
				// Reads under the lock that guards the queue, so the count agrees with the pending
				// waiters.
				lock (this.waiters)
				{
					return this.availableCount;
				}
			}
		}

		/// <summary>
		/// The underlying number of available slots.
		/// </summary>
		private int availableCount;

		/// <summary>
		/// Gets the queue of waiters.
		/// </summary>
		private readonly Queue<TaskCompletionSource<OperationHandle>> waiters = new Queue<TaskCompletionSource<OperationHandle>>();

		/// <summary>
		/// Wait (asynchronously) for an available slot on the semaphore.
		/// </summary>
		public Task<OperationHandle> WaitAsync()
		{
			Task<OperationHandle> ret;

			// COMPAT 2008
			// Use a lock here instead of interlocked operations
			// because the results of peeking the AvailableCount value can
			// result in the AvailableCount changing without us knowing.
			lock (this.waiters)
			{
				if (this.availableCount > 0)
				{
					--this.availableCount;
					// Each handle gets Release as its callback; a slot comes back only through
					// that call.
					ret = Task.FromResult(new OperationHandle(Release));
				}
				else
				{
					TaskCompletionSource<OperationHandle> tcs = new TaskCompletionSource<OperationHandle>(TaskCreationOptions.RunContinuationsAsynchronously);
					this.waiters.Enqueue(tcs);
					ret = tcs.Task;
				}
			}

			return ret;
		}

		/// <summary>
		/// Release an available slot on the semaphore.
		/// </summary>
		private void Release()
		{
			TaskCompletionSource<OperationHandle> nextWaiter = null;

			// COMPAT 2008
			// Use a lock here instead of interlocked operations because
			// the results of peeking the queue size can result in the
			// queue size changing without us knowing.
			lock (this.waiters)
			{
				// A freed slot goes straight to the oldest waiter, so waiters are served in
				// arrival order and the count stays zero while any are queued.
				if (this.waiters.Count > 0)
				{
					nextWaiter = this.waiters.Dequeue();
				}
				else
				{
					++this.availableCount;
				}
			}

			// Completed outside the lock, and with asynchronous continuations the waiter's code
			// doesn't run on this thread.
			if (nextWaiter != null)
			{
				nextWaiter.SetResult(new OperationHandle(Release));
			}
		}
	}
}
