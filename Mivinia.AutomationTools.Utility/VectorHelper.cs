/*
 * Saves a WPF Vector into an XML attribute as "x,y" in the invariant culture and parses it back
 * the same way. The text therefore does not depend on the machine's decimal separator or list
 * separator.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Xml.Linq;

    public static class VectorHelper
    {
        /// <summary>
        /// Written as "x,y" in the invariant culture. A negative decimalPlaces means no rounding.
        /// </summary>
        public static XAttribute ToXAttribute(this Vector vector, string name, int decimalPlaces = -1)
        {
            // For example, (1.23456, 2) with decimalPlaces 2 becomes "1.23,2", while the default
            // -1 keeps full precision.
            return new XAttribute(name, string.Format(CultureInfo.InvariantCulture, "{0},{1}", decimalPlaces >= 0 ? Math.Round(vector.X, decimalPlaces) : vector.X, decimalPlaces >= 0 ? Math.Round(vector.Y, decimalPlaces) : vector.Y));
        }

        public static Vector FromXAttribute(XAttribute attribute)
        {
            // In the invariant culture the decimal separator is a period, so the only comma is the
            // one between x and y. Text without a comma throws IndexOutOfRangeException, and any
            // part after the second is ignored.
            string[] xAndY = attribute.Value.Split(',');
            double x = double.Parse(xAndY[0], CultureInfo.InvariantCulture);
            double y = double.Parse(xAndY[1], CultureInfo.InvariantCulture);
            return new Vector(x, y);
        }
    }
}
