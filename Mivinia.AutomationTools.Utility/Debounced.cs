using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Calls arriving within the interval share one task. Calls made while the callback runs share
    /// one follow-up run.
    /// </summary>
    public class Debounced
    {
        private enum State { Idle, Debouncing, Running };

        private object locker = new object();
        private State state;
        private TaskCompletionSource<int> tcs;
        private TaskCompletionSource<int> nextTcs;
        private Func<Task> callback;
        private bool immediate;
        private TimeSpan debounceInterval;
        private DateTime lastRun;
        private Timer timer;

        public Debounced(Func<Task> callback, TimeSpan debounceInterval, bool immediate)
        {
            this.callback = callback;
            this.debounceInterval = debounceInterval;
            this.immediate = immediate;
            // Set one interval back so that, in immediate mode, the first call waits interval -
            // interval = 0.
            lastRun = DateTime.Now - debounceInterval;

            // Created with no due time, so it fires only after Change.
            timer = new Timer(OnTimer);
        }

        public Task Invoke()
        {
            lock (locker)
            {
                switch (state)
                {
                    case State.Idle:
                        state = State.Debouncing;
                        tcs = new TaskCompletionSource<int>();
                        // Immediate mode waits only for what remains of the interval. With 500 ms
                        // and a run that ended 200 ms ago, it waits 300 ms; anything negative is
                        // clamped to zero. Otherwise it waits the full interval.
                        TimeSpan waitTime = (immediate ? (debounceInterval - (DateTime.Now - lastRun)) : debounceInterval);
                        // A zero period makes the timer fire once.
                        timer.Change(((waitTime > TimeSpan.Zero) ? waitTime : TimeSpan.Zero), TimeSpan.Zero);
                        return tcs.Task;
                    case State.Debouncing:
                        // In trailing mode each call pushes the run back a full interval; in
                        // immediate mode the schedule stays put.
                        if (!immediate) timer.Change(debounceInterval, TimeSpan.Zero);
                        return tcs.Task;
                    case State.Running:
                        if (nextTcs == null) nextTcs = new TaskCompletionSource<int>();
                        return nextTcs.Task;
                }
            }

            throw new InvalidOperationException("This line should not be reached");
        }

        private async void OnTimer(object timerState)
        {
            // Set before the callback, so calls made during it go to nextTcs and not the task
            // being completed. A firing that a call rescheduled after it had already fired finds
            // no debounce pending and does nothing.
            lock (locker)
            {
                if (state != State.Debouncing) return;
                state = State.Running;
            }
            try
            {
                await callback().ConfigureAwait(false);
                tcs.SetResult(0);
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }

            lock (locker)
            {
                // Measured from when the run ended, so immediate-mode spacing counts from
                // completion.
                lastRun = DateTime.Now;

                tcs = nextTcs;
                nextTcs = null;

                if (tcs != null)
                    // Currently we don't loop.  We only leave a nextTask around if there was exactly one subsequent call.
                    // This means that, after two consecutive calls, following Debounce() callbacks are free to consolidate into one.
                {
                    state = State.Debouncing;
                    // A queued follow-up always waits the full interval, even in immediate mode.
                    timer.Change(debounceInterval, TimeSpan.Zero);
                }
                else
                {
                    state = State.Idle;
                }
            }
        }
    }
}
