/*
 * Base for runnable operations. Each Run switches Status from Idle to Running under an async lock,
 * runs the subclass's DoOperationPrim on the thread pool, and returns Status to Idle when the work
 * ends. Run() creates and owns a token source and maps its pause and exception events onto Status
 * and the OnPaused and OnRunning hooks. Run(tokens) uses tokens supplied by the caller and sets
 * IsControlledByExternalCode instead. The outcome of each run also completes a source that makes
 * the instance awaitable.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
    public abstract class OperationPrimitive : IOperationPrimitive, IDisposable
    {
        protected OperationPrimitive(string name)
        {
            Name = name;
        }

        ~OperationPrimitive()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call acts, and finalization only sets the flag. Explicit disposal
        /// requests cancellation of the internal source without waiting for it, and ignores any
        /// exception from that request; runs that use caller tokens have no internal source, so
        /// nothing is cancelled for them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            disposed = true;

            if (!disposing)
                return;

            try
            {
                if (InternalOperationTokenSource == null) return;

                TaskHelper.Forget(InternalOperationTokenSource.Cancel());
            }
            catch
            {
            }
        }

        public string Name { get; }

        /// <summary>
        /// Set only by Run() and only for the length of that run; Run(tokens) clears it to null.
        /// </summary>
        public OperationTokenSource InternalOperationTokenSource { get; private set; }

        protected OperationTokensCollection Tokens { get; set; }

        private OperationMakerStatusEnum status;

        public OperationMakerStatusEnum Status
        {
            get { return status; }
            private set
            {
                if (value == status)
                    return;

                status = value;
                EventHandlerHelper.RaiseEvent(StatusChanged, this);
            }
        }

        public event EventHandler StatusChanged;

        private bool isControlledByExternalCode;

        public bool IsControlledByExternalCode
        {
            get { return isControlledByExternalCode; }
            private set
            {
                if (value == isControlledByExternalCode)
                    return;

                isControlledByExternalCode = value;
                EventHandlerHelper.RaiseEvent(IsControlledByExternalCodeChanged, this);
            }
        }

        public event EventHandler IsControlledByExternalCodeChanged;

        /// <summary>
        /// Handles a reported exception by pausing the run, unless a pause is already requested,
        /// and blocks until the pause request's task completes. It then shows a notification under
        /// the operation's name.
        /// </summary>
        private void InternalOperationTokenSource_ExceptionGenerated(object sender, Exception ex)
        {
            if (!InternalOperationTokenSource.IsPauseRequested)
                InternalOperationTokenSource.RequestPause().Wait();

            Notifier.Notify(Name, ExceptionHelper.BuildTextMessage(ex, false), ex);
        }

        private void InternalOperationTokenSource_IsPausedChanged(object sender, EventArgs e)
        {
            if (InternalOperationTokenSource.IsPaused)
            {
                Status = OperationMakerStatusEnum.Paused;
                OnPaused();
            }
            else
            {
                // A resume that arrives while cancellation is requested leaves Status at Paused
                // and skips OnRunning, so a run that is being cancelled is not shown as running
                // again.
                if (!InternalOperationTokenSource.IsCancellationRequested)
                {
                    Status = OperationMakerStatusEnum.Running;
                    OnRunning();
                }
            }
        }

        protected virtual void OnPaused()
        {
        }

        protected virtual void OnRunning()
        {
        }

        /// <summary>
        /// In this caller-driven form no token source is created or subscribed, so pause and
        /// exception events of the given tokens do not change Status through this class.
        /// </summary>
        public async Task Run(OperationTokensCollection tokens)
        {
            // The Idle check and the switch to Running happen together under the lock, so when two
            // callers race only one passes and the other fails the check.
            using (await locker.Enter().ConfigureAwait(false))
            {
                Requires.That(status == OperationMakerStatusEnum.Idle, "Cannot start new operation: the old one is still running.");
                Status = OperationMakerStatusEnum.Running;
            }

            var runTcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                try
                {
                    IsControlledByExternalCode = true;
                    InternalOperationTokenSource = null;
                    Tokens = tokens;
                    // Each run gets a fresh source and completes only its own, even when a new run
                    // starts once this one is Idle. Continuations of awaiters run asynchronously,
                    // not inline inside SetResult or SetException.
                    awaiterTcs = runTcs;

                    await Task.Run(DoOperationPrim).ConfigureAwait(false);
                }
                finally
                {
                    // Status returns to Idle before runTcs is completed, so code awaiting the
                    // instance already sees Idle.
                    IsControlledByExternalCode = false;
                    Status = OperationMakerStatusEnum.Idle;
                }
            }
            catch (OperationCanceledException)
            {
                // Awaiters of the instance see cancellation as a canceled task and other failures
                // as a faulted one, and both are rethrown to the caller of Run.
                runTcs.SetCanceled();

                throw;
            }
            catch (Exception ex)
            {
                runTcs.SetException(ex);

                throw;
            }

            runTcs.SetResult(null);
        }

        /// <summary>
        /// This self-driven form builds its own token source and tokens and hooks their pause and
        /// exception events before the work starts.
        /// </summary>
        public async Task Run()
        {
            using (await locker.Enter().ConfigureAwait(false))
            {
                Requires.That(status == OperationMakerStatusEnum.Idle, "Cannot start new operation: the old one is still running.");
                Status = OperationMakerStatusEnum.Running;
            }

            var runTcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                try
                {
                    InternalOperationTokenSource = new OperationTokenSource();
                    Tokens = new OperationTokensCollection(InternalOperationTokenSource);
                    awaiterTcs = runTcs;

                    InternalOperationTokenSource.ExceptionGenerated += InternalOperationTokenSource_ExceptionGenerated;
                    InternalOperationTokenSource.IsPausedChanged += InternalOperationTokenSource_IsPausedChanged;

                    await Task.Run(DoOperationPrim).ConfigureAwait(false);
                }
                finally
                {
                    // Setting Idle and disposing the source under the lock keeps a new Run from
                    // passing the Idle check while this source is still being torn down.
                    using (await locker.Enter().ConfigureAwait(false))
                    {
                        Status = OperationMakerStatusEnum.Idle;
                        InternalOperationTokenSource.Dispose();
                        InternalOperationTokenSource = null;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                runTcs.SetCanceled();

                throw;
            }
            catch (Exception ex)
            {
                runTcs.SetException(ex);

                throw;
            }

            runTcs.SetResult(null);
        }

        /// <summary>
        /// Uses Tokens from the current or latest run, so Run must have been called first.
        /// </summary>
        public void ReportException(Exception ex)
        {
            Tokens.ExceptionReporter.ReportException(ex);
        }

        #region Operation Making Process

        protected abstract Task DoOperationPrim();

        private readonly AsyncLock locker = new AsyncLock();

        #endregion

        #region Awaitable

        /// <summary>
        /// Makes the instance awaitable; await observes the outcome of the latest run, and completes
        /// at once before the first run.
        /// </summary>
        public TaskAwaiter<object> GetAwaiter()
        {
            return (awaiterTcs?.Task ?? Task.FromResult<object>(null)).GetAwaiter();
        }

        private TaskCompletionSource<object> awaiterTcs;

        #endregion

        private bool disposed;
    }
}
