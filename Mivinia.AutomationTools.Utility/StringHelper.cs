using System;
using System.Globalization;

namespace Mivinia.AutomationTools.Utility
{
    public static class StringHelper
    {
        /// <summary>
        /// False for null, empty or whitespace-only strings.
        /// </summary>
        public static bool IsNotEmpty(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public static string Indent(int count)
        {
            return new string(' ', count);
        }

        /// <summary>
        /// Converts the string in the current culture, the culture in which numbers are written
        /// by ToString.
        /// </summary>
        public static T Parse<T>(this string value)
        {
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.CurrentCulture);
        }
    }
}
