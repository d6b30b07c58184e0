using System;

namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Tells of failures in background work. These libraries have no UI, so the notice goes to
    /// the log.
    /// </summary>
    public static class Notifier
    {
        public static void Notify(string title, string message, Exception exception)
        {
            Logger.Write($"{title}: {message}", exception);
        }
    }
}
