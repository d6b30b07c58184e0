/*
 * Runs an operation again and again at a fixed period until the operation primitive is cancelled.
 * DoOperationPrim loops without end. Each round waits until continuing is permitted, then starts
 * one iteration on a dedicated SequentialScheduler and awaits TaskHelper.WithFixedDuration with
 * the current Period and PeriodTolerance. OperationRepeater supplies the iteration from a
 * delegate. Each iteration is awaited before the next starts, so iterations never overlap.
 */
using System;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
	public abstract class OperationRepeaterBase : OperationPrimitive, IOperationRepeater
	{
		private int period;
		private int periodTolerance;
		protected abstract Task DoOneIteration();

		protected OperationRepeaterBase(string name, int period, int tolerance)
			: base(name)
		{
			Period = period;
			PeriodTolerance = tolerance;
		}

		public int Period
		{
			get { return period; }
			set
			{
				// Period must be zero or more. Setting the current value again raises no event.
				Requires.NotNegative(value, nameof(value));
				if (value != Period)
				{
					period = value;
					PeriodChanged.RaiseEvent(this);
				}
			}
		}
		public int PeriodTolerance
		{
			get { return periodTolerance; }
			set
			{
				// The lowest accepted value is -1. How each value affects timing is decided by
				// TaskHelper.WithFixedDuration.
				Requires.GreaterThanOrEqualTo(value, -1, nameof(value));
				if (value != PeriodTolerance)
				{
					periodTolerance = value;
					PeriodToleranceChanged.RaiseEvent(this);
				}
			}
		}

		public event EventHandler PeriodChanged;
		public event EventHandler PeriodToleranceChanged;

		protected sealed override async Task DoOperationPrim()
		{
			// If the loop ends through an exception such as cancellation, both are disposed, and
			// disposing the scheduler stops its worker thread.
			using (var token = Tokens.BarrierTokenFactory.CreateToken())
			using (var scheduler = new SequentialScheduler())
			{
				while (true)
				{
					// Period and PeriodTolerance are read every round, so a change takes effect
					// from the next iteration.
					await OperationTokenHelper.EnsureContinuationPermitted(token, Tokens.CancellationToken).ConfigureAwait(false);

					// StartNew with a Func<Task> yields a Task<Task>. Unwrap gives a task that
					// completes when the inner task completes, not merely when the delegate
					// returns.
					await TaskHelper.WithFixedDuration(
							Task<Task>.Factory.StartNew(DoOneIteration,
							Tokens.CancellationToken,
							TaskCreationOptions.DenyChildAttach,
							scheduler).Unwrap(), // http://blogs.msdn.com/b/pfxteam/archive/2009/11/17/9927801.aspx, http://blogs.msdn.com/b/pfxteam/archive/2009/11/18/9928263.aspx & http://blogs.msdn.com/b/pfxteam/archive/2010/08/22/10054414.aspx
							Period, PeriodTolerance, Tokens.CancellationToken).ConfigureAwait(false);
				}
			}
		}
	}

	public class OperationRepeater : OperationRepeaterBase
	{
		private readonly Func<Task> operationStarter;

		public OperationRepeater(string name, Action action, int period, int tolerance)
			: this(name, () => { action(); return Task.CompletedTask; }, period, tolerance)
		{ }
		public OperationRepeater(string name, Func<Task> task, int period, int tolerance)
			: base(name, period, tolerance)
		{
			Requires.NotNull(task, nameof(task));
			operationStarter = task;
		}

		protected override Task DoOneIteration()
		{
			return operationStarter();
		}
	}
}
