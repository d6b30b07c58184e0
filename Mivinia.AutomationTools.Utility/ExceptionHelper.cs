/*
 * Turns an exception and its chain of InnerException links into one text. The loop starts at the
 * outermost exception and writes each one as its type name and message, adding its stack trace
 * when includeStackTrace is set. A null exception gives an empty string.
 */
using System;
using System.Text;

namespace Mivinia.AutomationTools.Utility
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// One line per exception, outermost first, each inner exception on the next line.
        /// </summary>
        public static string BuildTextMessage(this Exception exception, bool includeStackTrace)
        {
            var sb = new StringBuilder();

            for (var current = exception; current != null; current = current.InnerException)
            {
                // The line break goes before every entry except the first, so the text has no
                // leading or trailing break.
                if (sb.Length > 0)
                    sb.AppendLine();

                sb.Append($"{current.GetType().Name}: {current.Message}");

                // An exception that was never thrown has a null StackTrace, so it adds no extra
                // line even when traces are requested.
                if (includeStackTrace && current.StackTrace != null)
                {
                    sb.AppendLine();
                    sb.Append(current.StackTrace);
                }
            }

            return sb.ToString();
        }
    }
}
