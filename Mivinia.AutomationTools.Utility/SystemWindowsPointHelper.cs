/*
 * Geometry helpers for System.Windows points: XML round-trip, rotation about the origin or a
 * centre, translation and a containment test. Angles are in radians, as Math.Cos and Math.Sin
 * expect. The sin/cos overloads let a caller rotate many points with one precomputed pair.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Windows;
    using System.Xml.Linq;

    public static class SystemWindowsPointHelper
    {
        public static XElement ToXElement(this Point point, string name)
        {
            return new XElement(name, new XAttribute("X", point.X), new XAttribute("Y", point.Y));
        }

        public static Point FromXElement(XElement element)
        {
            // A missing attribute makes the explicit double conversion throw
            // ArgumentNullException.
            return new Point((double)element.Attribute("X"), (double)element.Attribute("Y"));
        }

        public static Point Rotate(this Point point, double angle)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            // Standard rotation matrix: (1,0) rotated by π/2 gives about (0,1). That is
            // counter-clockwise with y pointing up, and appears clockwise on screen, where y grows
            // downward.
            return new Point(point.X * cos - point.Y * sin, point.X * sin + point.Y * cos);
        }

        public static Point Rotate(this Point point, double angle, Point center)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            // Shifts the point so the centre is the origin, rotates it, then shifts it back.
            // Example: (2,1) about (1,1) by π/2 gives about (1,2).
            return new Point((point.X - center.X) * cos - ((point.Y - center.Y) * sin) + center.X, (point.X - center.X) * sin + ((point.Y - center.Y) * cos) + center.Y);
        }

        public static Point Rotate(this Point point, double sin, double cos)
        {
            // The pair is not checked. If sin² + cos² is not 1, the point is scaled as well as
            // rotated.
            return new Point(point.X * cos - point.Y * sin, point.X * sin + point.Y * cos);
        }

        public static Point Rotate(this Point point, double sin, double cos, Point center)
        {
            return new Point(((point.X - center.X) * cos) - ((point.Y - center.Y) * sin) + center.X, ((point.X - center.X) * sin) + ((point.Y - center.Y) * cos) + center.Y);
        }

        public static Point Translate(this Point point, double x, double y)
        {
            return new Point(point.X + x, point.Y + y);
        }

        public static bool WithinWeak(this Point point, Rect rect)
        {
            // Each coordinate is checked with the double WithinWeak against the rect's edges, X
            // against left and right, then Y against top and bottom.
            return point.X.WithinWeak(rect.Left, rect.Right) && point.Y.WithinWeak(rect.Top, rect.Bottom);
        }
    }
}
