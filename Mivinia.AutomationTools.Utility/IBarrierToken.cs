using System;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility {

    /// <summary>
    /// A checkpoint held by one piece of work; a pause completes once every barrier has reached
    /// one.
    /// </summary>
    public interface IBarrierToken
        : IDisposable {

        bool IsPauseRequested { get; }
        bool IsPaused { get; }
        bool IsCanceled { get; }

        Task EnsureContinuationPermitted();
        IBarrierToken Clone();
        Task AwaitChildOperation(Func<Task> childOperation);
    }
}
