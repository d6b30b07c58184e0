using System;
using System.Xml.Linq;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// A surface z = f(x, y) that can be copied and saved to XML.
	/// </summary>
	public interface ISurface : ICloneable
	{
		double GetZ(double x, double y);

		void AssignFrom(ISurface other);

		XElement ToXElement(string name);

		void SetupFromXElement(XElement element);
	}
}
