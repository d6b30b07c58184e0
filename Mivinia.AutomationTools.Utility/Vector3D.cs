using System;
using System.Xml.Linq;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Mutable 3D vector, saved to XML as X, Y and Z attributes.
	/// </summary>
	public class Vector3D : ICloneable
	{
		public Vector3D(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; set; }

		public double Y { get; set; }

		public double Z { get; set; }

		public void AssignFrom(Vector3D other)
		{
			X = other.X;
			Y = other.Y;
			Z = other.Z;
		}

		public object Clone()
		{
			return new Vector3D(X, Y, Z);
		}

		public XElement ToXElement(string name)
		{
			return new XElement(name,
				new XAttribute("X", X),
				new XAttribute("Y", Y),
				new XAttribute("Z", Z));
		}

		/// <summary>
		/// A missing attribute makes the double conversion throw.
		/// </summary>
		public void SetupFromXElement(XElement element)
		{
			X = (double)element.Attribute("X");
			Y = (double)element.Attribute("Y");
			Z = (double)element.Attribute("Z");
		}
	}
}
