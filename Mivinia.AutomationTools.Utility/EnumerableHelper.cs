/*
 * Extension methods over sequences: element-wise actions, vector and numeric statistics, picking
 * the element with the largest or smallest key, non-generic concatenation and tests, and
 * piecewise-linear interpolation over a table of points. Several methods enumerate their input
 * more than once, for example an aggregate plus Count. A lazy or one-shot sequence is therefore
 * computed again on each pass and may yield different values between passes, so pass a
 * materialized collection where that matters. No method keeps state between calls.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    public static class EnumerableHelper
    {
        public static void ForEach<T>(this IEnumerable<T> collection, Action<T> action)
        {
            foreach (T elem in collection)
            {
                action(elem);
            }
        }

        /// <summary>
        /// Aggregate is called without a seed, so an empty sequence throws
        /// InvalidOperationException. Otherwise the sum is divided by the count, e.g. (0,0) and
        /// (2,4) give (2,2).
        /// </summary>
        public static Vector Average(this IEnumerable<Vector> vectors)
        {
            return (vectors.Aggregate((result, vector) => result + vector)) / vectors.Count();
        }

        /// <summary>
        /// Population standard deviation: the sum is divided by the count, not the count minus one.
        /// Example: 2,4,4,4,5,5,7,9 has mean 5 and squared deviations summing to 32; 32/8 = 4, so
        /// the result is 2. An empty sequence throws from Average.
        /// </summary>
        public static double StdDev(this IEnumerable<double> collection)
        {
            double average = collection.Average();
            return Math.Sqrt(collection.Aggregate(0.0, (accum, elem) => accum + ((elem - average) * (elem - average))) / collection.Count());
        }

        /// <summary>
        /// Same formula with a mean supplied by the caller, which saves one pass. An empty sequence
        /// gives 0/0, which is NaN, instead of throwing.
        /// </summary>
        public static double StdDev(this IEnumerable<double> collection, double average)
        {
            return Math.Sqrt(collection.Aggregate(0.0, (accum, elem) => accum + ((elem - average) * (elem - average))) / collection.Count());
        }

        public static void MinMaxAverage(this IEnumerable<double> collection, out double min, out double max, out double average)
        {
            // First throws InvalidOperationException on an empty sequence, so count is never zero
            // at the division below. Seeding min and max with a real element handles all-negative
            // input. Example: 3, -1, 2 give min -1, max 3 and average 4/3.
            max = min = collection.First();
            average = 0.0;
            int count = 0;
            foreach (double elem in collection)
            {
                if (elem < min)
                {
                    min = elem;
                }

                if (elem > max)
                {
                    max = elem;
                }

                average += elem;
                count++;
            }

            average /= count;
        }

        [Obsolete("We should implement bidirectional dictionary for this")]
        public static TKey GetFirstKeyByValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TValue value)
        {
            // Linear scan. When no value matches, FirstOrDefault yields a default pair, so the
            // result is default(TKey), which cannot be told apart from a real key with that value.
            // If several entries share the value, the key enumerated first wins.
            return dictionary.FirstOrDefault(keyValuePair => keyValuePair.Value.Equals(value)).Key;
        }

        public static T MaxBy<T, TKey>(this IEnumerable<T> collection, Func<T, TKey> selector)
        {
            return MaxBy(collection, selector, Comparer<TKey>.Default);
        }

        public static T MaxBy<T, TKey>(this IEnumerable<T> collection, Func<T, TKey> selector, IComparer<TKey> comparer)
        {
            Requires.NotNull(collection, nameof(collection));
            Requires.NotNull(selector, nameof(selector));
            Requires.NotNull(comparer, nameof(comparer));

            // Seeds with the first element, then compares every element against the current best,
            // the first one included. The strict comparison keeps the earliest of equal keys, e.g.
            // keys 3, 5, 5 return the first 5. An empty sequence returns default(T) without
            // calling the selector.
            return collection.Aggregate(collection.FirstOrDefault(), (curMax, x) => comparer.Compare(selector.Invoke(x), selector.Invoke(curMax)) > 0 ? x : curMax);
        }

        public static T MinBy<T, TKey>(this IEnumerable<T> collection, Func<T, TKey> selector)
        {
            return MinBy(collection, selector, Comparer<TKey>.Default);
        }

        public static T MinBy<T, TKey>(this IEnumerable<T> collection, Func<T, TKey> selector, IComparer<TKey> comparer)
        {
            Requires.NotNull(collection, nameof(collection));
            Requires.NotNull(selector, nameof(selector));
            Requires.NotNull(comparer, nameof(comparer));

            // Mirror of MaxBy with a strict less-than, so the earliest minimum wins.
            return collection.Aggregate(collection.FirstOrDefault(), (curMax, x) => comparer.Compare(selector.Invoke(x), selector.Invoke(curMax)) < 0 ? x : curMax);
        }

        /// <summary>
        /// Iterator: neither input is touched until the result is enumerated. Then the first input
        /// is read to its end before the second is started.
        /// </summary>
        public static IEnumerable Concat(this IEnumerable collection1, IEnumerable collection2)
        {
            foreach (object obj in collection1)
            {
                yield return obj;
            }

            foreach (object obj in collection2)
            {
                yield return obj;
            }
        }

        public static bool HasElements(this IEnumerable collection)
        {
            // Only one step is taken, so an infinite or expensive sequence is not read any
            // further.
            IEnumerator enumerator = collection.GetEnumerator();
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Joins the strings with the separator between each two.
        /// </summary>
        public static string Concatenate(this IEnumerable<string> collection, string separator)
        {
            return string.Join(separator, collection);
        }

        /// <summary>
        /// Copies a non-generic sequence into a typed collection; an item of another type throws
        /// InvalidCastException.
        /// </summary>
        public static ICollection<T> ToCollection<T>(this IEnumerable collection)
        {
            return new List<T>(collection.Cast<T>());
        }

        public static double LinearInterpolate(this IEnumerable<IPoint2D<double>> tableFunction, double x)
        {
            // OrderBy is deferred; the input is sorted when the loop below starts.
            IOrderedEnumerable<IPoint2D<double>> sortedList = tableFunction.OrderBy(p => p.X);

            // The previous point is used to compute the function's value, because of it's lower value of X coordinate.
            IPoint2D<double> previousPoint = null;
            IPoint2D<double> currentPoint = null;

            // Stops at the first segment whose right end is at or past x. Before the table that is
            // the first segment; past it the loop ends on the last one, which extrapolates.
            IEnumerator<IPoint2D<double>> enumerator = sortedList.GetEnumerator();
            while (enumerator.MoveNext())
            {
                previousPoint = currentPoint;
                currentPoint = enumerator.Current;

                if (previousPoint != null && x <= currentPoint.X)
                {
                    break;
                }
            }

            // An empty table or a single point ends here with an exception.
            if (previousPoint == null)
            {
                throw new Exception("List contains too few elements");
            }

            // Worked example: for points (0,0), (2,4), (5,10) and x = 3, the loop stops with
            // previous (2,4) and current (5,10), giving 4 + 6/3 * 1 = 6. For x = -1 it stops on
            // the first segment and gives 0 + 2 * -1 = -2.
            return previousPoint.Y + ((currentPoint.Y - previousPoint.Y) / (currentPoint.X - previousPoint.X) * (x - previousPoint.X));
        }
    }
}
