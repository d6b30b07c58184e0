/*
 * Tests numeric helpers: root finding by bisection and by stepping, engineering notation with SI
 * prefixes, clamping and tolerant comparison, and range intersection and scaling. It also tests
 * SecondOrderSurface, which fits z over x and y from exactly nine points. The root finders take a
 * function that returns the sign of the target, and they need the two range ends to give different
 * signs.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class NumericTests
    {
        /// <summary>
        /// The sign is negative below √2 and positive above it, so on 0..4 the ends give −1 and 1.
        /// </summary>
        private static int SignOfSquareMinusTwo(double x) => Math.Sign(x * x - 2);

        [Fact]
        public async Task DichotomyAndLinearSearchFindTheRoot()
        {
            var range = new Range<double>(0, 4, false, false);

            // A tolerance of 1e-6 gives √2 to five decimals. The async overload takes the same
            // sign function wrapped in a task.
            Assert.Equal(Math.Sqrt(2), Dichotomy.FindRoot(range, 1e-6, SignOfSquareMinusTwo), 5);
            Assert.Equal(Math.Sqrt(2), await Dichotomy.FindRoot(range, 1e-6, x => Task.FromResult(SignOfSquareMinusTwo(x)), CancellationToken.None), 5);
            // Steps of 0.5 test 0, 0.5, 1 and 1.5. Since 1.5² = 2.25 gives the first positive
            // sign, 1.5 is returned.
            Assert.Equal(1.5, LinearSearch.FindRoot(range, 0.5, SignOfSquareMinusTwo), 9);
            Assert.Equal(1.5, await LinearSearch.FindRoot(range, 0.5, x => Task.FromResult(SignOfSquareMinusTwo(x))), 9);
        }

        [Fact]
        public async Task RangeWhoseEndsTestAlikeIsRejected()
        {
            var range = new Range<double>(2, 4, false, false);

            // On 2..4 both ends are positive, so there is no sign change to search for.
            Assert.Throws<InvalidOperationException>(() => Dichotomy.FindRoot(range, 1e-3, SignOfSquareMinusTwo));
            Assert.Throws<InvalidOperationException>(() => LinearSearch.FindRoot(range, 0.5, SignOfSquareMinusTwo));
            // A token that is already cancelled stops the async search.
            await Assert.ThrowsAsync<OperationCanceledException>(() =>
                Dichotomy.FindRoot(new Range<double>(0, 4, false, false), 1e-3, x => Task.FromResult(SignOfSquareMinusTwo(x)), new CancellationToken(true)));
        }

        [Fact]
        public void EngineeringFormatRoundTrips()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // A fixed culture makes the decimal separator a point.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            try
            {
                // The exponent is chosen in steps of three so the mantissa is 470, shown with two
                // decimals and the u prefix for 10⁻⁶.
                Assert.Equal("470.00 uA", 0.00047.ToEngineering(2, "A"));
                Assert.Equal("1.50 k", 1500.0.ToEngineering(2, string.Empty));
                // Beyond the prefixes handled, the value falls back to exponent notation.
                Assert.Equal("1.5E+15 V", 1.5e15.ToEngineering(1, "V"));
                // With the defaults, zero gets four decimals, no prefix and no unit.
                Assert.Equal("0.0000", 0.0.ToEngineering());

                Assert.Equal(4700, "4.7 kOhm".ParseEngineering(), 9);
                // The space before the prefix is optional.
                Assert.Equal(2.2e-6, "2.2uF".ParseEngineering(), 15);
                // Lower-case m means milli and upper-case M means mega.
                Assert.Equal(3e-3, "3 mV".ParseEngineering(), 12);
                Assert.Equal(4.7e-4, "470u".ParseEngineering(), 15);
                // The O of Ohm and the H of Hz are not taken as prefixes.
                Assert.Equal(220, "220 Ohm".ParseEngineering());
                Assert.Equal(5, "5 Hz".ParseEngineering());
                Assert.Equal(3e6, "3 MV".ParseEngineering(), 6);
                Assert.Equal(-12, "-12".ParseEngineering());
                Assert.Equal(0.00047, 0.00047.ToEngineering(2, "A").ParseEngineering(), 12);
                Assert.Throws<ArgumentOutOfRangeException>(() => 1.0.ToEngineering(-1));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ConstraintsAndComparisons()
        {
            // Constraint clamps to the given bounds, and a lower bound above the upper one throws.
            Assert.Equal(3, 5.Constraint(0, 3));
            Assert.Equal(0.5, (-1.0).Constraint(0.5, 1.0));
            Assert.Equal(1f, 2f.Constraint(0, 1));
            Assert.Throws<InvalidOperationException>(() => 1.0.Constraint(1, 0));

            // 1.1 − 1.0 in double is slightly above 0.1, so a tolerance of exactly 0.1 would fail;
            // the tiny extra makes it pass.
            Assert.True(1.0.AboutEqual(1.1, 0.1 + 1e-12));
            Assert.False(1.0.AboutEqual(1.2, 0.1));
            Assert.Throws<ArgumentOutOfRangeException>(() => 1.0.AboutEqual(1, -1));
        }

        [Fact]
        public void RangesIntersectAndScale()
        {
            // The Range arguments are min, max, excludeMin and excludeMax. [0,10) meets (5,20] in
            // (5,10), and each open end stays open.
            var overlap = RangeHelper.Intersect(new Range<double>(0, 10, false, true), new Range<double>(5, 20, true, false));
            Assert.Equal(5, overlap.Min);
            Assert.Equal(10, overlap.Max);
            Assert.True(overlap.ExcludeMin);
            Assert.True(overlap.ExcludeMax);
            // Where the ends are equal, the exclusion wins.
            Assert.True(RangeHelper.Intersect(new Range<double>(0, 10, false, false), new Range<double>(0, 5, true, false)).ExcludeMin);

            // Disjoint ranges give a range of length 0 with both ends excluded.
            var empty = RangeHelper.Intersect(new Range<double>(0, 1, false, false), new Range<double>(2, 3, false, false));
            Assert.Equal(0, empty.GetLength());
            Assert.True(empty.ExcludeMin && empty.ExcludeMax);

            var range = new Range<double>(1, 3, false, false);
            // Scale multiplies both ends, so 1..3 becomes 2..6, with length 4 and middle 4.
            range.Scale(2);
            Assert.Equal(4, range.GetLength());
            Assert.Equal(4, range.GetMiddle());
            // (1 + 4) / 2 in int division is 2.
            Assert.Equal(2, new Range<int>(1, 4, false, false).GetMiddle());
        }

        /// <summary>
        /// Gives points on the upper half of a sphere of radius 5 about the origin.
        /// </summary>
        private static Vector3D OnSphere(double x, double y) => new Vector3D(x, y, Math.Sqrt(25 - x * x - y * y));

        [Fact]
        public void SurfaceFitsNinePointsAndGivesZ()
        {
            var points = new[] { (0, 0), (1, 0), (0, 1), (1, 1), (-1, 2), (2, -1), (2, 2), (-2, 1), (1, -2) }
                .Select(p => OnSphere(p.Item1, p.Item2)).ToList();
            var surface = new SecondOrderSurface(points);

            // The fit reproduces the sphere. At (0.5, 0.5), z = √(25 − 0.5); at (−3, √3), outside
            // the sampled points, z = √(25 − 9 − 3) = √13.
            Assert.Equal(Math.Sqrt(24.5), surface.GetZ(0.5, 0.5), 6);
            Assert.Equal(Math.Sqrt(13), surface.GetZ(-3, 1.7320508075688772), 6);

            var copy = (SecondOrderSurface)surface.Clone();
            // Changing a point the surface was built from and calling Update refits the surface,
            // while the clone keeps the earlier fit.
            points[0].Z = 4;
            surface.Update();
            Assert.Equal(Math.Sqrt(24.5), copy.GetZ(0.5, 0.5), 6);
            Assert.NotEqual(Math.Sqrt(24.5), surface.GetZ(0.5, 0.5), 3);

            // The surface is built from throwaway points, then overwritten from the clone's XML.
            var restored = new SecondOrderSurface(Enumerable.Range(0, 9).Select(i => new Vector3D(i, i * i, 1)));
            restored.SetupFromXElement(copy.ToXElement("Surface"));
            Assert.Equal(Math.Sqrt(24.5), restored.GetZ(0.5, 0.5), 6);

            // AssignFrom copies the refitted surface's state.
            restored.AssignFrom(surface);
            Assert.Equal(surface.GetZ(0.5, 0.5), restored.GetZ(0.5, 0.5), 9);
        }

        [Fact]
        public void SurfaceWithoutAZSquaredTermFitsRealValuedPoints()
        {
            var paraboloid = new[] { (0, 0), (1, 0), (0, 1), (1, 1), (2, 1), (-1, 2), (2, -1), (-2, -2), (3, 1) }
                .Select(p => new Vector3D(p.Item1, p.Item2, p.Item1 * p.Item1 + 2 * p.Item2 * p.Item2 + 3));
            var surface = new SecondOrderSurface(paraboloid);
            // For z = x² + 2y² + 3, (1.5, −0.5) gives 2.25 + 0.5 + 3 = 5.75 and (2, 1) gives 9.
            Assert.Equal(5.75, surface.GetZ(1.5, -0.5), 6);
            Assert.Equal(9, surface.GetZ(2, 1), 6);

            var plane = new[] { (0.5, 0.2), (1.3, -0.7), (-0.4, 1.1), (2.2, 0.3), (-1.7, -0.9), (0.9, 1.8), (-2.1, 0.6), (1.6, -1.9), (-0.3, -1.4) }
                .Select(p => new Vector3D(p.Item1, p.Item2, 2 * p.Item1 - 3 * p.Item2 + 1));
            // z = 2x − 3y + 1 at (1.5, −0.5) is 3 + 1.5 + 1 = 5.5.
            Assert.Equal(5.5, new SecondOrderSurface(plane).GetZ(1.5, -0.5), 6);
        }

        [Fact]
        public void SurfaceNeedsExactlyNinePoints()
        {
            // Eight points are refused.
            Assert.Throws<InvalidOperationException>(() => new SecondOrderSurface(Enumerable.Range(0, 8).Select(i => new Vector3D(i, 0, 0))));
        }
    }
}
