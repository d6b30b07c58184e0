/*
 * A mutable reference-type 2D point that raises XChanged or YChanged when a coordinate is set to a
 * value that IEquatable<T>.Equals reports as different. Setting an equal value raises nothing.
 * Equals compares coordinates, so two distinct instances with the same values are equal and hash
 * alike. Changing a coordinate also changes the hash of a point already stored in a hash-based
 * collection.
 */
using System;

namespace Mivinia.AutomationTools.Utility
{
	public class ReactivePoint2D<T> : IPoint2D<T> where T : IEquatable<T>
	{
		private T x;
		private T y;
		public ReactivePoint2D(T x, T y)
		{
			this.x = x;
			this.y = y;
		}

		public T X
		{
			get { return x; }
			set
			{
				if(!value.Equals(x))
				{
					x = value;
					XChanged.RaiseEvent(this);
				}
			}
		}

		public T Y
		{
			get { return y; }
			set
			{
				if(!value.Equals(y))
				{
					y = value;
					YChanged.RaiseEvent(this);
				}
			}
		}

		public event EventHandler XChanged;
		public event EventHandler YChanged;

		public override bool Equals(object obj)
		{
			if(obj is ReactivePoint2D<T>)
			{
				var other = (ReactivePoint2D<T>)obj;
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
