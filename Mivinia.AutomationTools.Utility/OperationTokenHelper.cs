using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility {
    /// <summary>
    /// Loop helpers that stop at a barrier before each attempt, so pause and cancellation are
    /// honoured between attempts.
    /// </summary>
    public static class OperationTokenHelper {
        /// <summary>
        /// Waits until the operation task finishes successfully with no exceptions. When throwing the exception,
        /// calls the exception reporter and continues execution.<br/>
        /// Useful for retrying unreliable operations.
        /// </summary>
        public static async Task RetryInfinitely(IBarrierToken barrierToken, CancellationToken cancellationToken,
                                                 IExceptionReporter exceptionReporter, Func<Task> action) {
            // There is no attempt limit; only cancellation or a barrier that throws ends the loop,
            // and every failure goes to the reporter.
            while (true) {
                await EnsureContinuationPermitted(barrierToken, cancellationToken).ConfigureAwait(false);
                try {
                    await action().ConfigureAwait(false);
                    break;
                }
                catch (Exception e) {
                    exceptionReporter.ReportException(e);
                    continue;
                }
            }
        }

        /// <summary>
        /// Repeats given action by given period. When executing the action, calls the exception reporter and continues execution.
        /// </summary>
        public static async Task Repeat(Func<Task> action, int period, int tolerance,
                                        IBarrierToken barrierToken, CancellationToken cancellationToken, IExceptionReporter exceptionReporter) {
            // Never ends normally; it stops only when cancelled or when the barrier throws.
            while (true) {
                await EnsureContinuationPermitted(barrierToken, cancellationToken).ConfigureAwait(false);
                try {
                    // Each round takes a fixed period, within the given tolerance, however long
                    // the action itself runs.
                    await TaskHelper.WithFixedDuration(action(), period, tolerance, cancellationToken).ConfigureAwait(false);
                }
                catch (TaskCanceledException ex) when (ex.CancellationToken == cancellationToken) {
                    throw;
                }
                catch (Exception ex) {
                    exceptionReporter.ReportException(ex);
                }
            }
        }

        /// <summary>
        /// Repeats given action by given period. When executing the action, calls the exception reporter and continues execution.
        /// </summary>
        public static async Task Repeat(Func<Task> action, int period, int tolerance, OperationTokensCollection tokens) {
            // The barrier is owned by this loop and disposed when it ends, so a pause never waits
            // on a loop that has finished.
            using (var barrierToken = tokens.BarrierTokenFactory.CreateToken()) {
                while (true) {
                    await barrierToken.EnsureContinuationPermitted(tokens.CancellationToken).ConfigureAwait(false);
                    try {
                        await TaskHelper.WithFixedDuration(action(), period, tolerance, tokens.CancellationToken).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException ex) when (ex.CancellationToken == tokens.CancellationToken) {
                        throw;
                    }
                    catch (Exception ex) {
                        tokens.ExceptionReporter.ReportException(ex);
                    }
                }
            }
        }

        public static void CancelInsideLock(this CancellationTokenSource cancellationTokenSource) {
            // Blocks the calling thread until cancellation has finished on another thread; the
            // notes below give the reason.
            Task.Run(() => cancellationTokenSource.Cancel());
            // To fix asynchronously concurrency deadlock occuring when
            // TASK A: Locks some fine synchronization.
            // TASK A: LockStateChange.EnterAsync
            // TASK B: LockStateChange.EnterAsync
            // TASK B: Goes to sleep and waits.
            // TASK A: Calls cancellationTokenSource.Cancel() while having LockStateChange locked,
            // triggering a chain of synchronous events up to ex: pauseToken.EnsureContinuationPermitted().
            // TASK A: tries to WaitOne, which it cannot unless the cancel finishes with EnsureContinuationPermitted.
            // TASK B: cannot finish since the TASK A is holding the lock,
            // BUT REQUIRED for the cancellationTokenSource.Cancel() to finish, since the task is waiting for it with WaitOne.
            cancellationTokenSource.Token.WaitHandle.WaitOne();
        }

        public static async Task EnsureContinuationPermitted(this IBarrierToken barrier, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            await barrier.EnsureContinuationPermitted().ConfigureAwait(false);
            // Checked again because cancellation can occur while waiting at the barrier.
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
