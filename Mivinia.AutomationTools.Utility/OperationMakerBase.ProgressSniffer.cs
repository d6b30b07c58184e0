/*
 * Wraps a progress reporter so that each reported value also updates the owning operation's
 * Progress, TimeElapsed and TimeRemaining, and forwards the value to the wrapped reporter.
 */
using System;

namespace Mivinia.AutomationTools.Utility
{
    public abstract partial class OperationMakerBase : OperationPrimitive, IOperationMaker
    {
        private class ProgressSniffer : IProgress<double>
        {
            public ProgressSniffer(OperationMakerBase operationMaker, IProgress<double> progressReporter)
            {
                this.operationMaker = operationMaker;
                this.progressReporter = progressReporter;
            }

            public void Report(double value)
            {
                operationMaker.Progress = value;
                progressReporter.Report(value);
                // Elapsed time is read after Progress is set, so RefreshTimeRemaining works from
                // two fresh values.
                operationMaker.TimeElapsed = operationMaker.timer.Elapsed;
                operationMaker.RefreshTimeRemaining();
            }

            private OperationMakerBase operationMaker;
            private IProgress<double> progressReporter;
        }
    }
}
