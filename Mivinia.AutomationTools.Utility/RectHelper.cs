namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Xml.Linq;

    /// <summary>
    /// Provides extended functionality for Rect structure.
    /// </summary>
    public static class RectHelper
    {
        public static XElement ToXElement(this Rect rect, string name)
        {
            // Doubles are written through XmlConvert, so the text does not depend on culture.
            return new XElement(name, new XAttribute("X", rect.X), new XAttribute("Y", rect.Y), new XAttribute("Width", rect.Width), new XAttribute("Height", rect.Height));
        }

        public static Rect FromXElement(XElement element)
        {
            // A missing attribute makes the double cast throw. An empty rect is written with a
            // width of -Infinity, and any other negative width or height makes the Rect
            // constructor throw ArgumentException.
            if (double.IsNegativeInfinity((double)element.Attribute("Width"))) return Rect.Empty;
            return new Rect((double)element.Attribute("X"), (double)element.Attribute("Y"), (double)element.Attribute("Width"), (double)element.Attribute("Height"));
        }

        /// <summary>
        /// Converts Rect to Int32Rect.
        /// <para />
        /// Every double value is rounded to the nearest integer using MidpointRounding.ToEven rounding method
        /// in order to mitigate an error in conversion to int.
        /// </summary>
        /// <param name="rect">A Rect structure to convert.</param>
        /// <returns>An Int32Rect structure equivalent to the Rect provided.</returns>
        public static Int32Rect ToInt32Rect(this Rect rect)
        {
            // Each value is rounded on its own, so edges can move by more than half a unit.
            // Example: X=1.5 and Width=1.5 end at 3.0, but rounding gives X=2 and Width=2, ending
            // at 4.
            return new Int32Rect((int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Round(rect.Width), (int)Math.Round(rect.Height));
        }

        /// <summary>
        /// Converts Rect to System.Drawing.Rectangle.
        /// <para />
        /// Every double value is rounded to the nearest integer using MidpointRounding.ToEven rounding method
        /// in order to mitigate an error in conversion to int.
        /// </summary>
        /// <param name="rect">A Rect structure to convert.</param>
        /// <returns>A System.Drawing.Rectangle structure equivalent to the Rect provided.</returns>
        public static System.Drawing.Rectangle ToSystemDrawingRect(this Rect rect)
        {
            return new System.Drawing.Rectangle((int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Round(rect.Width), (int)Math.Round(rect.Height));
        }

        /// <summary>
        /// Determines whether rectangle has zero area (either width or height).
        /// </summary>
        /// <param name="rect">Rectangle to examine.</param>
        /// <returns><see cref="bool"/> value of whether to consider the rectangle to have zero area.</returns>
        public static bool HasZeroArea(this Rect rect)
        {
            // An exact comparison, so tiny nonzero sizes count as having area. Rect.Empty has
            // negative infinite width and also returns false.
            return rect.Width == 0 || rect.Height == 0;
        }

        /// <summary>
        /// Gets the area of the rectangle.
        /// </summary>
        /// <param name="rect">Rectangle to examine.</param>
        /// <returns>This rect's area as a double.</returns>
        public static double GetArea(this Rect rect)
        {
            return rect.Width * rect.Height;
        }

        /// <summary>
        /// Gets the center coordinates of the rectangle.
        /// </summary>
        /// <param name="rect">Rectangle to examine.</param>
        /// <returns>This rectangle's center coordinates as a Point</returns>
        public static Point GetCenter(this Rect rect)
        {
            return new Point((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
        }

        /// <summary>
        /// Returns the rectangle dimensions' aspect ratio.
        /// </summary>
        /// <returns>Width/Height aspext ratio.</returns>
        public static double AspectRatio(this Rect rect)
        {
            // Zero height gives infinity, or NaN when the width is also zero.
            return rect.Width / rect.Height;
        }

        /// <summary>
        /// Initializes rectangle by giving the center coordinates, width and height.
        /// </summary>
        /// <param name="center">Center coordinates of the rectangle.</param>
        /// <param name="width">Width of the rectangle.</param>
        /// <param name="heigth">Height of the rectangle.</param>
        /// <returns>A newly-initialized rectangle.</returns>
        public static Rect CreateRect(Point center, double width, double heigth)
        {
            // Example: center (10,10) with size 4×2 gives (8,9,4,2). A negative width or height
            // throws ArgumentException from Rect.
            return new Rect(center.X - (width / 2.0), center.Y - (heigth / 2.0), width, heigth);
        }

        /// <summary>
        /// Scales about the center. Example: (0,0,10,4) at 0.5 gives (2.5,1,5,2). A negative scale
        /// throws through CreateRect.
        /// </summary>
        public static Rect Scale(this Rect rect, double scale)
        {
            return CreateRect(rect.GetCenter(), rect.Width * scale, rect.Height * scale);
        }
    }
}
