/*
 * Geometry and XML helpers for points: Rotate and Translate return new points. ToXElement writes X
 * and Y attributes, and SetupFromXElement reads them back into an existing point, which it changes
 * and returns.
 */
using System.Xml.Linq;

namespace Mivinia.AutomationTools.Utility
{
    public static class Point2DHelper
    {
        public static Point2D<double> Rotate(
            this Point2D<double> point, Point2D<double> center, double angle)
        {
            // angle is in radians, and a positive angle turns counterclockwise in y-up axes:
            // rotating (1, 0) about (0, 0) by π/2 gives about (0, 1).
            var cosAngle = System.Math.Cos(angle);
            var sinAngle = System.Math.Sin(angle);

            return new Point2D<double>(
                (point.X - center.X) * cosAngle - (point.Y - center.Y) * sinAngle + center.X,
                (point.X - center.X) * sinAngle + (point.Y - center.Y) * cosAngle + center.Y);
        }

        public static Point2D<double> Translate(this Point2D<double> point, double x, double y)
        {
            return new Point2D<double>(point.X + x, point.Y + y);
        }

        public static XElement ToXElement<T>(this IPoint2D<T> point, string name)
        {
            return
                new XElement(name,
                    new XAttribute("X", point.X),
                    new XAttribute("Y", point.Y));
        }

        public static IPoint2D<double> SetupFromXElement(this IPoint2D<double> point, XElement elem)
        {
            point.X = (double)elem.Attribute("X");
            point.Y = (double)elem.Attribute("Y");

            return point;
        }
    }
}
