/*
 * Declares reporting an exception alone, or with a fix attempt given as a Func<Task> that yields a
 * bool.
 */
using System;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility {

    public interface IExceptionReporter {

        void ReportException(Exception ex);
        Task<bool> ReportExceptionAndTryFix(Exception ex, Func<Task> tryFix);
    }
}
