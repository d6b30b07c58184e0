/*
 * Adds progress and timing to an operation primitive. Each run wraps the progress reporter of the
 * token collection in a ProgressSniffer, resets progress and elapsed time, restarts a stopwatch,
 * and awaits the subclass's DoOperation. The stopwatch stops when the work ends and on pause, and
 * starts again on resume, so elapsed time leaves out paused spans. Remaining time is extrapolated
 * from progress and elapsed time.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
    public abstract partial class OperationMakerBase : OperationPrimitive, IOperationMaker
    {
        protected OperationMakerBase(string name) : base(name)
        {
        }

        protected sealed override async Task DoOperationPrim()
        {
            // The wrapper must be installed before DoOperation receives the tokens; otherwise
            // progress reports from the work would skip the timing updates.
            Tokens = Tokens.WithProgressReporter(new ProgressSniffer(this, Tokens.ProgressReporter));
            Progress = 0;
            TimeElapsed = TimeSpan.Zero;
            timer.Restart();

            try
            {
                await DoOperation(Tokens).ConfigureAwait(false);
            }
            finally
            {
                timer.Stop();
            }
        }

        protected sealed override void OnPaused()
        {
            timer.Stop();
        }

        protected sealed override void OnRunning()
        {
            timer.Start();
        }

        private double progress;

        public double Progress
        {
            get { return progress; }
            private set
            {
                // Equal values raise no event, whereas the TimeElapsed and TimeRemaining setters
                // raise an event on every set.
                if (value == progress)
                    return;

                progress = value;
                EventHandlerHelper.RaiseEvent(ProgressChanged, this);
            }
        }

        private TimeSpan timeElapsed;

        public TimeSpan TimeElapsed
        {
            get { return timeElapsed; }
            private set
            {
                timeElapsed = value;
                EventHandlerHelper.RaiseEvent(TimeElapsedChanged, this);
            }
        }

        private TimeSpan timeRemaining;

        public TimeSpan TimeRemaining
        {
            get { return timeRemaining; }
            protected set
            {
                timeRemaining = value;
                EventHandlerHelper.RaiseEvent(TimeRemainingChanged, this);
            }
        }

        protected virtual void RefreshTimeRemaining()
        {
            // Progress is treated as a percentage: at 25 after 10 s, (100 / 25 - 1) * 10 = 30 s
            // remain. At zero no estimate is made and the previous value stays, which avoids a
            // division by zero.
            if (progress > 0)
                TimeRemaining = TimeSpan.FromSeconds((100 / progress - 1) * TimeElapsed.TotalSeconds);
        }

        public event EventHandler ProgressChanged;

        public event EventHandler TimeElapsedChanged;

        public event EventHandler TimeRemainingChanged;

        protected abstract Task DoOperation(OperationTokensCollection tokens);

        private Stopwatch timer = new Stopwatch();
    }
}
