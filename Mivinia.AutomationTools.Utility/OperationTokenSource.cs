/*
 * Coordinates cancellation, pausing, resuming, exception reporting and progress for one running
 * operation. Workers get barrier tokens from BarrierTokenFactory and call
 * EnsureContinuationPermitted at their checkpoints; a token marks itself paused while it waits
 * there, and the shared canProceed event gates every token at once. Pause and RequestPause reset
 * canProceed, run the pause handlers, then wait until each token registered at that moment has
 * reached a checkpoint; Resume sets canProceed and then runs the resume handlers.
 * lockerPauseResume serializes pause and resume calls and is always taken before
 * lockerStateChange, which guards the token list and canProceed changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility {

    public class OperationTokenSource
        : IDisposable {

        private readonly CancellationTokenSource cancellationTokenSource;
        private double progress;

        /// <summary>
        /// Set by Dispose; from then on every method that calls ThrowIfDisposed throws
        /// ObjectDisposedException.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Each nested adapter forwards to private members of this instance, so consumers get
        /// narrow interfaces onto one shared state.
        /// </summary>
        public OperationTokenSource() {
            this.cancellationTokenSource = new CancellationTokenSource();

            this.BarrierTokenFactory = new _BarrierTokenFactory(this);
            this.CallbackToken = new _CallbackToken(this);
            this.ExceptionReporter = new _ExceptionReporter(this);
            this.ProgressReporter = new _ProgressReporter(this);
        }

        public OperationTokenSource(CancellationToken cancellationToken) : this() {
            // The Cancel task is passed to TaskHelper.Forget rather than awaited, so the code
            // cancelling the outer token never sees its outcome; an already cancelled token runs
            // this callback at once during Register.
            cancellationToken.Register(() => TaskHelper.Forget(this.Cancel()));
        }

        /// <summary>
        /// Tokens a pause waits for; added and removed only while lockerStateChange is held.
        /// </summary>
        private readonly List<_BarrierToken> barrierTokens = new List<_BarrierToken>();
        /// <summary>
        /// Starts set, meaning running; reset means a pause was requested, and Cancel puts it into
        /// the canceled state.
        /// </summary>
        private readonly AsyncManualResetEvent canProceed = new AsyncManualResetEvent(true);
        private AsyncLock lockerStateChange = new AsyncLock();
        private AsyncLock lockerPauseResume = new AsyncLock();

        /// <summary>
        /// Subscribed through CallbackToken; pause and resume copy the delegate under the lock and
        /// invoke the copy outside it.
        /// </summary>
        private event Func<Task> PauseEvent;
        private event Func<Task> ResumeEvent;

        public void Dispose() {
            this.disposed = true;
        }

        public CancellationToken CancellationToken => this.cancellationTokenSource.Token;
        public IBarrierTokenFactory BarrierTokenFactory { get; }
        public ICallbackToken CallbackToken { get; }
        public IExceptionReporter ExceptionReporter { get; }
        public IProgress<double> ProgressReporter { get; }

        public bool IsPauseRequested => this.canProceed.IsReset;
        /// <summary>
        /// Becomes true inside the lock as soon as a pause starts, before the tokens have reached
        /// checkpoints and before IsPausedChanged is raised.
        /// </summary>
        public bool IsPaused { get; private set; }
        public bool IsCancellationRequested => this.cancellationTokenSource.IsCancellationRequested;

        public double Progress {
            get => NumericHelper.InterlockedRead(ref this.progress);
            private set {
                // ProgressChanged is raised only when AssignIfNotEqual returns true.
                if (NumericHelper.AssignIfNotEqual(ref this.progress, value))
                    EventHandlerHelper.RaiseEvent(this.ProgressChanged, this);
            }
        }

        public event EventHandler ProgressChanged;
        public event EventHandler<Exception> ExceptionGenerated;
        public event EventHandler IsPausedChanged;
        public event EventHandler<(Exception Exception, Task<(bool Success, Exception Exception)> TryFixTask)> TryingFixException;

        /// <summary>
        /// Completes at once while canProceed is set; while a pause is requested it waits for
        /// Resume or Cancel.
        /// </summary>
        private async Task EnsureContinuationPermitted() {
            this.ThrowIfDisposed();
            await this.canProceed.WaitAsync().ConfigureAwait(false);
        }

        private void RaiseExceptionGenerated(Exception ex) {
            this.ThrowIfDisposed();
            EventHandlerHelper.RaiseEvent(this.ExceptionGenerated, this, ex);
        }

        private async Task<bool> ReportExceptionAndTryFix(Exception exception, Func<Task> tryFix) {
            this.ThrowIfDisposed();

            // RunContinuationsAsynchronously keeps handlers awaiting this task from running inline
            // inside SetResult, which would otherwise delay this method.
            var resultProvider = new TaskCompletionSource<(bool, Exception)>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Handlers get the task before tryFix runs, so they can watch the outcome of the fix
            // attempt.
            EventHandlerHelper.RaiseEvent(this.TryingFixException, this, (exception, resultProvider.Task));

            try {
                await tryFix().ConfigureAwait(false);
                resultProvider.SetResult((true, null));
                return true;
            }
            catch (Exception ex) {
                // On failure the exception from tryFix, not the original one, is raised through
                // ExceptionGenerated, and false is returned.
                resultProvider.SetResult((false, ex));
                this.RaiseExceptionGenerated(ex);
                return false;
            }
        }

        private IBarrierToken CreateBarrierToken() {
            this.ThrowIfDisposed();

            // Waits synchronously on the lock with .Result; the new token starts not paused, so a
            // later pause waits until it reaches a checkpoint or is disposed.
            using (this.lockerStateChange.Enter().Result) {
                var barrierToken = new _BarrierToken(this);
                this.barrierTokens.Add(barrierToken);
                return barrierToken;
            }
        }

        private void DeleteBarrierToken(_BarrierToken barrierToken) {
            this.ThrowIfDisposed();

            using (this.lockerStateChange.Enter().Result)
                this.barrierTokens.Remove(barrierToken);
        }

        private async Task AwaitChildOperation(_BarrierToken barrier, Func<Task> childOperation) {
            this.ThrowIfDisposed();

            // While the child runs this token is left out of the list, so a pause started
            // meanwhile does not wait for it.
            using (this.lockerStateChange.Enter().Result)
                this.barrierTokens.Remove(barrier);

            try {
                await childOperation().ConfigureAwait(false);
            }
            finally {
                // Re-added in finally so a failing child still leaves the token registered before
                // the exception propagates.
                using (this.lockerStateChange.Enter().Result)
                    this.barrierTokens.Add(barrier);
            }

            // A pause requested while the child ran stops here: the token marks itself paused and
            // waits on canProceed before the caller continues.
            await barrier.EnsureContinuationPermitted().ConfigureAwait(false);
        }

        /// <summary>
        /// Cancels the running operation.
        /// </summary>
        public async Task Cancel() {
            this.ThrowIfDisposed();
            using (await this.lockerStateChange.Enter().ConfigureAwait(false)) {
                // Makes repeated calls harmless; the catch blocks of Pause and RequestPause call
                // Cancel even when it has already run.
                if (this.cancellationTokenSource.IsCancellationRequested)
                    return;

                this.cancellationTokenSource.CancelInsideLock();

                // Canceling canProceed and each token's IsPausedEvent under the lock ends the
                // waits of checkpoints and of a pending pause.
                this.canProceed.SetCanceled(this.cancellationTokenSource.Token);

                foreach (var barrier in this.barrierTokens)
                    barrier.IsPausedEvent.SetCanceled(this.cancellationTokenSource.Token);
            }
        }

        [SuppressMessage("ReSharper", "ConsiderUsingConfigureAwait")]
        public async Task RequestPause() {
            this.ThrowIfDisposed();

            Task waitBarriersPausedAsync;
            Func<Task> invokePauseEvent = null;

            // This lock is not held in a using block because on success it stays held by the
            // background task until the pause completes, so a Resume queues behind it.
            var lockPauseResume = await this.lockerPauseResume.Enter().ConfigureAwait(false);
            try {
                using (await this.lockerStateChange.Enter().ConfigureAwait(false)) {
                    if (this.cancellationTokenSource.IsCancellationRequested)
                        throw new InvalidOperationException("Operation token source has been canceled.");

                    if (this.canProceed.IsReset) {
                        // Already paused or pausing: the lock is released by hand, since nothing
                        // else will release it on this path.
                        lockPauseResume.Dispose();
                        return;
                    }

                    this.canProceed.Reset();

                    if (this.PauseEvent != null)
                        invokePauseEvent = (Func<Task>) this.PauseEvent.Clone();

                    waitBarriersPausedAsync =
                        Task.WhenAll(this.barrierTokens.Select(barrier => barrier.IsPausedEvent.WaitAsync()));

                    this.IsPaused = true;
                }
            }
            catch {
                lockPauseResume.Dispose();
                // Any failure here, including the InvalidOperationException for a canceled source,
                // releases the lock, cancels the whole source and rethrows.
                TaskHelper.Forget(this.Cancel());
                throw;
            }

            // Running in background, not awaited.
            TaskHelper.Forget(Task.Run(async () => {
                try {
                    if (invokePauseEvent != null)
                        await EventHandlerHelper.InvokeInParallel(invokePauseEvent).ConfigureAwait(false);

                    await waitBarriersPausedAsync.ConfigureAwait(false);
                    EventHandlerHelper.RaiseEvent(this.IsPausedChanged, this);
                }
                catch (Exception ex) {
                    TaskHelper.Forget(this.Cancel());
                    Trace.WriteLine(ex);
                }
                finally {
                    lockPauseResume.Dispose();
                }
            }));
        }

        [SuppressMessage("ReSharper", "ConsiderUsingConfigureAwait")]
        public async Task Pause() {
            this.ThrowIfDisposed();

            try {
                using (await this.lockerPauseResume.Enter().ConfigureAwait(false)) {
                    Func<Task> invokePauseEvent = null;
                    Task waitBarriersPausedAsync;

                    using (await this.lockerStateChange.Enter().ConfigureAwait(false)) {
                        if (this.cancellationTokenSource.IsCancellationRequested)
                            throw new InvalidOperationException("Operation token source has been canceled.");

                        // Returns without raising IsPausedChanged when a pause is already
                        // requested.
                        if (this.canProceed.IsReset)
                            return;

                        this.canProceed.Reset();

                        if (this.PauseEvent != null)
                            invokePauseEvent = (Func<Task>) this.PauseEvent.Clone();

                        waitBarriersPausedAsync =
                            Task.WhenAll(this.barrierTokens.Select(barrier => barrier.IsPausedEvent.WaitAsync()));

                        this.IsPaused = true;
                    }

                    if (invokePauseEvent != null) {
                        // A failing pause handler ends in the catch below, as in RequestPause.
                        await EventHandlerHelper.InvokeInParallel(invokePauseEvent).ConfigureAwait(false);
                    }

                    await waitBarriersPausedAsync.ConfigureAwait(false);
                    EventHandlerHelper.RaiseEvent(this.IsPausedChanged, this);
                }
            }
            catch {
                // Any failure, including a handler fault or the canceled waits after Cancel,
                // cancels the source and rethrows.
                TaskHelper.Forget(this.Cancel());
                throw;
            }
        }

        [SuppressMessage("ReSharper", "ConsiderUsingConfigureAwait")]
        public async Task Resume() {
            this.ThrowIfDisposed();

            Task resumeEventTask = null;

            using (await this.lockerPauseResume.Enter().ConfigureAwait(false)) {
                Func<Task> invokeResumeEvent = null;

                using (await this.lockerStateChange.Enter().ConfigureAwait(false)) {
                    if (this.cancellationTokenSource.IsCancellationRequested)
                        throw new InvalidOperationException("Operation token source has been canceled.");

                    // Resuming a source that is not paused returns without running handlers or
                    // raising IsPausedChanged.
                    if (this.canProceed.IsSet)
                        return;

                    if (this.ResumeEvent != null)
                        invokeResumeEvent = (Func<Task>) this.ResumeEvent.Clone();

                    // canProceed is set before the resume handlers run, so the waiting checkpoints
                    // continue while the handlers execute.
                    this.canProceed.Set();
                    this.IsPaused = false;
                }

                if (invokeResumeEvent != null) {
                    try {
                        resumeEventTask = EventHandlerHelper.InvokeInParallel(invokeResumeEvent);
                        await resumeEventTask.ConfigureAwait(false);
                    }
                    catch { }
                }

                EventHandlerHelper.RaiseEvent(this.IsPausedChanged, this);
            }

            // A faulted or canceled resume task is passed to ExceptionGenerated with its
            // Exception; a Resume call itself still completes normally.
            if (resumeEventTask != null && resumeEventTask.Status.IsOneOf(TaskStatus.Faulted, TaskStatus.Canceled))
                RaiseExceptionGenerated(resumeEventTask.Exception);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ThrowIfDisposed() {
            if (this.disposed)
                throw new ObjectDisposedException(this.GetType().FullName);
        }

        /// <summary>
        /// A checkpoint owned by one worker; IsPausedEvent is set only while that worker waits at
        /// EnsureContinuationPermitted or after the token is disposed.
        /// </summary>
        private class _BarrierToken : IBarrierToken {

            private OperationTokenSource tokenSource;
            private bool disposed;

            internal _BarrierToken(OperationTokenSource tokenSource) {
                this.tokenSource = tokenSource;
            }

            internal AsyncManualResetEvent IsPausedEvent { get; } = new AsyncManualResetEvent(false);

            public bool IsPauseRequested => this.tokenSource.IsPauseRequested;
            public bool IsPaused => this.IsPausedEvent.IsSet;
            public bool IsCanceled => this.IsPausedEvent.IsCanceled;

            /// <summary>
            /// Setting IsPausedEvent first lets a pending pause count this token as paused while it
            /// waits; after canProceed lets it pass, the event is reset so the next pause waits for
            /// the next checkpoint.
            /// </summary>
            public async Task EnsureContinuationPermitted() {
                this.IsPausedEvent.Set();
                await this.tokenSource.EnsureContinuationPermitted().ConfigureAwait(false);
                this.IsPausedEvent.Reset();
            }

            /// <summary>
            /// Creates a new token registered with the same source; no state of this token is
            /// carried over.
            /// </summary>
            public IBarrierToken Clone() {
                return this.tokenSource.CreateBarrierToken();
            }

            public Task AwaitChildOperation(Func<Task> childOperation) {
                return this.tokenSource.AwaitChildOperation(this, childOperation);
            }

            /// <summary>
            /// Setting IsPausedEvent before unregistering completes any pause already waiting on
            /// this token; a second call returns at once.
            /// </summary>
            public void Dispose() {
                if (this.disposed)
                    return;
                this.disposed = true;

                this.IsPausedEvent.Set();
                this.tokenSource.DeleteBarrierToken(this);
                this.tokenSource = null;
            }
        }

        private class _CallbackToken : ICallbackToken {

            private readonly OperationTokenSource tokenSource;

            internal _CallbackToken(OperationTokenSource tokenSource) {
                this.tokenSource = tokenSource;
            }

            public event Func<Task> Pause {
                add => this.tokenSource.PauseEvent += value;
                remove => this.tokenSource.PauseEvent -= value;
            }

            public event Func<Task> Resume {
                add => this.tokenSource.ResumeEvent += value;
                remove => this.tokenSource.ResumeEvent -= value;
            }
        }

        private class _ExceptionReporter : IExceptionReporter {

            private readonly OperationTokenSource tokenSource;

            internal _ExceptionReporter(OperationTokenSource tokenSource) {
                this.tokenSource = tokenSource;
            }

            public void ReportException(Exception ex) {
                this.tokenSource.RaiseExceptionGenerated(ex);
            }

            public Task<bool> ReportExceptionAndTryFix(Exception ex, Func<Task> tryFix) {
                return this.tokenSource.ReportExceptionAndTryFix(ex, tryFix);
            }
        }

        private class _ProgressReporter : IProgress<double> {

            private readonly OperationTokenSource tokenSource;

            internal _ProgressReporter(OperationTokenSource tokenSource) {
                this.tokenSource = tokenSource;
            }

            public void Report(double value) {
                // Values outside 0 to 100 are rejected by Requires.Between before Progress
                // changes.
                Requires.Between(value, 0d, 100d, nameof(value));
                this.tokenSource.Progress = value;
            }
        }

        private class _BarrierTokenFactory : IBarrierTokenFactory {

            private readonly OperationTokenSource tokenSource;

            internal _BarrierTokenFactory(OperationTokenSource tokenSource) {
                this.tokenSource = tokenSource;
            }

            public IBarrierToken CreateToken() {
                return this.tokenSource.CreateBarrierToken();
            }
        }
    }
}
