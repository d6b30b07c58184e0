/*
 * A TaskScheduler that runs queued tasks one at a time, in queue order, on a single thread it
 * starts itself. QueueTask adds to a blocking queue that Run drains. Dispose sets the flag and
 * cancels any pending Take so the loop can exit. Tasks still queued at that point are not run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Provides a task scheduler that runs all queued tasks one after another
	/// on a single dedicated worker thread.
	/// </summary>
	public class SequentialScheduler : TaskScheduler, IDisposable
	{
		private readonly Thread workerThread;
		private volatile bool disposed = false;

		private readonly BlockingCollection<Task> taskQueue = new BlockingCollection<Task>();
		private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

		public SequentialScheduler()
		{
			// A new Thread is a foreground thread by default, so the process keeps running until
			// Dispose lets this loop end.
			workerThread = new Thread(Run);
			workerThread.Start();
		}

		public void Dispose()
		{
			disposed = true;
			cancellationTokenSource.Cancel();
		}

		private void Run()
		{
			while (!disposed)
			{
				try
				{
					Task task = taskQueue.Take(cancellationTokenSource.Token);
					// TryExecuteTask returns false for a task that has already run or was
					// cancelled; that result is ignored here.
					TryExecuteTask(task);
				}
				catch (OperationCanceledException) { }
			}
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			// Returns the live queue rather than a snapshot.
			return taskQueue;
		}

		protected override void QueueTask(Task task)
		{
			taskQueue.Add(task);
		}

		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			// Inlining is allowed only on the worker thread, for example when a task running there
			// waits on another task of this scheduler. On any other thread the task stays queued,
			// which keeps the order.
			if (Thread.CurrentThread != workerThread)
				return false;
			return TryExecuteTask(task);
		}
	}
}
