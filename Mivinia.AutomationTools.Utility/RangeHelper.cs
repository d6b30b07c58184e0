/*
 * Arithmetic on Range values of double, float and int: length, midpoint, in-place scaling, the
 * intersection of two ranges together with their exclusive-bound flags, and clamping of any
 * comparable value.
 */
using System;

namespace Mivinia.AutomationTools.Utility
{
    public static class RangeHelper
    {
        public static double GetLength(this Range<double> range)
        {
            return range.Max - range.Min;
        }

        public static float GetLength(this Range<float> range)
        {
            return range.Max - range.Min;
        }

        public static int GetLength(this Range<int> range)
        {
            return range.Max - range.Min;
        }

        public static double GetMiddle(this Range<double> range)
        {
            return (range.Max + range.Min) / 2;
        }

        public static float GetMiddle(this Range<float> range)
        {
            return (range.Max + range.Min) / 2;
        }

        public static int GetMiddle(this Range<int> range)
        {
            // Integer division truncates toward zero: [1, 4] gives 2 and [-3, 0] gives -1.
            return (range.Max + range.Min) / 2;
        }

        // Inline extension method
        public static void Scale(this Range<double> range, double scale)
        {
            // Both bounds are multiplied in place. A negative scale leaves Min above Max: [1, 3]
            // scaled by -1 gives Min -1 and Max -3.
            range.Min = range.Min * scale;
            range.Max = range.Max * scale;
        }

        // Inline extension method
        public static void Scale(this Range<float> range, float scale)
        {
            range.Min = range.Min * scale;
            range.Max = range.Max * scale;
        }

        // Inline extension method
        public static void Scale(this Range<int> range, int scale)
        {
            range.Min = range.Min * scale;
            range.Max = range.Max * scale;
        }

        // Return an empty zero-filled range with two exclusive boundaries when intersection is empty
        public static Range<double> Intersect(Range<double> range1, Range<double> range2)
        {
            // The intersection keeps the larger Min and the smaller Max: [0, 5] and [3, 8) give
            // [3, 5], and the touching ranges [0, 3] and [3, 6] give the single point [3, 3].
            var min = Math.Max(range1.Min, range2.Min);
            var max = Math.Min(range1.Max, range2.Max);
            if (max >= min)
                // A bound shared by both ranges is excluded when either range excludes it.
                return new Range<double>(min, max, 
                    (min == range1.Min && range1.ExcludeMin) || (min == range2.Min && range2.ExcludeMin),
                    (max == range1.Max && range1.ExcludeMax) || (max == range2.Max && range2.ExcludeMax));
            return new Range<double>(0, 0, true, true);
        }

        public static T Constraint<T>(T value, T min, T max) where T : IComparable<T>
        {
            var minComparison = value.CompareTo(min);
            var maxComparison = value.CompareTo(max);

            // Both comparisons are made first and min is tested before max, so Constraint(12, 0,
            // 10) returns 10 and Constraint(-1, 0, 10) returns 0.
            if (minComparison < 0)
                return min;
            else if (maxComparison > 0)
                return max;
            else
                return value;
        }
    }
}
