using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Raises events whose handler may be null; with no handler attached nothing happens.
    /// </summary>
    public static class EventHandlerHelper
    {
        public static void RaiseEvent(this EventHandler handler, object sender)
        {
            handler?.Invoke(sender, EventArgs.Empty);
        }

        public static void RaiseEvent<T>(this EventHandler<T> handler, object sender, T args)
        {
            handler?.Invoke(sender, args);
        }

        public static void RaiseEvent(this NotifyCollectionChangedEventHandler handler, object sender, NotifyCollectionChangedEventArgs args)
        {
            handler?.Invoke(sender, args);
        }

        public static void RaiseEvent(this PropertyChangedEventHandler handler, object sender, PropertyChangedEventArgs args)
        {
            handler?.Invoke(sender, args);
        }

        /// <summary>
        /// Starts every delegate of the invocation list on the thread pool and completes when all
        /// of them have; a failure of any one faults the returned task.
        /// </summary>
        public static Task InvokeInParallel(Func<Task> handler)
        {
            return Task.WhenAll(handler.GetInvocationList().Cast<Func<Task>>().Select(invocation => Task.Run(invocation)));
        }
    }
}
