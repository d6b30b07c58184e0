/*
 * Each method tests one condition and returns nothing when it holds. When it fails, the method
 * throws at once, and range checks also put the offending value into the exception. Callers such
 * as EnumHelper and SaltedPasswordHasher call these first, so bad input stops before any work is
 * done.
 */
using System;

namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Argument and state checks. Argument checks throw the ArgumentException kind that names the
    /// parameter; state checks throw InvalidOperationException.
    /// </summary>
    public static class Requires
    {
        public static void NotNull(object value, string parameterName)
        {
            if (value == null)
                throw new ArgumentNullException(parameterName);
        }

        /// <summary>
        /// Null throws ArgumentNullException; an empty or whitespace-only string throws
        /// ArgumentEmptyException.
        /// </summary>
        public static void NotEmpty(string value, string parameterName)
        {
            // The null check runs first, so null gets ArgumentNullException and not
            // ArgumentEmptyException, although IsNullOrWhiteSpace would also be true for null.
            NotNull(value, parameterName);

            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentEmptyException(parameterName);
        }

        public static void That(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Like NotNull, but the value is a property that must be set before use, so the message
        /// names a property and not a parameter.
        /// </summary>
        public static void PropertyNotNull(object value, string propertyName)
        {
            if (value == null)
                throw new InvalidOperationException($"Property '{propertyName}' is not set.");
        }

        /// <summary>
        /// Zero passes; only values below zero throw.
        /// </summary>
        public static void NotNegative(int value, string parameterName)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(parameterName, value, "Value must not be negative.");
        }

        /// <summary>
        /// NaN compares false with 0, so NaN passes this check.
        /// </summary>
        public static void NotNegative(double value, string parameterName)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(parameterName, value, "Value must not be negative.");
        }

        /// <summary>
        /// Zero throws here, unlike NotNegative, so 1 is the smallest accepted value.
        /// </summary>
        public static void Positive(int value, string parameterName)
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(parameterName, value, "Value must be positive.");
        }

        /// <summary>
        /// Strict comparison: GreaterThan(3, 3, ...) throws and GreaterThan(4, 3, ...) passes.
        /// </summary>
        public static void GreaterThan(int value, int bound, string parameterName)
        {
            if (value <= bound)
                throw new ArgumentOutOfRangeException(parameterName, value, $"Value must be greater than {bound}.");
        }

        /// <summary>
        /// Inclusive comparison: GreaterThanOrEqualTo(3, 3, ...) passes and GreaterThanOrEqualTo(2,
        /// 3, ...) throws.
        /// </summary>
        public static void GreaterThanOrEqualTo(int value, int bound, string parameterName)
        {
            if (value < bound)
                throw new ArgumentOutOfRangeException(parameterName, value, $"Value must be greater than or equal to {bound}.");
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public static void Between(double value, double min, double max, string parameterName)
        {
            // The condition is negated as a whole, so NaN fails both comparisons and throws.
            // Between(1.0, 0, 1, ...) passes at the upper bound.
            if (!(value >= min && value <= max))
                throw new ArgumentOutOfRangeException(parameterName, value, $"Value must be between {min} and {max}.");
        }
    }
}
