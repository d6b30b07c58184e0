using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Mivinia.AutomationTools.Utility {
    /// <summary>
    /// Contains multiple tokens to invoke operation on operation token source <see cref="OperationTokenSource"/>.
    /// </summary>
    public struct OperationTokensCollection {

        /// <summary>
        /// Creates barrier tokens at which the execution may be paused.
        /// </summary>
        public IBarrierTokenFactory BarrierTokenFactory;

        /// <summary>
        /// Sets a callback to invoke when the token is paused or resumed.
        /// </summary>
        public ICallbackToken CallbackToken;

        /// <summary>
        /// Cancellation token which may be used to cancel the operation.
        /// </summary>
        public CancellationToken CancellationToken;

        /// <summary>
        /// Reports exceptions that occurred during the operation and optionally tries to fix them.
        /// </summary>
        public IExceptionReporter ExceptionReporter;

        /// <summary>
        /// Sets progress of the operation.
        /// </summary>
        public IProgress<double> ProgressReporter;

        /// <summary>
        /// Copies every handle from the source, so code given this struct cannot pause, resume or
        /// dispose the source itself.
        /// </summary>
        public OperationTokensCollection(OperationTokenSource ots) {
            this.CancellationToken = ots.CancellationToken;
            this.BarrierTokenFactory = ots.BarrierTokenFactory;
            this.CallbackToken = ots.CallbackToken;
            this.ExceptionReporter = ots.ExceptionReporter;
            this.ProgressReporter = ots.ProgressReporter;
        }

        /// <summary>
        /// Each With method returns a copy with one member replaced and leaves this instance
        /// unchanged, so a caller can hand a child a narrower token set.
        /// </summary>
        public OperationTokensCollection WithCancellationToken(CancellationToken cancellationToken) {
            return new OperationTokensCollection {
                CancellationToken = cancellationToken, BarrierTokenFactory = this.BarrierTokenFactory,
                CallbackToken = this.CallbackToken, ExceptionReporter = this.ExceptionReporter,
                ProgressReporter = this.ProgressReporter
            };
        }

        public OperationTokensCollection WithBarrierTokenFactory(IBarrierTokenFactory barrierTokenFactory) {
            return new OperationTokensCollection {
                CancellationToken = this.CancellationToken, BarrierTokenFactory = barrierTokenFactory,
                CallbackToken = this.CallbackToken, ExceptionReporter = this.ExceptionReporter,
                ProgressReporter = this.ProgressReporter
            };
        }

        public OperationTokensCollection WithCallbackToken(ICallbackToken callbackToken) {
            return new OperationTokensCollection {
                CancellationToken = this.CancellationToken, BarrierTokenFactory = this.BarrierTokenFactory,
                CallbackToken = callbackToken, ExceptionReporter = this.ExceptionReporter,
                ProgressReporter = this.ProgressReporter
            };
        }

        public OperationTokensCollection WithExceptionReporter(IExceptionReporter exceptionReporter) {
            return new OperationTokensCollection {
                CancellationToken = this.CancellationToken, BarrierTokenFactory = this.BarrierTokenFactory,
                CallbackToken = this.CallbackToken, ExceptionReporter = exceptionReporter,
                ProgressReporter = this.ProgressReporter
            };
        }

        public OperationTokensCollection WithProgressReporter(IProgress<double> progressReporter) {
            return new OperationTokensCollection {
                CancellationToken = this.CancellationToken, BarrierTokenFactory = this.BarrierTokenFactory,
                CallbackToken = this.CallbackToken, ExceptionReporter = this.ExceptionReporter,
                ProgressReporter = progressReporter
            };
        }
    }
}
