/*
 * Tests the operation framework: an OperationMaker running an endless counting loop behind a
 * barrier token, an OperationTokenSource driven directly through Pause, Resume and Cancel, the
 * exception reporter and its fix attempts, progress reporting, OperationRepeater, and the retry
 * and repeat helpers. Most tests start work, poll a shared counter with WaitUntil until it moves,
 * then steer the source and check status, counters and raised events. Counters written by the
 * operation are read with Volatile or Interlocked because the test method reads them from another
 * thread. Runs ended by Cancel are awaited under ThrowsAnyAsync so their
 * OperationCanceledException is observed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class OperationTests
    {
        /// <summary>
        /// Checks the condition before each 10 ms delay, so one that already holds returns at once.
        /// Once 10 seconds pass, Assert.True fails the test, so a stuck operation ends the test
        /// instead of hanging it.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "condition not reached in time");
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// Counts steps forever, stopping at its barrier before each one.
        /// </summary>
        private static OperationMaker CountingOperation(string name, Action<int> onStep)
        {
            // The body takes one barrier token for the whole loop, so a Pause on the source waits
            // until the loop stands at EnsureContinuationPermitted. Progress is capped with
            // Math.Min because the reporter rejects values above 100; step 150 reports 100.
            return new OperationMaker(name, async tokens =>
            {
                using (var barrier = tokens.BarrierTokenFactory.CreateToken())
                {
                    // The loop has no exit; a run ends only when cancellation reaches the barrier
                    // wait.
                    for (int i = 1; ; i++)
                    {
                        await barrier.EnsureContinuationPermitted(tokens.CancellationToken);
                        onStep(i);
                        tokens.ProgressReporter.Report(Math.Min(i, 100));
                        await Task.Delay(5);
                    }
                }
            });
        }

        [Fact]
        public async Task OperationPausesResumesReportsProgressAndEndsOnCancel()
        {
            int step = 0;
            var maker = CountingOperation("counting", i => Volatile.Write(ref step, i));

            // Run with no arguments creates its own token source, exposed as
            // InternalOperationTokenSource while the run is live.
            var run = maker.Run();
            await WaitUntil(() => Volatile.Read(ref step) > 3);
            Assert.Equal(OperationMakerStatusEnum.Running, maker.Status);
            // A second Run while one is live is rejected instead of starting another loop.
            await Assert.ThrowsAsync<InvalidOperationException>(() => maker.Run());

            var source = maker.InternalOperationTokenSource;
            await source.Pause();
            Assert.Equal(OperationMakerStatusEnum.Paused, maker.Status);
            // Once Pause has completed, the loop is parked at its barrier, so the step must stay
            // the same over 100 ms. Progress then equals that step, which is still below the 100
            // cap.
            var pausedAt = Volatile.Read(ref step);
            await Task.Delay(100);
            Assert.Equal(pausedAt, Volatile.Read(ref step));
            Assert.Equal(pausedAt, maker.Progress);
            Assert.True(maker.TimeElapsed > TimeSpan.Zero);
            Assert.True(maker.TimeRemaining > TimeSpan.Zero);

            await source.Resume();
            await WaitUntil(() => Volatile.Read(ref step) > pausedAt);
            Assert.Equal(OperationMakerStatusEnum.Running, maker.Status);

            // Cancel faults the run with an OperationCanceledException. ThrowsAnyAsync also
            // accepts derived types such as TaskCanceledException. Afterwards the status is Idle
            // and the internal source is cleared.
            await source.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            Assert.Equal(OperationMakerStatusEnum.Idle, maker.Status);
            Assert.Null(maker.InternalOperationTokenSource);

            // A run started as soon as the previous one is Idle ends on its own outcome.
            var tokens = new OperationTokensCollection(new OperationTokenSource());
            // The handler starts a second Run from inside StatusChanged as soon as the first run
            // reports Idle. The next == null check limits this to one restart, because the second
            // run also passes through Idle. The first run, the second run and then the maker
            // itself are awaited, so each one must finish.
            var quick = new OperationMaker("quick", t => Task.CompletedTask);
            Task next = null;
            quick.StatusChanged += (s, e) => { if (quick.Status == OperationMakerStatusEnum.Idle && next == null) next = quick.Run(tokens); };
            await quick.Run(tokens);
            await next;
            await quick;
        }

        [Fact]
        public async Task PauseCompletesOnlyOnceEveryBarrierReachesACheckpoint()
        {
            var source = new OperationTokenSource();
            var barrier = source.BarrierTokenFactory.CreateToken();
            // The clone counts as a second barrier, so a pause must wait for it as well as the
            // original.
            var child = barrier.Clone();
            var callbacks = new List<string>();
            source.CallbackToken.Pause += () => { lock (callbacks) callbacks.Add("pause"); return Task.CompletedTask; };
            source.CallbackToken.Resume += () => { lock (callbacks) callbacks.Add("resume"); return Task.CompletedTask; };

            // With no barrier at a checkpoint, Pause stays pending and only IsPauseRequested is
            // set.
            var pause = source.Pause();
            await Task.Delay(50);
            Assert.False(pause.IsCompleted);
            Assert.True(source.IsPauseRequested);

            // The pause completes only after the original barrier parks at a checkpoint and the
            // clone is disposed. Disposing the clone removes it from the set the pause waits on.
            var checkpoint = barrier.EnsureContinuationPermitted();
            child.Dispose();
            await pause.WithTimeout(5000);
            Assert.True(source.IsPaused);
            // The checkpoint itself stays blocked until Resume.
            Assert.False(checkpoint.IsCompleted);

            await source.Resume();
            await checkpoint.WithTimeout(5000);
            Assert.False(source.IsPaused);
            // The Pause and Resume callbacks each ran once, in that order. The lock guards the
            // list in case the callbacks run on other threads.
            Assert.Equal(new[] { "pause", "resume" }, callbacks);

            // A barrier parked at a paused checkpoint is released by Cancel with an
            // OperationCanceledException. A canceled source then refuses any further Pause.
            pause = source.Pause();
            var waiting = barrier.EnsureContinuationPermitted();
            await pause.WithTimeout(5000);
            await source.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting.WithTimeout(5000));
            Assert.True(source.IsCancellationRequested);
            await Assert.ThrowsAsync<InvalidOperationException>(() => source.Pause());
        }

        [Fact]
        public async Task BarrierAwaitingAChildDoesNotHoldUpAPause()
        {
            var source = new OperationTokenSource();
            var barrier = source.BarrierTokenFactory.CreateToken();
            var childRelease = new TaskCompletionSource<bool>();

            // While the barrier is awaiting the child task it does not hold up the pause, so Pause
            // completes even though the child is unfinished.
            var parent = barrier.AwaitChildOperation(() => childRelease.Task);
            await source.Pause().WithTimeout(5000);

            // The child finishes while the source is paused, yet the parent stays blocked until
            // Resume.
            childRelease.SetResult(true);
            await Task.Delay(50);
            Assert.False(parent.IsCompleted);

            await source.Resume();
            await parent.WithTimeout(5000);
        }

        [Fact]
        public async Task FixAttemptReportsItsOutcome()
        {
            var source = new OperationTokenSource();
            var generated = new List<Exception>();
            var outcomes = new List<Task<(bool Success, Exception Exception)>>();
            // TryingFixException hands over each fix attempt as a task that yields a success flag
            // and any exception the fix threw.
            source.ExceptionGenerated += (s, e) => generated.Add(e);
            source.TryingFixException += (s, e) => outcomes.Add(e.TryFixTask);

            // ReportExceptionAndTryFix returns true when the fix delegate completes and false when
            // it throws.
            Assert.True(await source.ExceptionReporter.ReportExceptionAndTryFix(new InvalidOperationException("fault"), () => Task.CompletedTask));
            Assert.False(await source.ExceptionReporter.ReportExceptionAndTryFix(new InvalidOperationException("fault"), () => throw new TimeoutException("fix failed")));

            Assert.True((await outcomes[0]).Success);
            Assert.IsType<TimeoutException>((await outcomes[1]).Exception);
            // Only the exception thrown by the failing fix reaches ExceptionGenerated; the two
            // reported faults do not.
            Assert.IsType<TimeoutException>(Assert.Single(generated));
        }

        [Fact]
        public async Task ReportedFaultPausesTheOperationAndReachesTheNotifier()
        {
            // The Guid marker ties the expected log line to this run, because every test writes to
            // the same log file.
            var marker = Guid.NewGuid().ToString();
            int step = 0;
            var maker = CountingOperation("faulty " + marker, i => Volatile.Write(ref step, i));

            var run = maker.Run();
            await WaitUntil(() => Volatile.Read(ref step) > 0);

            // Reporting a fault on the maker pauses the live run and logs a line of the form
            // "name: type: message".
            maker.ReportException(new InvalidOperationException("fault " + marker));

            await WaitUntil(() => maker.Status == OperationMakerStatusEnum.Paused);
            Assert.Contains("faulty " + marker + ": InvalidOperationException: fault " + marker, TestHelper.ReadLog());

            // The loop never finishes on its own, so the run is ended with Cancel.
            await maker.InternalOperationTokenSource.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        }

        [Fact]
        public void ProgressMustLieBetween0And100()
        {
            var source = new OperationTokenSource();
            int changes = 0;
            source.ProgressChanged += (s, e) => changes++;

            // Reporting the same value twice raises ProgressChanged only once.
            source.ProgressReporter.Report(100);
            source.ProgressReporter.Report(100);

            Assert.Equal(100, source.Progress);
            Assert.Equal(1, changes);
            // 100 itself is accepted, while 100.5 and -1 are rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => source.ProgressReporter.Report(100.5));
            Assert.Throws<ArgumentOutOfRangeException>(() => source.ProgressReporter.Report(-1));
        }

        [Fact]
        public async Task RepeaterRunsIterationsByPeriodUntilCanceled()
        {
            int iterations = 0;
            var repeater = new OperationRepeater("repeater", () => Interlocked.Increment(ref iterations), 20, 1000);
            int periodChanges = 0;
            repeater.PeriodChanged += (s, e) => periodChanges++;

            // Negative values for Period and PeriodTolerance are rejected. Setting Period to 10
            // twice raises PeriodChanged once, because an unchanged value is not announced.
            Assert.Throws<ArgumentOutOfRangeException>(() => repeater.Period = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => repeater.PeriodTolerance = -2);
            repeater.Period = 10;
            repeater.Period = 10;
            Assert.Equal(1, periodChanges);

            var watch = Stopwatch.StartNew();
            var run = repeater.Run();
            await WaitUntil(() => Volatile.Read(ref iterations) >= 5);
            // With a 10 ms period, five iterations span at least four periods (40 ms) if the first
            // runs at once. The check asks for only 30 ms.
            Assert.True(watch.ElapsedMilliseconds >= 30);

            await repeater.InternalOperationTokenSource.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            // After cancellation no more iterations run, so the count stays the same over 100 ms.
            var stoppedAt = Volatile.Read(ref iterations);
            await Task.Delay(100);
            Assert.Equal(stoppedAt, Volatile.Read(ref iterations));
        }

        [Fact]
        public async Task RetryInfinitelyReportsEachFailureUntilTheActionSucceeds()
        {
            var source = new OperationTokenSource();
            var reported = new List<Exception>();
            source.ExceptionGenerated += (s, e) => reported.Add(e);
            int attempts = 0;

            using (var barrier = source.BarrierTokenFactory.CreateToken())
            {
                // RetryInfinitely calls the action again after each throw and reports each failure
                // through the exception reporter. Here the third attempt succeeds.
                await OperationTokenHelper.RetryInfinitely(barrier, source.CancellationToken, source.ExceptionReporter, () =>
                {
                    if (++attempts < 3)
                        throw new InvalidOperationException("attempt " + attempts);
                    return Task.CompletedTask;
                });
            }

            Assert.Equal(3, attempts);
            Assert.Equal(new[] { "attempt 1", "attempt 2" }, reported.ConvertAll(e => e.Message));

            int rounds = 0;
            var tokens = new OperationTokensCollection(source);
            // Repeat runs the action every 10 ms using the collection's tokens. The throw in round
            // 2 is reported but does not stop later rounds, since the count still reaches 4.
            var repeat = OperationTokenHelper.Repeat(() =>
            {
                if (Interlocked.Increment(ref rounds) == 2)
                    throw new InvalidOperationException("round 2");
                return Task.CompletedTask;
            }, 10, 1000, tokens);
            await WaitUntil(() => Volatile.Read(ref rounds) >= 4);
            await source.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => repeat);
            Assert.Contains(reported, e => e.Message == "round 2");
        }
    }
}
