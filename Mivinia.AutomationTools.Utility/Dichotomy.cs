using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Bisection on a test whose sign marks the side. Results above zero are one side; zero and
    /// negatives are the other.
    /// </summary>
    public static class Dichotomy
    {
        /// <summary>
        /// Finds positive root in range with precision.
        /// </summary>
        /// <returns>Positive root point (meaning - root, which makes function return a positive result.</returns>
        public static async Task<double> FindRoot(
            Range<double> range,
            double precision,
            Func<double, Task<int>> testArgument, CancellationToken cancellationToken)
        {
            Requires.NotNull(range, "range");
            Requires.NotNull(testArgument, "testArgument");

            double upperBound = range.Max;
            double lowerBound = range.Min;

            var testUpper = await testArgument(upperBound) > 0;
            var testLower = await testArgument(lowerBound) > 0;

            // Both ends on the same side, including both zero or below, leave no bracket to halve.
            if (testUpper == testLower)
            {
                throw new InvalidOperationException("Lower and upper bounds of the range have the same test result.");
            }

            // apply dichotomy once to range bounds...
            double arg = (upperBound + lowerBound) / 2d;

            // Halves until the width is at most precision. For [0, 8] with precision 1: tests at
            // 4, then 2 or 6, then one more, leaving width 1.
            while (upperBound - lowerBound > precision)
            {
                // Checked once per halving; the two bound tests are not covered.
                cancellationToken.ThrowIfCancellationRequested();

                var testResult = await testArgument(arg);

                // An exact zero ends the search before the bracket narrows.
                if (testResult == 0)
                {
                    return arg;
                }

                // testUpper is always the opposite of testLower, so comparing with testLower alone
                // picks the half that keeps the sign change.
                if ((testResult > 0) ^ testLower)
                {
                    // sign of f(arg) coincides with f(upperBound)
                    upperBound = arg;
                }
                else
                {
                    // sign of f(arg) coincides with f(lowerBound)
                    lowerBound = arg;
                }

                // apply dichotomy iteration
                arg = (lowerBound + upperBound) / 2d;
            }

            // The midpoint of the last bracket is returned untested. It is within precision/2 of
            // the change, but its own result may be on either side.
            return arg;
        }

        /// <summary>
        /// Finds positive root in range with precision.
        /// </summary>
        /// <returns>Positive root point (meaning - root, which makes function return a positive result.</returns>
        public static double FindRoot(
            Range<double> range,
            double precision,
            Func<double, int> testArgument)
        {
            Requires.NotNull(range, "range");
            Requires.NotNull(testArgument, "testArgument");

            double upperBound = range.Max;
            double lowerBound = range.Min;

            // Same rules as the async overload, without cancellation.
            var testUpper = testArgument(upperBound) > 0;
            var testLower = testArgument(lowerBound) > 0;

            if (testUpper == testLower)
            {
                throw new InvalidOperationException("Lower and upper bounds of the range have the same test result.");
            }

            // apply dichotomy once to range bounds...
            double arg = (upperBound + lowerBound) / 2d;

            while (upperBound - lowerBound > precision)
            {
                var testResult = testArgument(arg);

                if (testResult == 0)
                {
                    return arg;
                }

                if ((testResult > 0) ^ testLower)
                {
                    // sign of f(arg) coincides with f(upperBound)
                    upperBound = arg;
                }
                else
                {
                    // sign of f(arg) coincides with f(lowerBound)
                    lowerBound = arg;
                }

                // apply dichotomy iteration
                arg = (lowerBound + upperBound) / 2d;
            }

            return arg;
        }
    }
}
