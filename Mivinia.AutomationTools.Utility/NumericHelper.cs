using System;
using System.Linq;
using System.Threading;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Wrapper for the <see cref="Math"/> class.
	/// </summary>
	public static class NumericHelper
	{
		#region Arthemetic.
		/// <summary>
		/// Returns true if the <paramref name="value"/> is about equal to the <paramref name="comparand"/>, within a given <paramref name="margin"/>.
		/// </summary>
		/// <param name="value">The <see cref="double"/> value.</param>
		/// <param name="comparand">The number to compare against.</param>
		/// <param name="margin">The margin by which the two values may vary from each other.</param>
		public static bool AboutEqual(this double value, double comparand, double margin)
		{
			// A margin of zero asks for exact equality, because the comparison below is inclusive.
			Requires.NotNegative(margin, "margin");

			// A difference equal to the margin still counts as equal. NaN in either value always
			// gives false.
			return Math.Abs(value - comparand) <= margin;
		}
		#endregion
		#region String conversions.
		/// <summary>
		/// Converts the numeric value to its equivalent string representation in engineering format.
		/// </summary>
		/// <param name="value">The double to convert.</param>
		/// <param name="decimalPlaces">Decimal places.</param>
		/// <param name="unitName">Unit name.</param>
		public static string ToEngineering(this double value, int decimalPlaces = 4, string unitName = null)
		{
			Requires.NotNegative(decimalPlaces, nameof(decimalPlaces));

			string prefix = string.Empty;
			string space = unitName != null ? " " : string.Empty;
			unitName = unitName != null ? unitName : string.Empty;
			string postfix = string.Empty;

			// NaN and infinities have no magnitude to scale, so they are printed as they are,
			// followed by the unit.
			if (double.IsNaN(value) || double.IsInfinity(value))
			{
				return string.Format($"{value}{space}{prefix}{postfix}{unitName}");
			}

			int exp = 0;

			if (value != 0)
			{
				// Rounds the decimal exponent down to a multiple of three. For 0.00047, Log10
				// gives -3.33 and /3 gives -1.11. The floor is -2, so exp is -6 and value becomes
				// 470.
				exp = (int)(Math.Floor(Math.Log10(Math.Abs(value)) / 3) * 3);
				value *= Math.Pow(10, -exp);

				// Rounding in Log10 or Pow can leave the mantissa at 1000 or just above it. Moving
				// to the next prefix keeps the mantissa below 1000.
				if (value >= 1000)
				{
					value /= 1000;
					exp += 3;
				}
			}

			switch (exp)
			{
				case -15:
					prefix = "f";
					break;

				case -12:
					prefix = "p";
					break;

				case -9:
					prefix = "n";
					break;

				case -6:
					prefix = "u";
					break;

				case -3:
					prefix = "m";
					break;

				case 3:
					prefix = "k";
					break;

				case 6:
					prefix = "M";
					break;

				case 9:
					prefix = "G";
					break;

				case 12:
					prefix = "T";
					break;

				case 0:
					break;

				// Exponents outside the prefix table fall back to E notation, and the space moves
				// after the exponent. For example, 1.5e15 with unit "V" gives "1.5000E+15 V".
				default:
					prefix = string.Format("E{0:+0;-#}", exp);
					space = string.Empty;
					postfix = " ";
					break;
			}

			// The fixed-point text uses the current culture, so the decimal separator follows the
			// thread culture.
			return string.Format(value.ToString($"F{decimalPlaces}") + space + prefix + postfix + unitName);
		}
		/// <summary>
		/// Converts the string value from engineering format to 'double'.
		/// </summary>
		/// <param name="str_value">The string to convert.</param>
		public static double ParseEngineering(this string str_value)
		{
			// The number part runs up to the last digit anywhere in the text, so a sign, a decimal
			// point or an exponent such as "2e3" stays in it. For example, "4.7 kOhm" splits into
			// "4.7" and " kOhm", giving 4700.
			int lastDigit = -1;

			for (int i = 0; i < str_value.Length; i++)
			{
				if (char.IsDigit(str_value[i]))
				{
					lastDigit = i;
				}
			}

			var result = str_value.Substring(0, lastDigit + 1).Parse<double>();

			// Whitespace is skipped, and the first character after it is the prefix, where
			// ToEngineering writes it. Case matters for M (mega) and m (milli), while k and n are
			// accepted in either case.
			for (int i = lastDigit + 1; i < str_value.Length; i++)
			{
				if (char.IsWhiteSpace(str_value[i]))
				{
					continue;
				}

				switch (str_value[i])
				{
					case 'K':
					case 'k':
						return result * 1e+3;

					case 'M':
						return result * 1e+6;

					case 'G':
						return result * 1e+9;

					case 'T':
						return result * 1e+12;

					case 'm':
						return result * 1e-3;

					case 'u':
						return result * 1e-6;

					case 'N':
					case 'n':
						return result * 1e-9;

					case 'p':
						return result * 1e-12;

					case 'f':
						return result * 1e-15;
				}

				break;
			}

			// That character is no prefix letter, or there is none, so the number is returned
			// unscaled. "220 Ohm" gives 220.
			return result;
		}
		#endregion
		#region Value constraints.
		/// <summary>
		/// Constraints the value (clamp).
		/// </summary>
		/// <param name="value">The double value.</param>
		/// <param name="min">The minimum.</param>
		/// <param name="max">The maximum.</param>
		public static int Constraint(this int value, int min, int max)
		{
			// min equal to max is allowed and pins every value to it.
			Requires.That(max >= min, "max must be greater or equal to min");

			if (value < min)
			{
				return min;
			}

			if (value > max)
			{
				return max;
			}

			return value;
		}
		/// <summary>
		/// Constraints the value (clamp).
		/// </summary>
		/// <param name="value">The double value.</param>
		/// <param name="min">The minimum.</param>
		/// <param name="max">The maximum.</param>
		public static double Constraint(this double value, double min, double max)
		{
			// A NaN value fails both comparisons below and is returned unchanged.
			Requires.That(max >= min, "max must be greater or equal to min");

			if (value < min)
			{
				return min;
			}

			if (value > max)
			{
				return max;
			}

			return value;
		}
		/// <summary>
		/// Constraints the value (clamp).
		/// </summary>
		/// <param name="value">The double value.</param>
		/// <param name="min">The minimum.</param>
		/// <param name="max">The maximum.</param>
		public static float Constraint(this float value, float min, float max)
		{
			Requires.That(max >= min, "max must be greater or equal to min");

			if (value < min)
			{
				return min;
			}

			if (value > max)
			{
				return max;
			}

			return value;
		}
		#endregion
		#region Range conditions.
		/// <summary>
		/// Returns true if a electric value is within the specified weak range.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="min">The minimum.</param>
		/// <param name="max">The maximum.</param>
		public static bool WithinWeak(this double value, double min, double max)
		{
			// Inclusive at both ends; WithinStrong is the exclusive counterpart. NaN is never
			// within.
			return value >= min && value <= max;
		}
		/// <summary>
		/// Returns true if a electric value is within the specified strong range.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="min">The minimum.</param>
		/// <param name="max">The maximum.</param>
		public static bool WithinStrong(this double value, double min, double max)
		{
			return value > min && value < max;
		}
		#endregion
		#region Min, Max.
		/// <summary>
		/// Gets a minimum value in the specified array.
		/// </summary>
		public static double Min(params double[] numbers)
		{
			// Enumerable.Min throws InvalidOperationException on an empty array, which is what a
			// call with no arguments passes.
			return numbers.Min();
		}
		/// <summary>
		/// Gets a maximum value in the specified array.
		/// </summary>
		public static double Max(params double[] numbers)
		{
			return numbers.Max();
		}
		/// <summary>
		/// Returns a minimum value successively greater than a provided lower bound.
		/// </summary>
		/// <param name="lowerBound">The lower bound.</param>
		/// <param name="numbers">The numbers.</param>
		public static double MinGreaterThan(double lowerBound, params double[] numbers)
		{
			// Throws InvalidOperationException when no number exceeds lowerBound.
			return numbers.Where(n => n > lowerBound).Min();
		}
		#endregion
		#region Atomic operations.
		/// <summary>
		/// Assigns the value if not equal and returns 'true' if value has changed.
		/// </summary>
		/// <param name="location">The location.</param>
		/// <param name="newValue">The new value.</param>
		public static bool AssignIfNotEqual(ref double location, double newValue)
		{
			// Exchange always writes and returns the previous value, so the result is true only if
			// that value differed. NaN compares unequal to itself, so storing NaN over NaN reports
			// a change.
			return Interlocked.Exchange(ref location, newValue) != newValue;
		}
		/// <summary>
		/// Assigns the value if not equal and returns 'true' if value has changed.
		/// </summary>
		/// <param name="location">The location.</param>
		/// <param name="newValue">The new value.</param>
		public static bool AssignIfNotEqual(ref int location, int newValue)
		{
			return Interlocked.Exchange(ref location, newValue) != newValue;
		}
		/// <summary>
		/// Returns the current value of the 'location'.
		/// </summary>
		/// <param name="location">The location.</param>
		public static double InterlockedRead(ref double location)
		{
			// CompareExchange with 0 and 0 leaves the stored value as it is and returns it
			// atomically. A plain read of a 64-bit double is not guaranteed atomic in a 32-bit
			// process.
			return Interlocked.CompareExchange(ref location, 0, 0);
		}
		#endregion
		#region Boolean conversions.
		/// <summary>
		/// Converts to double value.
		/// </summary>
		/// <param name="value">The bool value.</param>
		/// <param name="if_true">Double value if bool is true.</param>
		/// <param name="if_false">Double value if bool is false.</param>
		public static double ToDouble(this bool value, double if_true = 1, double if_false = 0)
		{
			return value ? if_true : if_false;
		}
		/// <summary>
		/// Converts to float value.
		/// </summary>
		/// <param name="value">The bool value.</param>
		/// <param name="if_true">Float value if bool is true.</param>
		/// <param name="if_false">Float value if bool is false.</param>
		public static float ToFloat(this bool value, float if_true = 1, float if_false = 0)
		{
			return value ? if_true : if_false;
		}
		/// <summary>
		/// Anything but false (0) is considered true.
		/// </summary>
		/// <param name="value">The int value.</param>
		public static bool ToBool(this int value)
		{
			// Negative values count as true as well.
			return value != 0;
		}
		#endregion
		#region Angle conversions.
		/// <summary>
		/// Converts degrees to radians.
		/// </summary>
		/// <param name="value">Angle in degrees.</param>
		public static double DegreesToRadians(this double value)
		{
			return value * Math.PI / 180;
		}
		/// <summary>
		/// Converts radians to degrees.
		/// </summary>
		/// <param name="value">Angle in radians.</param>
		public static double RadiansToDegrees(this double value)
		{
			return value * 180 / Math.PI;
		}
		#endregion
	}
}
