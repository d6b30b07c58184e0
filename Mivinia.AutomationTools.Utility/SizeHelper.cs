/*
 * Conversions and arithmetic for System.Drawing and System.Windows sizes, including a
 * "width,height" text form for XML attributes. The System.Windows form is written and read with
 * the invariant culture, so the decimal point cannot clash with the comma separator. The
 * System.Drawing form holds integers and is parsed with the current culture.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.Windows;
    using System.Xml.Linq;
    using DrawingSize = System.Drawing.Size;
    using WindowsSize = System.Windows.Size;

    public static class SizeHelper
    {
        public static Vector ToVector(this DrawingSize size)
        {
            return new Vector(size.Width, size.Height);
        }

        public static Rectangle ToRectangle(this DrawingSize size)
        {
            return new Rectangle(0, 0, size.Width, size.Height);
        }

        public static XAttribute ToXAttribute(this DrawingSize size, string name)
        {
            return new XAttribute(name, $"{size.Width},{size.Height}");
        }

        public static XAttribute ToXAttribute(this WindowsSize size, string name, int decimalPlaces = -1)
        {
            // A negative decimalPlaces skips rounding. Example: width 1.23456, height 2 and
            // decimalPlaces 2 give "1.23,2".
            return new XAttribute(name, string.Format(CultureInfo.InvariantCulture, "{0},{1}", decimalPlaces >= 0 ? Math.Round(size.Width, decimalPlaces) : size.Width, decimalPlaces >= 0 ? Math.Round(size.Height, decimalPlaces) : size.Height));
        }

        public static WindowsSize SystemWindowsSizeFromXAttribute(XAttribute attribute)
        {
            // Text with no comma splits into one part, so reading the second part throws
            // IndexOutOfRangeException. Any parts after the second are ignored.
            string[] widthAndHeight = attribute.Value.Split(',');
            double width = double.Parse(widthAndHeight[0], CultureInfo.InvariantCulture);
            double height = double.Parse(widthAndHeight[1], CultureInfo.InvariantCulture);
            return new WindowsSize(width, height);
        }

        public static DrawingSize SystemDrawingSizeFromXAttribute(XAttribute attribute)
        {
            string[] widthAndHeight = attribute.Value.Split(',');
            int width = int.Parse(widthAndHeight[0]);
            int height = int.Parse(widthAndHeight[1]);
            return new DrawingSize(width, height);
        }

        /// <summary>
        /// Returns the size dimensions' aspect ratio.
        /// </summary>
        /// <returns>Width/Height aspext ratio.</returns>
        public static double AspectRatio(this WindowsSize size)
        {
            return size.Width / size.Height;
        }

        /// <summary>
        /// Returns the size dimensions' aspect ratio.
        /// </summary>
        /// <returns>Width/Height aspext ratio.</returns>
        public static double AspectRatio(this DrawingSize size)
        {
            // The cast forces floating-point division, so 16 by 9 gives about 1.78, not 1. A zero
            // height gives infinity or NaN instead of an exception.
            return (double)size.Width / size.Height;
        }

        public static DrawingSize Scale(this DrawingSize size, double scale)
        {
            // The int cast truncates toward zero, e.g. width 5 scaled by 1.5 becomes 7.
            return new DrawingSize((int)(size.Width * scale), (int)(size.Height * scale));
        }

        public static WindowsSize Scale(this WindowsSize size, double scale)
        {
            return new WindowsSize(size.Width * scale, size.Height * scale);
        }
    }
}
