/*
 * Task extensions for running work without awaiting it, bounding it in time and retrying it.
 * WithTimeout races a task against Task.Delay and throws TimeoutException if the delay wins,
 * logging any later fault through a continuation that Forget discards. WithFixedDuration and
 * DoForDuration build their time limits on WithTimeout. WithFixedDuration also holds the outcome
 * back until a minimum time has passed, while DoForDuration hands the action a token that is
 * cancelled when the duration ends. Each overload without a token forwards CancellationToken.None.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Mivinia.AutomationTools.Utility
{
    public static class TaskHelper
    {
        /// <summary>
        /// Let the function return without waiting for the task completion.
        /// After the task completion, any non-successful result will be ignored.
        /// </summary>
        public static void Forget(this Task task)
        {
            // Empty
        }

        /// <summary>
        /// Let the function return without waiting for the task completion.
        /// After the task completion, any non-successful result will be caught and shown.
        /// </summary>
        public async static void ForgetSafely(this Task task, string title = null)
        {
            // Cancellation ends quietly. Any other exception goes to Notifier.Notify, titled
            // "Forgotten task" when no title is given, and is not rethrown.
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
                // Empty
            }
            catch (Exception ex)
            {
                Notifier.Notify(title ?? "Forgotten task", ex.BuildTextMessage(false), ex);
            }
        }

        public static Task<T> WithTimeout<T>(this Task<T> task, int milliseconds)
        {
            // default is CancellationToken.None, so only the timeout can end the wait early.
            return task.WithTimeout(milliseconds, default);
        }

        public async static Task<T> WithTimeout<T>(
            this Task<T> task, int milliseconds, CancellationToken cancellationToken)
        {
            // An already completed task yields its result or exception at once, without creating a
            // delay.
            if (task.IsCompleted)
            {
                return await task.ConfigureAwait(false);
            }

            // A timeout of -1 makes Task.Delay wait indefinitely, so only the task itself or
            // cancellation ends the wait.
            var delayTask = Task.Delay(milliseconds, cancellationToken);
            // When the token is cancelled the delay finishes first, and
            // ThrowIfCancellationRequested then raises OperationCanceledException instead of
            // TimeoutException.
            if (await Task.WhenAny(task, delayTask).ConfigureAwait(false) == delayTask)
            {
                // Delay task completed, first. Timeout elapsed.
                cancellationToken.ThrowIfCancellationRequested();

                // Subscribe to original task catch exception
                task.ContinueWith(tsk => {
                    // The original task keeps running after the timeout. This continuation reads
                    // its exception, which marks it observed, and logs it if the task later
                    // faults.
                    if (tsk.Exception != null)
                    {
                        Logger.Write("Timeout elapsed for task", tsk.GetType(), nameof(WithTimeout), tsk.Exception);
                    }
                }).Forget();

                throw new TimeoutException();
            }
            else
            {
                // Operation task completed, first.
                return await task.ConfigureAwait(false);
            }
        }

        public static Task WithTimeout(this Task task, int millisecondsTimeout)
        {
            return task.WithTimeout(millisecondsTimeout, default);
        }

        public async static Task WithTimeout(
            this Task task, int millisecondsTimeout, CancellationToken cancellationToken)
        {
            // Same flow as the generic overload, without a result.
            if (task.IsCompleted)
            {
                await task.ConfigureAwait(false);
                return;
            }

            var delayTask = Task.Delay(millisecondsTimeout, cancellationToken);
            if (await Task.WhenAny(task, delayTask).ConfigureAwait(false) == delayTask)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Subscribe to original task to catch exception
                task.ContinueWith(tsk => {
                    if (tsk.Exception != null)
                    {
                        Logger.Write("Timeout elapsed for task", tsk.GetType(), nameof(WithTimeout), tsk.Exception);
                    }
                }).Forget();

                throw new TimeoutException();
            }

            await task.ConfigureAwait(false);
        }

        public static Task WithFixedDuration(
            this Task task, int duration, int durationTolerance)
        {
            return task.WithFixedDuration(duration, durationTolerance, default);
        }

        public async static Task WithFixedDuration(
            this Task task, int duration, int durationTolerance, CancellationToken cancellationToken)
        {
            Requires.NotNegative(duration, nameof(duration));

            // A negative tolerance is passed on as the timeout itself, so -1 means no timeout.
            // Otherwise the limit counts from the start: duration 500 and tolerance 100 give 600
            // ms.
            var cutTolerance = durationTolerance < 0 ? durationTolerance : duration + durationTolerance;

            // The timeout starts now, before the delay, so both clocks run together. A task that
            // finishes at 200 ms is returned at 500 ms, and one still running at 600 ms ends in
            // TimeoutException. A fault from the task also surfaces only after the delay.
            task = task.WithTimeout(cutTolerance, cancellationToken);

            if (duration > 0)
            {
                await Task.Delay(duration, cancellationToken).ConfigureAwait(false);
            }

            await task.ConfigureAwait(false);
        }

        public static Task<T> WithFixedDuration<T>(
            this Task<T> task, int duration, int durationTolerance)
        {
            return task.WithFixedDuration(duration, durationTolerance, default);
        }

        public async static Task<T> WithFixedDuration<T>(
            this Task<T> task, int duration, int durationTolerance, CancellationToken cancellationToken)
        {
            // Same timing rules as the non-generic overload, returning the task's result.
            Requires.NotNegative(duration, nameof(duration));

            var cutTolerance = durationTolerance < 0 ? durationTolerance : duration + durationTolerance;

            task = task.WithTimeout(cutTolerance, cancellationToken);

            if (duration > 0)
            {
                await Task.Delay(duration, cancellationToken).ConfigureAwait(false);
            }

            return await task.ConfigureAwait(false);
        }



        /// <summary>
        /// The action runs on the thread pool only after the delay, and its exceptions fault the
        /// returned task.
        /// </summary>
        public async static Task RunWithDelay(Action action, int milliseconds)
        {
            Requires.NotNegative(milliseconds, nameof(milliseconds));

            await Task.Delay(milliseconds).ConfigureAwait(false);
            await Task.Run(action).ConfigureAwait(false);
        }

        public async static Task DoForDuration(
            Func<CancellationToken, Task> action,
            int duration,
            int durationTolerance,
            CancellationToken cancellationToken)
        {
            Requires.Positive(duration, nameof(duration));
            // -1 is the only negative tolerance allowed, and it turns the outer timeout off.
            Requires.GreaterThanOrEqualTo(durationTolerance, -1, nameof(durationTolerance));

            var cutTolerance = durationTolerance < 0 ? durationTolerance : duration + durationTolerance;

            // The linked source is cancelled when the caller's token is or when duration elapses,
            // and its token is what the action sees. With duration 1000 and tolerance 200, the
            // action is asked to stop at 1000 ms, and TimeoutException is raised at 1200 ms if it
            // has not finished.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(duration);
            // The outer timeout watches the caller's token, not the linked one, so reaching
            // duration alone does not end the wait.
            var task = Task.Run(() => action(cts.Token)).WithTimeout(cutTolerance, cancellationToken);

            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                // The action's token is cancelled whatever the exception's source, before deciding
                // whether to rethrow.
                cts.Cancel();

                // An OperationCanceledException that carries the linked token is the normal end of
                // the duration and is swallowed, even when the caller's cancellation reached the
                // action through it. One that carries the caller's token, such as from the
                // timeout's cancellation check, is rethrown.
                if (ex.CancellationToken != cts.Token)
                    throw;
            }
            finally
            {
                // Releases the registration on the caller's token and the duration timer.
                cts.Dispose();
            }
        }

        public static Task<TaskStatus> WhenFinished(this Task task)
        {
            // The continuation returns the antecedent's status whether it ran to completion,
            // faulted or was cancelled. The returned task therefore completes with that status as
            // its result instead of rethrowing.
            return task.ContinueWith(t => t.Status, TaskContinuationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// The action runs up to numberOfAttempts times, periodMilliseconds apart; the exception of
        /// the last attempt is rethrown.
        /// </summary>
        public static void TryNTimes(int numberOfAttempts, int periodMilliseconds, Action action)
        {
            Requires.Positive(numberOfAttempts, nameof(numberOfAttempts));
            Requires.NotNegative(periodMilliseconds, nameof(periodMilliseconds));

            // With 3 attempts and 100 ms: each of the first two failures is followed by a 100 ms
            // sleep, and the third failure is rethrown without sleeping. A success on any try
            // returns at once. The bare catch retries on every exception type.
            int currentAttempt = 0;
            while (true)
            {
                try
                {
                    action();
                    break;
                }
                catch
                {
                    if (++currentAttempt >= numberOfAttempts)
                        throw;
                }

                Thread.Sleep(periodMilliseconds);
            }
        }

        public static Task WhenAllCompletedOrAnyFailed(params Task[] tasks)
        {
            return WhenAllCompletedOrAnyFailed((IEnumerable<Task>)tasks);
        }

        public async static Task WhenAllCompletedOrAnyFailed(IEnumerable<Task> tasks)
        {
            // ToList takes a snapshot, so the input is enumerated once, and an empty input
            // completes at once.
            var remainingTasks = tasks.ToList();

            while (remainingTasks.Count > 0)
            {
                var task = await Task.WhenAny(remainingTasks).ConfigureAwait(false);
                // Awaiting the finished task rethrows its exception, or OperationCanceledException
                // if it was cancelled, which ends the whole wait without waiting for the others.
                // Only successful tasks are removed before the loop continues.
                await task.ConfigureAwait(false);
                remainingTasks.Remove(task);
            }
        }
    }
}
