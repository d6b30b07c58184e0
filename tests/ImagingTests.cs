/*
 * Tests BitmapWrapper and ImagingHelper on tiny bitmaps built over pinned arrays. It covers pixel
 * access in several formats, writing a frame to a stream and reading it back, the tone histogram,
 * brightness and gray conversion. It also covers header checks when reading a stream, box
 * averaging, tone stretching, frame averaging and illumination normalization. Colors use float
 * channels from 0 to 1. WithBitmap keeps the array pinned only while its action runs, so each
 * wrapper must be used inside that action. Header fills the data with zeros, so only the header
 * fields decide whether reading fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Mivinia.AutomationTools.Utility;
using Xunit;
using Color = Mivinia.AutomationTools.Utility.BitmapWrapper.Color;
using PixelFormat = Mivinia.AutomationTools.Utility.BitmapWrapper.PixelFormat;

namespace Mivinia.AutomationTools.Tests
{
    public class ImagingTests
    {
        private static readonly Color Red = new Color { R = 1, A = 1 };
        private static readonly Color Blue = new Color { B = 1, A = 1 };
        private static readonly Color White = new Color { R = 1, G = 1, B = 1, A = 1 };

        private static Color Gray(float value) => new Color { R = value, G = value, B = value, A = 1 };

        /// <summary>
        /// Runs the action on a zeroed bitmap whose rows are padded to 4 bytes.
        /// </summary>
        private static void WithBitmap(PixelFormat format, int bitsPerPixel, int width, int height, Action<BitmapWrapper> action)
        {
            // Rows are rounded up to whole 32-bit words. For example, 2 pixels at 24 bits is 48
            // bits, and (48 + 31) / 32 = 2 words, or 8 bytes.
            int stride = (width * bitsPerPixel + 31) / 32 * 4;
            var data = new byte[stride * height];
            // The array is pinned so the address given to the wrapper stays valid, and it is freed
            // even if the action throws.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                action(new BitmapWrapper(data, handle.AddrOfPinnedObject(), format, bitsPerPixel, stride, width, height));
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Gray8 keeps a value in 1/255 steps and truncates, so results are compared within 0.02.
        /// </summary>
        private static void AssertNear(double expected, double actual) => Assert.InRange(actual, expected - 0.02, expected + 0.02);

        private static MemoryStream Header(PixelFormat format, int bitsPerPixel, int stride, int width, int height, int dataLength)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            // Writes five 32-bit integers, little-endian as BinaryWriter writes them, then
            // dataLength zero bytes.
            foreach (var value in new[] { (int)format, bitsPerPixel, stride, width, height })
                writer.Write(value);
            writer.Write(new byte[dataLength]);
            // The stream is rewound so the reader starts at the header.
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void FrameSurvivesAStreamAndGivesItsToneDiagram()
        {
            WithBitmap(PixelFormat.Bgr24, 24, 2, 2, frame =>
            {
                frame.SetPixel(0, 0, Red);
                frame.SetPixel(1, 0, Blue);
                // Pixel (1,1) is left at zero, which is black.
                frame.SetPixel(0, 1, White);

                MemoryStream stream = null;
                byte[] buffer = null;
                // Both start null and are passed by reference; the stream that comes back is read
                // below.
                frame.ToStream(ref stream, ref buffer);

                BitmapWrapper.FromStream(stream, copy =>
                {
                    Assert.Equal(2, copy.Width);
                    // The copy keeps the padded stride of 8 bytes for two 3-byte pixels.
                    Assert.Equal(8, copy.Stride);
                    Assert.Equal(1, copy.GetPixel(0, 0).R);
                    Assert.Equal(0, copy.GetPixel(0, 0).B);
                    Assert.Equal(1, copy.GetPixel(1, 0).B);

                    // There are four bins of width 0.25 keyed by their centers, plus a fifth key.
                    // Blue at 0.11 and black at 0 fall in the 0.125 bin, and red at 0.3 falls in
                    // the 0.375 bin. White at 1 lands in the last bin or the extra key, so the
                    // test sums those two.
                    var diagram = copy.GetToneDiagram(4);
                    Assert.Equal(5, diagram.Count);
                    Assert.Equal(2, diagram[0.125f]);
                    Assert.Equal(1, diagram[0.375f]);
                    Assert.Equal(1, diagram[0.875f] + diagram[1.125f]);
                });
            });
        }

        [Fact]
        public void BrightnessWeighsRedAboveBlueAndConvertsToGray()
        {
            // In brightness, red weighs 0.3 and blue 0.11.
            Assert.Equal(0.3f, Red.GetBrightness(), 3);
            Assert.Equal(0.11f, Blue.GetBrightness(), 3);

            WithBitmap(PixelFormat.Rgb24, 24, 2, 1, color =>
            WithBitmap(PixelFormat.Gray8, 8, 2, 1, gray8 =>
            WithBitmap(PixelFormat.Gray16, 16, 2, 1, gray16 =>
            {
                color.SetPixel(0, 0, Red);
                color.SetPixel(1, 0, Blue);

                // 0.3 × 255 = 76.5 is stored as 76 and 0.11 × 255 = 28.05 as 28, so the values are
                // truncated.
                ImagingHelper.Convert(color, gray8);
                // Copies only pixel (0,0) of the color image into pixel (1,0) of the 16-bit image.
                ImagingHelper.Convert(color, new Int32Rect(0, 0, 1, 1), gray16, new Int32Rect(1, 0, 1, 1));

                Assert.Equal(76, Marshal.ReadByte(gray8.Data));
                Assert.Equal(28, Marshal.ReadByte(gray8.Data, 1));
                Assert.Equal(0.3f, gray16.GetPixel(1, 0).R, 3);
                // Source and target rectangles of different sizes are refused.
                Assert.Throws<InvalidOperationException>(() => ImagingHelper.Convert(color, new Int32Rect(0, 0, 2, 1), gray8, new Int32Rect(0, 0, 1, 1)));
            })));

            WithBitmap(PixelFormat.Pbgra32, 32, 1, 1, premultiplied =>
            {
                // The pixel is stored premultiplied in B, G, R, A order. G is 0.5 × 0.5 × 255 =
                // 63.75, stored as 63; R is 1 × 0.5 × 255 = 127.5, stored as 127; A is 127.
                premultiplied.SetPixel(0, 0, new Color { R = 1, G = 0.5f, A = 0.5f });
                Assert.Equal(new byte[] { 0, 63, 127, 127 }, Enumerable.Range(0, 4).Select(i => Marshal.ReadByte(premultiplied.Data, i)));
                // Reading divides by alpha, giving R close to 1 again.
                Assert.Equal(1, premultiplied.GetPixel(0, 0).R, 2);

                premultiplied.SetPixel(0, 0, new Color());
                // With alpha 0, R reads back as 0.
                Assert.Equal(0, premultiplied.GetPixel(0, 0).R);
            });
        }

        [Fact]
        public void StreamHeaderWithBadSizesIsRejected()
        {
            Action<BitmapWrapper> none = bitmap => { };

            // Width 0 is refused.
            Assert.Throws<InvalidDataException>(() => BitmapWrapper.FromStream(Header(PixelFormat.Bgr24, 24, 6, 0, 1, 6), none));
            // A negative stride is refused.
            Assert.Throws<InvalidDataException>(() => BitmapWrapper.FromStream(Header(PixelFormat.Bgr24, 24, -6, 2, 1, 6), none));
            // Stride 5 is shorter than the 6 bytes that two Bgr24 pixels need.
            Assert.Throws<InvalidDataException>(() => BitmapWrapper.FromStream(Header(PixelFormat.Bgr24, 24, 5, 2, 1, 5), none));
            // Two rows of stride 6 need 12 bytes, but only 6 follow.
            Assert.Throws<InvalidDataException>(() => BitmapWrapper.FromStream(Header(PixelFormat.Bgr24, 24, 6, 2, 2, 6), none));
            // Stride int.MaxValue times 2 rows overflows an int, and the header is refused.
            Assert.Throws<InvalidDataException>(() => BitmapWrapper.FromStream(Header(PixelFormat.Gray8, 8, int.MaxValue, 1, 2, 0), none));
        }

        [Fact]
        public void ToneCorrectionAveragingAndIlluminationFollowThePixels()
        {
            WithBitmap(PixelFormat.Gray8, 8, 3, 1, bitmap =>
            WithBitmap(PixelFormat.Gray8, 8, 3, 1, other =>
            {
                bitmap.SetPixel(0, 0, Gray(0));
                bitmap.SetPixel(1, 0, Gray(0.6f));
                bitmap.SetPixel(2, 0, Gray(0.3f));

                // Radius 1 averages each pixel with its neighbours, clipped at the edges: (0 +
                // 0.6) / 2 = 0.3, (0 + 0.6 + 0.3) / 3 = 0.3, and (0.6 + 0.3) / 2 = 0.45. Radius 0
                // throws.
                var average = bitmap.GetBrightnessAverage(1);
                AssertNear(0.3, average[0, 0]);
                AssertNear(0.3, average[1, 0]);
                AssertNear(0.45, average[2, 0]);
                Assert.Throws<ArgumentOutOfRangeException>(() => bitmap.GetBrightnessAverage(0));

                // Maps 0.2..0.6 onto 0..1 and clamps: 0 becomes 0, 0.6 becomes 1, and 0.3 becomes
                // (0.3 − 0.2) / 0.4 = 0.25. A range reaching past 1 throws.
                bitmap.MakeToneCorrection(new Range<float>(0.2f, 0.6f, false, false));
                AssertNear(0, bitmap.GetPixel(0, 0).R);
                AssertNear(1, bitmap.GetPixel(1, 0).R);
                AssertNear(0.25, bitmap.GetPixel(2, 0).R);
                Assert.Throws<InvalidOperationException>(() => bitmap.MakeToneCorrection(new Range<float>(0, 1.5f, false, false)));

                other.SetPixel(0, 0, Gray(0.8f));
                other.SetPixel(2, 0, Gray(0.25f));
                // Pixel 0 is 0 here and 0.8 in the other frame. The result 0.2 matches (3 × 0 +
                // 0.8) / 4, the current value weighted 3 to 1.
                bitmap.Average(other, 3);
                AssertNear(0.2, bitmap.GetPixel(0, 0).R);

                // The map is indexed [x, y] and is 3 by 1. Each pixel is divided by its entry: 0.8
                // / 0.8 = 1, 0 / 1 = 0, and 0.25 / 0.25 = 1. A map of another size throws.
                other.NormalizeIllumination(new double[,] { { 0.8 }, { 1 }, { 0.25 } });
                AssertNear(1, other.GetPixel(0, 0).R);
                AssertNear(0, other.GetPixel(1, 0).R);
                AssertNear(1, other.GetPixel(2, 0).R);
                Assert.Throws<InvalidOperationException>(() => other.NormalizeIllumination(new double[2, 1]));
            }));
        }

        [Fact]
        public void ToneCorrectionStretchesTheDarkestAndBrightestPixelsOnly()
        {
            WithBitmap(PixelFormat.Gray8, 8, 3, 1, bitmap =>
            {
                bitmap.SetPixel(0, 0, Gray(0.2f));
                bitmap.SetPixel(1, 0, Gray(0.6f));
                bitmap.SetPixel(2, 0, Gray(0.4f));
                // Without a range, the darkest and brightest pixels, 0.2 and 0.6, are stretched to
                // 0 and 1, so 0.4 becomes 0.5.
                bitmap.MakeToneCorrection();
                AssertNear(0, bitmap.GetPixel(0, 0).R);
                AssertNear(1, bitmap.GetPixel(1, 0).R);
                AssertNear(0.5, bitmap.GetPixel(2, 0).R);

                for (int i = 0; i < 3; i++)
                    bitmap.SetPixel(i, 0, Gray(0.4f));
                // When all pixels are equal there is no span to stretch, and the values stay 0.4.
                bitmap.MakeToneCorrection();
                AssertNear(0.4, bitmap.GetPixel(1, 0).R);
            });
        }
    }
}
