/*
 * Finds where a test's sign changes by stepping from Min toward Max in increments of precision. It
 * returns the first argument whose result is positive when the result at Min is not, or the
 * reverse. Zero counts as not positive. The answer is the end of the step, at most precision past
 * the change.
 */
using System;
using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
    public static class LinearSearch
    {
        public static async Task<double> FindRoot(
            Range<double> range,
            double precision,
            Func<double, Task<int>> testArgument)
        {
            Requires.NotNull(range, "range");
            Requires.NotNull(testArgument, "testArgument");

            var test = await testArgument(range.Min) > 0;

            // For example, with Min 0, Max 2 and precision 0.5, the points tested are 0.5, 1, 1.5
            // and 2.
            for (double arg = range.Min + precision; arg <= range.Max; arg += precision)
            {
                if (test ^ (await testArgument(arg) > 0))
                {
                    return arg;
                }
            }

            // Reached when no tested point differs in sign from Min.
            throw new InvalidOperationException("Lower and upper bounds of the range have the same test result.");
        }

        public static double FindRoot(
            Range<double> range,
            double precision,
            Func<double, int> testArgument)
        {
            Requires.NotNull(range, "range");
            Requires.NotNull(testArgument, "testArgument");


            var test = testArgument(range.Min) > 0;

            for (double arg = range.Min + precision; arg <= range.Max; arg += precision)
            {
                if (test ^ (testArgument(arg) > 0))
                {
                    return arg;
                }
            }

            throw new InvalidOperationException("Lower and upper bounds of the range have the same test result.");
        }
    }
}
