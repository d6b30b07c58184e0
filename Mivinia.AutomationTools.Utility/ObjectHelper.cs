/*
 * Two small object helpers. DisposeIfPossible disposes a value only when it implements IDisposable
 * and does nothing for null or other types. IsOneOf tests membership in the candidates with
 * default equality.
 */
using System;
using System.Linq;

namespace Mivinia.AutomationTools.Utility
{
    public static class ObjectHelper
    {
        public static void DisposeIfPossible(object value)
        {
            (value as IDisposable)?.Dispose();
        }

        public static bool IsOneOf<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }
    }
}
