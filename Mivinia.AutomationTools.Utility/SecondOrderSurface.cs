/*
 * Fits a quadric surface through nine 3D points and evaluates its height z at any (x, y). Update
 * builds one row per point holding ten monomials: x², y², xy, x, y, 1, yz, xz, z, z². It reduces
 * this 9×10 homogeneous system by Gauss-Jordan elimination and reads a null-space vector as the
 * coefficients. GetZ solves the quadric for z: linearly when the z² coefficient is zero, otherwise
 * by the quadratic formula, using the root sign that fits the points best. The constructor,
 * AssignFrom and SetupFromXElement each call Update after changing the points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Mivinia.AutomationTools.Utility
{
	public class SecondOrderSurface : ISurface
	{
		private Vector3D[] points;

		public SecondOrderSurface(IEnumerable<Vector3D> points)
		{
			// The sequence is enumerated here and again by ToArray.
			Requires.That(points.Count() == 9, "Second order surface requires exactly 9 points");

			this.points = points.ToArray();
			// The array goes to the params constructor, which copies the references, so Points
			// holds the same Vector3D objects as points. In-place changes from AssignFrom and
			// SetupFromXElement are therefore seen by Update.
			Points = new ReadOnlyList<Vector3D>(this.points);
			Update();
		}

		public ReadOnlyList<Vector3D> Points { get; }

		private class Line : List<double>
		{
			/// <summary>
			/// Ten zeros. Back substitution relies on unsolved entries still being zero.
			/// </summary>
			public Line()
				: base(Enumerable.Range(0, 10).Select(i => .0))
			{ }

			public Line(IEnumerable<double> line)
				: base(line)
			{ }

			public Line(params double[] line)
				: base(line)
			{ }

			/// <summary>
			/// Zip stops at the shorter line. Every line here has ten entries.
			/// </summary>
			public static Line operator -(Line line1, Line line2)
			{
				return new Line(
					line1.Zip(line2, (a, b) => a - b)
				);
			}

			public static Line operator +(Line line1, Line line2)
			{
				return new Line(
					line1.Zip(line2, (a, b) => a + b)
				);
			}

			public static Line operator *(Line line1, double factor)
			{
				return new Line(
					line1.Select(a => a * factor)
				);
			}

			/// <summary>
			/// Dot product of two lines.
			/// </summary>
			public static double operator *(Line line1, Line line2)
			{
				return line1.Zip(line2, (a, b) => a * b).Sum();
			}

			public static Line operator /(Line line1, double factor)
			{
				return new Line(
					line1.Select(a => a / factor)
				);
			}
		}

		public void Update()
		{
			Line[] lines = new Line[9];
			for(int i = 0; i < 9; i++)
			{
				// Row i is the equation c0x² + c1y² + c2xy + c3x + c4y + c5 + c6yz + c7xz + c8z +
				// c9z² = 0 evaluated at point i. Any coefficient vector c with row·c = 0 for all
				// nine rows gives a surface through all nine points.
				lines[i] = new Line
				(
					Points[i].X * Points[i].X,
					Points[i].Y * Points[i].Y,
					Points[i].X * Points[i].Y,
					Points[i].X,
					Points[i].Y,
					1,
					Points[i].Y * Points[i].Z,
					Points[i].X * Points[i].Z,
					Points[i].Z,
					Points[i].Z * Points[i].Z
				);
			}

			// A pivot below this tolerance, relative to the largest entry, counts as zero, since
			// rounding leaves near 1e-16 where exact arithmetic gives zero.
			double tolerance = 1e-12 * lines.Max(line => line.Max(Math.Abs));

			// Gaussian elimination with partial pivoting
			for(int column = 0; column < 9; column++)
			{
				// The argument is both the pivot row and the pivot column, so pivots sit on the
				// diagonal.
				EliminateColumn(column);
			}

			{
				// back substitution
				Line l = new Line();
				// Nine equations in ten unknowns leave at least one free unknown. c9 is set to 1
				// unless the last pivot is negligible; in that case c9 is 0, z² drops out, and the
				// next step sets c8 to 1 as a free unknown.
				l[9] = Math.Abs(lines[8][8]) < tolerance ? 0 : 1;
				for(int i = 8; i >= 0; i--)
				{
					// A negligible diagonal marks a free unknown, which is set to 1. Otherwise
					// l[i] is still zero here, so the dot product sums only the entries already
					// solved above i, and dividing by the diagonal solves row i.
					l[i] = Math.Abs(lines[i][i]) < tolerance ? 1 : -(lines[i] * l) / lines[i][i];
				}

				coefficients = l;
			}

			// c9 is exactly 0 or 1 from back substitution, so the exact comparison matches the
			// case chosen there. GetZ reads plusSolution, so the flag is set before each sum of
			// squared errors, and the sign with the smaller sum is kept for all later calls.
			if(coefficients[9] != 0) // surface order = 2
			{
				plusSolution = true;
				var distPlus = Points.Select(p => Math.Pow(GetZ(p.X, p.Y) - p.Z, 2)).Sum();
				plusSolution = false;
				var distMinus = Points.Select(p => Math.Pow(GetZ(p.X, p.Y) - p.Z, 2)).Sum();
				plusSolution = distPlus < distMinus;
			}

			void EliminateColumn(int row)
			{
				// Partial pivoting: the row with the largest absolute entry in this column, among
				// the rows not yet used, is moved up. A column whose best pivot is below the
				// tolerance is left uneliminated.
				SwapLines(row, FindPivotLine(row, row));
				if(Math.Abs(lines[row][row]) >= tolerance)
					EliminateOtherLines(row, row);
			}

			void EliminateOtherLines(int row, int param)
			{
				for(int j = 0; j < 9; j++)
				{
					if(j != row)
					{
						// Example: with lines[j][param] = 6 and a pivot of 3, row j minus 2 × the
						// pivot row makes that entry 0.
						lines[j] = lines[j] - lines[row] * (lines[j][param] / lines[row][param]);
					}
				}
			}

			int FindPivotLine(int start, int param)
			{
				double max = Math.Abs(lines[start][param]);
				int pivot = start;
				for(int k = start + 1; k < 9; k++)
				{
					if(Math.Abs(lines[k][param]) > max)
					{
						max = Math.Abs(lines[k][param]);
						pivot = k;
					}
				}
				return pivot;
			}

			void SwapLines(int first, int second)
			{
				Line temp = lines[first];
				lines[first] = lines[second];
				lines[second] = temp;
			}
		}

		private Line coefficients;
		private bool plusSolution;

		public double GetZ(double x, double y)
		{
			// With c9 = 0 the equation is linear in z. A zero denominator gives infinity or NaN
			// under double arithmetic.
			if(coefficients[9] == 0)
				return -(coefficients[0] * x * x + coefficients[1] * y * y
					+ coefficients[2] * x * y + coefficients[3] * x
					+ coefficients[4] * y + coefficients[5])
					/ (coefficients[6] * y + coefficients[7] * x + coefficients[8]);
			
			
			(var a, var b, var c) = GetSqEqABC(x, y);
			// The absolute value of the discriminant is taken, so a negative discriminant still
			// yields a real number.
			double underroot = Math.Sqrt(Math.Abs(b * b - 4 * a * c));
			if(!plusSolution)
				return (-b - underroot) / 2 / a;
			else
				return (-b + underroot) / 2 / a;
		}

		private (double a, double b, double c) GetSqEqABC(double x, double y)
		{
			double b = coefficients[6] * y + coefficients[7] * x + coefficients[8];
			double a = coefficients[9];
			double c = coefficients[0] * x * x + coefficients[1] * y * y
					+ coefficients[2] * x * y + coefficients[3] * x
					+ coefficients[4] * y + coefficients[5];

			return (a, b, c);
		}

		public void AssignFrom(ISurface other)
		{
			// For another SecondOrderSurface, each point copies the coordinates of the matching
			// point. For any other surface, only Z is resampled at the existing X and Y.
			if(other is SecondOrderSurface)
			{
				var surface = (SecondOrderSurface)other;
				for(int i = 0; i < points.Length; i++)
				{
					points[i].AssignFrom(surface.points[i]);
				}
			}
			else
			{
				foreach(var p in points)
					p.Z = other.GetZ(p.X, p.Y);
			}
			Update();
		}

		public object Clone()
		{
			// Each point is cloned, so the copy shares no Vector3D with this surface.
			return new SecondOrderSurface(Points.Select(p => (Vector3D)p.Clone()));
		}

		public XElement ToXElement(string name)
		{
			// Points are written as child elements P0 through P8, which SetupFromXElement reads
			// back by the same names.
			return new XElement(name,
				points.Select((p, i) => p.ToXElement($"P{i}"))
			);
		}

		public void SetupFromXElement(XElement element)
		{
			for(int i = 0; i < points.Length; i++)
				points[i].SetupFromXElement(element.Element($"P{i}"));
			Update();
		}

		public override string ToString()
		{
			return "SecondOrderSurface";
		}
	}
}
