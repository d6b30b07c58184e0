using System;

namespace Mivinia.AutomationTools.Utility
{
    public static class EnumHelper
    {
        /// <summary>
        /// Accepts only the exact name of a member. Numbers and unknown names throw
        /// ArgumentException.
        /// </summary>
        public static T ParseStrong<T>(this string value) where T : struct
        {
            Requires.NotNull(value, nameof(value));

            if (!Enum.IsDefined(typeof(T), value))
                throw new ArgumentException($"'{value}' is not a member of {typeof(T).Name}.", nameof(value));

            return (T)Enum.Parse(typeof(T), value);
        }
    }
}
