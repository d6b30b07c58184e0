/*
 * Tests geometry helpers: rotation and translation of points, reactive points and rectangles that
 * raise change events, and XML read and write helpers for points, rectangles, sizes, vectors and
 * time spans. It also checks the exceptions for missing or bad input. ReactiveRect keeps its
 * edges, center and diameters in step, and the tests record which events each setter raises and in
 * what order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Linq;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void PointsRotateAndRoundTripThroughXml()
        {
            // Rotating (2,1) by π/2 about (1,1) turns the offset (1,0) into (0,1), so the result
            // is (1,2). Translating by (2,2) then gives (3,4).
            var rotated = new Point2D<double>(2, 1).Rotate(new Point2D<double>(1, 1), Math.PI / 2);
            Assert.Equal(1, rotated.X, 9);
            Assert.Equal(2, rotated.Y, 9);
            Assert.Equal(new Point2D<double>(3, 4), rotated.Translate(2, 2));

            var restored = (Point2D<double>)new Point2D<double>().SetupFromXElement(new Point2D<double>(1.5, -2).ToXElement("P"));
            Assert.Equal(new Point2D<double>(1.5, -2), restored);

            // This overload takes the angle before the center, the reverse of the Point2D call
            // above.
            var point = new Point(2, 1).Rotate(Math.PI / 2, new Point(1, 1));
            Assert.Equal(1, point.X, 9);
            Assert.Equal(2, point.Y, 9);
            // Passing sine 1 and cosine 0 makes a quarter turn, taking (1,0) to (0,1).
            var bySinCos = new Point(1, 0).Rotate(1.0, 0.0);
            Assert.Equal(0, bySinCos.X, 9);
            Assert.Equal(1, bySinCos.Y, 9);
            Assert.Equal(new Point(0.25, 3), SystemWindowsPointHelper.FromXElement(new Point(0.25, 3).ToXElement("P")));
            // The corner (1,1) counts as inside, so the edge is included.
            Assert.True(new Point(1, 1).WithinWeak(new Rect(0, 0, 1, 1)));
        }

        [Fact]
        public void ReactiveValuesRaiseEventsOnChangeOnly()
        {
            var point = new ReactivePoint2D<int>(1, 2);
            int xChanges = 0;
            point.XChanged += (s, e) => xChanges++;
            point.X = 1;
            // Setting the current value raises nothing; only the change to 5 counts.
            point.X = 5;
            Assert.Equal(1, xChanges);

            // X is 10 and width is 20, so the right edge is 30 and the center is 20.
            var rect = new ReactiveRect(new Rect(10, 0, 20, 10));
            var raised = new List<string>();
            rect.RectChanged += (s, e) => raised.Add("Rect");
            rect.LeftChanged += (s, e) => raised.Add("X");
            rect.RightChanged += (s, e) => raised.Add("Right");
            rect.WidthChanged += (s, e) => raised.Add("Width");

            rect.X = 10;
            Assert.Empty(raised);

            // Moving the right edge keeps X and stretches the width to 30. The events come in the
            // order Rect, Width, Right.
            rect.Right = 40;
            Assert.Equal(new[] { "Rect", "Width", "Right" }, raised);
            Assert.Equal(30, rect.Width);

            raised.Clear();
            // The new width is laid around the unchanged center 25, so X becomes 25 − 20 = 5 and
            // Right becomes 45. No DiameterX handler is attached yet, so that event is not
            // recorded.
            rect.DiameterX = 40;
            Assert.Equal(new[] { "Rect", "X", "Width", "Right" }, raised);
            Assert.Equal(25, rect.CenterX);
            Assert.Equal(new Rect(5, 0, 40, 10), (Rect)rect);

            rect.BottomChanged += (s, e) => raised.Add("Bottom");
            rect.DiameterXChanged += (s, e) => raised.Add("DiameterX");
            rect.DiameterYChanged += (s, e) => raised.Add("DiameterY");
            raised.Clear();
            // Only the height side changes: the subscribed X, Width, Right and DiameterX events
            // stay silent, and Height and Top have no handler here.
            rect.DiameterY = 20;
            Assert.Equal(new[] { "Rect", "Bottom", "DiameterY" }, raised);

            raised.Clear();
            // Assigning a whole rectangle raises every subscribed event in a fixed order.
            rect.Rect = new Rect(0, 0, 1, 1);
            Assert.Equal(new[] { "Rect", "X", "Width", "Right", "Bottom", "DiameterX", "DiameterY" }, raised);
        }

        [Fact]
        public void RectsAndSizesRoundTripThroughXml()
        {
            var rect = new Rect(1.5, 2, 3, 4);
            Assert.Equal(rect, RectHelper.FromXElement(rect.ToXElement("R")));
            Assert.True(RectHelper.FromXElement(Rect.Empty.ToXElement("R")).IsEmpty);
            // Scale keeps the center (3,4) and halves the size to 1.5 by 2, giving X 2.25 and Y 3.
            Assert.Equal(new Rect(2.25, 3, 1.5, 2), rect.Scale(0.5));
            // X 1.5 becomes 2.
            Assert.Equal(new Int32Rect(2, 2, 3, 4), rect.ToInt32Rect());

            var size = new Size(1.2345, 2);
            // Two decimals give 1.23. Width and height are joined by a comma, and 2 gets no
            // padding zeros.
            Assert.Equal("1.23,2", size.ToXAttribute("S", 2).Value);
            Assert.Equal(size, SizeHelper.SystemWindowsSizeFromXAttribute(size.ToXAttribute("S")));
            var drawingSize = new System.Drawing.Size(3, 4);
            Assert.Equal(drawingSize, SizeHelper.SystemDrawingSizeFromXAttribute(drawingSize.ToXAttribute("S")));

            Vector? vector = new Vector(1.5, -2);
            Assert.Equal(vector, NullableVectorHelper.FromXAttribute(vector.ToXAttribute("V")));
            // A null vector writes no attribute, and a null attribute reads back as null.
            Assert.Null(((Vector?)null).ToXAttribute("V"));
            Assert.Null(NullableVectorHelper.FromXAttribute(null));

            Assert.Equal(TimeSpan.FromSeconds(90), TimeSpanHelper.FromXAttribute(new XAttribute("T", "00:01:30")));
            // The attribute uses the hh:mm:ss form and the element uses the ISO 8601 duration
            // form; both mean 90 seconds.
            Assert.Equal(TimeSpan.FromSeconds(90), TimeSpanHelper.FromXElement(new XElement("T", "PT1M30S")));
        }

        [Fact]
        public void MissingXmlAttributeThrows()
        {
            // The element has X but no Y, so the point readers throw ArgumentNullException; the
            // rectangle below lacks Height.
            var element = XElement.Parse("<P X='1' />");

            Assert.Throws<ArgumentNullException>(() => new Point2D<double>().SetupFromXElement(element));
            Assert.Throws<ArgumentNullException>(() => SystemWindowsPointHelper.FromXElement(element));
            Assert.Throws<ArgumentNullException>(() => RectHelper.FromXElement(XElement.Parse("<R X='1' Y='2' Width='3' />")));
            Assert.Throws<FormatException>(() => TimeSpanHelper.FromXAttribute(new XAttribute("T", "soon")));
        }
    }
}
