/*
 * Tests the async lock, semaphore, manual reset event, sequential scheduler, debouncer and
 * TaskHelper extensions. Most tests start work, check that it is still pending, release it and
 * then await the outcome. Timing assertions allow wide bounds, up to 5000 ms, around the expected
 * delays, and hanging cases are capped with WithTimeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class AsyncTests
    {
        [Fact]
        public async Task LockServesWaitersInOrder()
        {
            var asyncLock = new AsyncLock();
            var order = new List<int>();

            var first = await asyncLock.Enter();
            // While the first releaser is held, IsLocked is true and TryEnter fails without
            // waiting.
            Assert.True(asyncLock.IsLocked);
            Assert.False(asyncLock.TryEnter(out _));

            // Three waiters queue in order 1, 2, 3. Each continuation records its number and then
            // disposes its releaser, which passes the lock to the next waiter.
            var waiters = Enumerable.Range(1, 3).Select(i => asyncLock.Enter().ContinueWith(t =>
            {
                lock (order)
                    order.Add(i);
                t.Result.Dispose();
            })).ToArray();
            Assert.Empty(order);

            // Disposing the first releaser starts the chain; the recorded order must match the
            // queue order, and the lock ends free.
            first.Dispose();
            await Task.WhenAll(waiters);

            Assert.Equal(new[] { 1, 2, 3 }, order);
            Assert.False(asyncLock.IsLocked);
        }

        [Fact]
        public async Task SemaphoreCountsSlots()
        {
            // A negative slot count is rejected at construction.
            Assert.Throws<ArgumentOutOfRangeException>(() => new AsyncSemaphore(-1));

            // With two slots, two waits complete at once and the third stays pending until a slot
            // is released.
            var semaphore = new AsyncSemaphore(2);
            var a = await semaphore.WaitAsync();
            await semaphore.WaitAsync();
            var third = semaphore.WaitAsync();

            Assert.Equal(0, semaphore.AvailableCount);
            Assert.False(third.IsCompleted);

            // Releasing a hands its slot to the third wait, so the count stays 0. Disposing the
            // third releaser leaves 1, because the second slot is still held.
            a.Dispose();
            (await third).Dispose();
            Assert.Equal(1, semaphore.AvailableCount);
        }

        [Fact]
        public async Task ManualResetEventReleasesWaiters()
        {
            var resetEvent = new AsyncManualResetEvent();
            // A wait started before Set stays pending until Set is called.
            var wait = resetEvent.WaitAsync();
            Assert.False(wait.IsCompleted);

            resetEvent.Set();
            await wait;
            Assert.True(resetEvent.IsSet);

            // After Reset, a pending wait ends with a cancellation exception once SetCanceled is
            // called, and IsCanceled then reports true.
            resetEvent.Reset();
            var canceled = resetEvent.WaitAsync();
            resetEvent.SetCanceled();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => canceled);
            Assert.True(resetEvent.IsCanceled);
        }

        [Fact]
        public async Task SequentialSchedulerRunsTasksOneAfterAnotherOnOneThread()
        {
            using (var scheduler = new SequentialScheduler())
            {
                var threads = new ConcurrentBag<int>();
                var order = new ConcurrentQueue<int>();
                // Each task sleeps 5 ms, yet they must finish in start order 0 to 4 and report a
                // single thread id between them.
                var tasks = Enumerable.Range(0, 5).Select(i => Task.Factory.StartNew(() =>
                {
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                    Thread.Sleep(5);
                    order.Enqueue(i);
                }, CancellationToken.None, TaskCreationOptions.None, scheduler)).ToArray();

                await Task.WhenAll(tasks);

                Assert.Single(threads.Distinct());
                Assert.Equal(Enumerable.Range(0, 5), order);
            }
        }

        [Fact]
        public async Task DebouncedCallsShareOneRun()
        {
            int runs = 0;
            var debounced = new Debounced(() => { Interlocked.Increment(ref runs); return Task.CompletedTask; }, TimeSpan.FromMilliseconds(100), false);

            // Calls within the 100 ms interval share one pending task: the first and third calls
            // return the same Task, and the action runs once.
            var calls = new[] { debounced.Invoke(), debounced.Invoke(), debounced.Invoke() };
            Assert.Same(calls[0], calls[2]);
            await Task.WhenAll(calls);
            Assert.Equal(1, runs);

            // A call after the shared run has completed starts a new run, raising the count to 2.
            await debounced.Invoke();
            Assert.Equal(2, runs);
        }

        [Fact]
        public async Task TimeoutsAndDurations()
        {
            // A task that finishes in time passes its result through; tasks still running after 50
            // ms throw TimeoutException, with or without a result.
            Assert.Equal(3, await Task.FromResult(3).WithTimeout(10));
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(5000).WithTimeout(50));
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(5000).ContinueWith(t => 1).WithTimeout(50));

            var watch = Stopwatch.StartNew();
            // WithFixedDuration(200, 1000) on an already finished task still takes about 200 ms,
            // checked as at least 150 ms. Passing (10, 50) on a 5-second task throws
            // TimeoutException, and -1 as the first argument throws ArgumentOutOfRangeException.
            await Task.CompletedTask.WithFixedDuration(200, 1000);
            Assert.InRange(watch.ElapsedMilliseconds, 150, 5000);
            await Assert.ThrowsAsync<TimeoutException>(() => Task.Delay(5000).WithFixedDuration(10, 50));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Task.CompletedTask.WithFixedDuration(-1, 0));

            var tokenCanceled = false;
            // The token passed to the operation must be canceled before the 10-second delay ends,
            // which tokenCanceled records. The operation then throws OperationCanceledException,
            // and DoForDuration(..., 100, 2000, ...) must complete without throwing.
            await TaskHelper.DoForDuration(async token =>
            {
                await Task.Delay(10000, token).ContinueWith(t => tokenCanceled = t.IsCanceled);
                token.ThrowIfCancellationRequested();
            }, 100, 2000, CancellationToken.None);
            Assert.True(tokenCanceled);

            var ran = false;
            watch.Restart();
            // The action must run, and only after roughly 100 ms, checked as at least 50 ms.
            await TaskHelper.RunWithDelay(() => ran = true, 100);
            Assert.True(ran);
            Assert.InRange(watch.ElapsedMilliseconds, 50, 5000);
        }

        [Fact]
        public void TryNTimesRunsTheActionNumberOfAttemptsTimesWithThePeriodBetween()
        {
            int attempts = 0;
            var watch = Stopwatch.StartNew();

            // An action that always throws runs three times with 100 ms between attempts. The two
            // gaps give about 200 ms, checked as at least 150 ms, and the last exception escapes.
            Assert.Throws<InvalidOperationException>(() => TaskHelper.TryNTimes(3, 100, () =>
            {
                attempts++;
                throw new InvalidOperationException();
            }));

            Assert.Equal(3, attempts);
            Assert.InRange(watch.ElapsedMilliseconds, 150, 5000);

            attempts = 0;
            // Stops at the first success: attempt 1 throws and attempt 2 succeeds, so attempts
            // ends at 2 and nothing escapes.
            TaskHelper.TryNTimes(3, 0, () =>
            {
                if (++attempts < 2)
                    throw new InvalidOperationException();
            });
            Assert.Equal(2, attempts);
        }

        [Fact]
        public async Task WhenAllCompletedOrAnyFailedStopsAtTheFirstFailure()
        {
            // never does not complete, so waiting for all tasks would hang. The combined task must
            // instead fault with failing's own exception after about 20 ms, and WithTimeout(5000)
            // bounds the wait.
            var never = new TaskCompletionSource<int>().Task;
            var failing = Task.Run(async () =>
            {
                await Task.Delay(20);
                throw new InvalidOperationException("first failure");
            });

            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => TaskHelper.WhenAllCompletedOrAnyFailed(never, failing).WithTimeout(5000));
            Assert.Equal("first failure", failure.Message);

            // When every task succeeds, the combined task completes normally.
            await TaskHelper.WhenAllCompletedOrAnyFailed(Task.Delay(10), Task.CompletedTask);
        }

        [Fact]
        public async Task ForgottenFailureReachesTheLog()
        {
            var marker = Guid.NewGuid().ToString();

            // The expected log line is the given title, then the exception type and then its
            // message, separated by colons and spaces.
            Task.FromException(new InvalidOperationException(marker)).ForgetSafely("Background " + marker);

            var watch = Stopwatch.StartNew();
            // The log may be written later on another thread, so it is polled every 20 ms for up
            // to 5 seconds before the final assertion.
            while (!TestHelper.ReadLog().Contains("Background " + marker + ": InvalidOperationException: " + marker) && watch.ElapsedMilliseconds < 5000)
                await Task.Delay(20);
            Assert.Contains("Background " + marker + ": InvalidOperationException: " + marker, TestHelper.ReadLog());
        }
    }
}
