/*
 * A mutable value-type 2D point with member-wise equality. The hash XORs the two coordinate
 * hashes: for int, (1,2) and (2,1) both give 1^2 = 3, and any point whose x equals its y hashes to
 * 0.
 */
using System;

namespace Mivinia.AutomationTools.Utility
{
	public struct Point2D<T> : IPoint2D<T>
	{
		public Point2D(T x, T y)
		{
			this.x = x;
			this.y = y;
		}

		private T x;
		public T X
		{
			get { return x; }
			set { x = value; }
		}

		private T y;
		public T Y
		{
			get { return y; }
			set { y = value; }
		}

		public override bool Equals(object obj)
		{
			if(obj is Point2D<T>)
			{
				var other = (Point2D<T>)obj;
				// Only a boxed Point2D of the same T can be equal. A point with another type
				// argument always compares unequal.
				return x.Equals(other.x) && y.Equals(other.y);
			}
			return false;
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ y.GetHashCode();
		}
	}
}
