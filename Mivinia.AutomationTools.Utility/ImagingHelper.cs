using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Wrapper for an imaging library.
	/// </summary>
	public static unsafe class ImagingHelper
	{
		#region BitmapWrapper processing.
		/// <summary>
		/// Gets the size of the single pixel in bytes.
		/// </summary>
		public static int GetPixelSize(this BitmapWrapper bitmapWrapper)
		{
			// Whole bytes per pixel, rounded up: 24 bits gives 3, 32 gives 4 and 12 gives 2.
			return ((bitmapWrapper.BitsPerPixel - 1) / 8) + 1;
		}
		/// <summary>
		/// Gets the address of the pixel in the bitmap Data block.
		/// </summary>
		/// <param name="bitmapWrapper">The bitmap data block.</param>
		/// <param name="x">The x coordinate of the pixel.</param>
		/// <param name="y">The y coordinate of the pixel.</param>
		public static IntPtr GetPixelPtr(this BitmapWrapper bitmapWrapper, int x, int y)
		{
			// Rows are Stride bytes apart, which may exceed Width times the pixel size. There is
			// no bounds check, so x must lie in [0, Width) and y in [0, Height). For example,
			// Stride 1920 at 24 bits with x 2 and y 3 gives offset 5766.
			return bitmapWrapper.Data + (bitmapWrapper.Stride * y) + (bitmapWrapper.GetPixelSize() * x);
		}
		/// <summary>
		/// Gets a single pixel color from bitmap.
		/// </summary>
		/// <param name="bitmapWrapper">The image data object.</param>
		/// <param name="x">The x coordinate of the pixel.</param>
		/// <param name="y">The y coordinate of the pixel.</param>
		public static BitmapWrapper.Color GetPixel(this BitmapWrapper bitmapWrapper, int x, int y)
		{
			switch (bitmapWrapper.Format)
			{
				// Rgb32 shares the Rgb24 layout; its fourth byte is not read, and alpha reads as
				// 1.
				case BitmapWrapper.PixelFormat.Rgb32:
				case BitmapWrapper.PixelFormat.Rgb24:
					byte* rgbptr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					return new BitmapWrapper.Color()
					{
						R = *rgbptr / 255.0f,
						G = *(rgbptr + 1) / 255.0f,
						B = *(rgbptr + 2) / 255.0f,
						A = 1
					};
				case BitmapWrapper.PixelFormat.Bgr24:
				case BitmapWrapper.PixelFormat.Bgr32:
					byte* bgrptr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					return new BitmapWrapper.Color()
					{
						B = *bgrptr / 255.0f,
						G = *(bgrptr + 1) / 255.0f,
						R = *(bgrptr + 2) / 255.0f,
						A = 1
					};
				case BitmapWrapper.PixelFormat.Rgba32:
					byte* rgbaptr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					return new BitmapWrapper.Color()
					{
						R = *rgbaptr / 255.0f,
						G = *(rgbaptr + 1) / 255.0f,
						B = *(rgbaptr + 2) / 255.0f,
						A = *(rgbaptr + 3) / 255.0f
					};
				case BitmapWrapper.PixelFormat.Bgra32:
					byte* bgraptr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					return new BitmapWrapper.Color()
					{
						B = *bgraptr / 255.0f,
						G = *(bgraptr + 1) / 255.0f,
						R = *(bgraptr + 2) / 255.0f,
						A = *(bgraptr + 3) / 255.0f
					};
				case BitmapWrapper.PixelFormat.Pbgra32:
					byte* pbgraptr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					// The stored channels are premultiplied by alpha, and dividing restores the
					// straight colour. Byte 64 with alpha 128 gives 0.5. Results above 1 are
					// clamped by the Color setters.
					float alpha = *(pbgraptr + 3) / 255.0f;
					// A fully transparent pixel holds no colour; it reads as transparent black.
					if (alpha == 0) return new BitmapWrapper.Color();

					return new BitmapWrapper.Color()
					{
						B = *pbgraptr / alpha / 255.0f,
						G = *(pbgraptr + 1) / alpha / 255.0f,
						R = *(pbgraptr + 2) / alpha / 255.0f,
						A = alpha
					};

				case BitmapWrapper.PixelFormat.Gray8:
					byte* gr8ptr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					return new BitmapWrapper.Color()
					{
						B = *gr8ptr / 255.0f,
						G = *gr8ptr / 255.0f,
						R = *gr8ptr / 255.0f,
						A = 1
					};
				case BitmapWrapper.PixelFormat.Gray16:
					// Reads the 16-bit sample in the machine's byte order.
					ushort* gr16ptr = (ushort*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					return new BitmapWrapper.Color()
					{
						B = *gr16ptr / 65535.0f,
						G = *gr16ptr / 65535.0f,
						R = *gr16ptr / 65535.0f,
						A = 1
					};
				default:
					throw new Exception();
			}
		}
		/// <summary>
		/// Sets a pixel to bitmap.
		/// </summary>
		/// <param name="bitmapWrapper">The image data object.</param>
		/// <param name="x">The x coordinate of the pixel.</param>
		/// <param name="y">The y coordinate of the pixel.</param>
		/// <param name="color">The color to set.</param>
		public static void SetPixel(this BitmapWrapper bitmapWrapper, int x, int y, BitmapWrapper.Color color)
		{
			switch (bitmapWrapper.Format)
			{
				case BitmapWrapper.PixelFormat.Rgb32:
				case BitmapWrapper.PixelFormat.Rgb24:
					// The cast truncates toward zero. Color keeps channels in [0, 1], so the
					// product fits a byte. The fourth byte of Rgb32 and Bgr32 is left untouched.
					byte* rgbPixelPtr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					*rgbPixelPtr = (byte)(255 * color.R);
					*(rgbPixelPtr + 1) = (byte)(255 * color.G);
					*(rgbPixelPtr + 2) = (byte)(255 * color.B);
					return;
				case BitmapWrapper.PixelFormat.Bgr32:
				case BitmapWrapper.PixelFormat.Bgr24:
					byte* bgrPixelPtr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					*bgrPixelPtr = (byte)(255 * color.B);
					*(bgrPixelPtr + 1) = (byte)(255 * color.G);
					*(bgrPixelPtr + 2) = (byte)(255 * color.R);
					return;
				case BitmapWrapper.PixelFormat.Rgba32:
					byte* rgbaPixelPtr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					*rgbaPixelPtr = (byte)(255 * color.R);
					*(rgbaPixelPtr + 1) = (byte)(255 * color.G);
					*(rgbaPixelPtr + 2) = (byte)(255 * color.B);
					*(rgbaPixelPtr + 3) = (byte)(255 * color.A);
					return;
				case BitmapWrapper.PixelFormat.Bgra32:
					byte* bgraPixelPtr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					*bgraPixelPtr = (byte)(255 * color.B);
					*(bgraPixelPtr + 1) = (byte)(255 * color.G);
					*(bgraPixelPtr + 2) = (byte)(255 * color.R);
					*(bgraPixelPtr + 3) = (byte)(255 * color.A);
					return;
				case BitmapWrapper.PixelFormat.Pbgra32:
					// Channels are premultiplied on write, mirroring the division in GetPixel.
					byte* pbgraPixelPtr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					*pbgraPixelPtr = (byte)(255 * color.B * color.A);
					*(pbgraPixelPtr + 1) = (byte)(255 * color.G * color.A);
					*(pbgraPixelPtr + 2) = (byte)(255 * color.R * color.A);
					*(pbgraPixelPtr + 3) = (byte)(255 * color.A);
					return;
				case BitmapWrapper.PixelFormat.Gray8:
					// Gray formats keep only the weighted brightness, so colour is lost.
					byte* gr8PixelPtr = (byte*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					*gr8PixelPtr = (byte)(255 * color.GetBrightness());
					return;
				case BitmapWrapper.PixelFormat.Gray16:
					ushort* gr16PixelPtr = (ushort*)bitmapWrapper.GetPixelPtr(x, y).ToPointer();
					*gr16PixelPtr = (ushort)(65535 * color.GetBrightness());
					return;
				default:
					throw new Exception();
			}
		}
		/// <summary>
		/// Gets a value indicating the light intensity of the color.
		/// </summary>
		/// <param name="color">The color.</param>
		public static float GetBrightness(this BitmapWrapper.Color color)
		{
			// The weights sum to 1, so brightness stays within [0, 1] for clamped channels and
			// white gives 1.
			return (0.3f * color.R) + (0.59f * color.G) + (0.11f * color.B);
		}
		/// <summary>
		/// Converts the 'sourceBitmap' to 'destinationBitmap'.
		/// </summary>
		/// <param name="sourceBitmap">The image data object.</param>
		/// <param name="destinationBitmap">The image data object.</param>
		public static void Convert(BitmapWrapper sourceBitmap, BitmapWrapper destinationBitmap)
		{
			Requires.NotNull(sourceBitmap, nameof(sourceBitmap));
			Requires.NotNull(destinationBitmap, nameof(destinationBitmap));
			Requires.That(sourceBitmap.Width == destinationBitmap.Width, "Bitmap's widths are not the same!");
			Requires.That(sourceBitmap.Height == destinationBitmap.Height, "Bitmap's heights are not the same!");

			// Formats may differ, because each pixel passes through Color, which does the
			// conversion.
			for (int i = 0; i < sourceBitmap.Width; i++)
			{
				for (int j = 0; j < sourceBitmap.Height; j++)
				{
					destinationBitmap.SetPixel(i, j, sourceBitmap.GetPixel(i, j));
				}
			}
		}
		/// <summary>
		/// Converts the 'sourceBitmap' to 'destinationBitmap'.
		/// </summary>
		/// <param name="sourceBitmap">The source image.</param>
		/// <param name="sourceRect">Selected rectangle on the source image.</param>
		/// <param name="destinationBitmap">The destination image.</param>
		/// <param name="destinationRect">Selected rectangle on the destination image.</param>
		public static void Convert(BitmapWrapper sourceBitmap, Int32Rect sourceRect, BitmapWrapper destinationBitmap, Int32Rect destinationRect)
		{
			Requires.NotNull(sourceBitmap, nameof(sourceBitmap));
			Requires.NotNull(destinationBitmap, nameof(destinationBitmap));
			Requires.That(sourceRect.Width == destinationRect.Width, "Source and destination rectangles are not the same size!");
			Requires.That(sourceRect.Height == destinationRect.Height, "Source and destination rectangles are not the same size!");

			// The rectangles are not checked against the bitmaps, so each must lie inside its
			// image.
			for (int i = 0; i < sourceRect.Width; i++)
			{
				for (int j = 0; j < sourceRect.Height; j++)
				{
					destinationBitmap.SetPixel(
						destinationRect.X + i,
						destinationRect.Y + j,
						sourceBitmap.GetPixel(sourceRect.X + i, sourceRect.Y + j));
				}
			}
		}

		/// <summary>
		/// Makes a tone correction.
		/// </summary>
		/// <param name="bitmap">The image data object.</param>
		/// <param name="brightnessClipRange">The brightness bounds in range [0; 1].</param>
		public static void MakeToneCorrection(this BitmapWrapper bitmap, Range<float> brightnessClipRange)
		{
			Requires.NotNull(bitmap, nameof(bitmap));
			Requires.NotNull(brightnessClipRange, nameof(brightnessClipRange));
			Requires.That(brightnessClipRange.Min >= 0 && brightnessClipRange.Max <= 1, "brightnessClipRange must be inside range [0...1]");

			// Together, k and b map a channel x to (x − Min) / length, so Min goes to 0. With Min
			// 0.2 and length 0.4, a channel of 0.4 becomes 0.5. Results outside [0, 1] are clamped
			// by Color, and alpha is kept.
			float k = 1 / brightnessClipRange.GetLength();
			float b = -brightnessClipRange.Min / brightnessClipRange.GetLength();

			for (int i = 0; i < bitmap.Width; i++)
			{
				for (int j = 0; j < bitmap.Height; j++)
				{
					BitmapWrapper.Color pixel = bitmap.GetPixel(i, j);

					bitmap.SetPixel(
						i,
						j,
						new BitmapWrapper.Color()
						{
							R = k * pixel.R + b,
							G = k * pixel.G + b,
							B = k * pixel.B + b,
							A = pixel.A
						});
				}
			}
		}
		/// <summary>
		/// Makes a tone correction.
		/// </summary>
		/// <param name="bitmap">The image data object.</param>
		public static void MakeToneCorrection(this BitmapWrapper bitmap)
		{
			float min = 1;
			float max = 0;

			for (int i = 0; i < bitmap.Width; i++)
			{
				for (int j = 0; j < bitmap.Height; j++)
				{
					float brightness = bitmap.GetPixel(i, j).GetBrightness();

					if (brightness > max) max = brightness;
					if (brightness < min) min = brightness;
				}
			}

			// A uniform image has no spread to stretch.
			if (min == max) return;

			bitmap.MakeToneCorrection(new Range<float>(min, max, false, false));
		}
		/// <summary>
		/// Gets the collection of modulo segments and their pixel count.
		/// </summary>
		/// <param name="bitmap">The image data object.</param>
		/// <param name="brightnessTicksCount">The number of segments (frequency is 1 / brightnessTicksCount).</param>
		public static Dictionary<float, int> GetToneDiagram(this BitmapWrapper bitmap, int brightnessTicksCount)
		{
			Requires.NotNull(bitmap, nameof(bitmap));
			Requires.GreaterThan(brightnessTicksCount, 1, nameof(brightnessTicksCount));

			Dictionary<float, int> diagram = new Dictionary<float, int>(brightnessTicksCount);

			// Bins have width dt and the keys are bin centres, (i + 0.5) × dt. There is one more
			// key than bins because a brightness of exactly 1 truncates to bin
			// brightnessTicksCount. With 4 ticks, the keys are 0.125, 0.375, 0.625, 0.875 and
			// 1.125.
			float dt = 1.0f / brightnessTicksCount;

			for (int i = 0; i <= brightnessTicksCount; i++)
			{
				diagram.Add((i + 0.5f) * dt, 0);
			}
			
			for (int i = 0; i < bitmap.Width; i++)
			{
				for (int j = 0; j < bitmap.Height; j++)
				{
					float brightness = bitmap.GetPixel(i, j).GetBrightness() / dt;
					// The key must come from the same float operands used when filling, or the
					// lookup misses and throws KeyNotFoundException.
					float key = dt * ((float)Math.Truncate(brightness) + 0.5f);

					diagram[key]++;
				}
			}					

			return diagram;
		}

		/// <summary>
		/// Gets the brightness average illumination distribution.
		/// </summary>
		/// <param name="bitmap">The image data object.</param>
		/// <param name="halfInterval">Half of the interval will be used for averaging of the middle point: [middlePoint - halfInterval, middlePoint + halfInterval].</param>
		public static double[,] GetBrightnessAverage(this BitmapWrapper bitmap, int halfInterval)
		{
			Requires.NotNull(bitmap, nameof(bitmap));
			Requires.Positive(halfInterval, nameof(halfInterval));

			// Indexed [x, y], width first, matching the illumination argument of
			// NormalizeIllumination.
			var data = new double[bitmap.Width, bitmap.Height];

			for (int i = 0; i < bitmap.Width; i++)
			{
				for (int j = 0; j < bitmap.Height; j++)
				{
					data[i, j] = bitmap.GetPixel(i, j).GetBrightness();
				}
			}

			data.ApplySimpleMovingAverageFilter(halfInterval);

			return data;
		}

		/// <summary>
		/// Normalizes an illumination on the current bitmap, using a specified brightess mask.
		/// </summary>
		/// <param name="bitmap">The image data object.</param>
		/// <param name="illumination">The 2D array that represents brightness illumination points distribution.</param>
		public static void NormalizeIllumination(this BitmapWrapper bitmap, double[,] illumination)
		{
			Requires.NotNull(bitmap, nameof(bitmap));
			Requires.NotNull(illumination, nameof(illumination));
			Requires.That(bitmap.Width == illumination.GetLength(0) && bitmap.Height == illumination.GetLength(1), "Dimensions of 'bitmap' and 'illumination' are different.");
			
			for (int i = 0; i < bitmap.Width; i++)
			{
				for (int j = 0; j < bitmap.Height; j++)
				{
					// Scales each pixel so its local brightness lands at 0.5, so an illumination
					// of 0.25 doubles the channels. Alpha is scaled too and clamped to 1. A black
					// region, of illumination 0, has nothing to scale and is left as it is.
					if (illumination[i, j] == 0) continue;
					bitmap.SetPixel(i, j, bitmap.GetPixel(i, j) * (0.5f / (float)illumination[i, j]));
				}
			}
			
			// The scaling can saturate channels, so a tone correction follows.
			bitmap.MakeToneCorrection();
		}
		/// <summary>
		/// Normalizes an illumination on the current bitmap, using a brightess average mask.
		/// </summary>
		/// <param name="bitmap">The image data object.</param>
		/// <param name="halfInterval">Half of the interval will be used for averaging of the middle point: [middlePoint - halfInterval, middlePoint + halfInterval].</param>
		public static void NormalizeIllumination(this BitmapWrapper bitmap, int halfInterval)
		{
			var illumination = bitmap.GetBrightnessAverage(halfInterval);

			bitmap.NormalizeIllumination(illumination);
		}

		/// <summary>
		/// Averages the current data with the 'new_data', using specified weight.
		/// </summary>
		/// <param name="averaged_bitmap">The image data object.</param>
		/// <param name="new_bitmap">The new image data object.</param>
		/// <param name="weight">The weight of the current averaged data.</param>
		public static void Average(this BitmapWrapper averaged_bitmap, BitmapWrapper new_bitmap, int weight)
		{
			Requires.Positive(weight, nameof(weight));
			Requires.NotNull(averaged_bitmap, nameof(averaged_bitmap));
			Requires.NotNull(new_bitmap, nameof(new_bitmap));

			// new_bitmap must be at least as large as averaged_bitmap, because only the latter's
			// size drives the loops.
			for (int i = 0; i < averaged_bitmap.Width; i++)
			{
				for (int j = 0; j < averaged_bitmap.Height; j++)
				{
					BitmapWrapper.Color averaged = averaged_bitmap.GetPixel(i, j);
					BitmapWrapper.Color added = new_bitmap.GetPixel(i, j);

					// This is a running mean where weight counts the frames already in the
					// average. With weight 3, averaged 0.4 and new 0.8, the result is (1.2 + 0.8)
					// / 4 = 0.5.
					averaged_bitmap.SetPixel(
						i,
						j,
						new BitmapWrapper.Color()
						{
							R = (averaged.R * weight + added.R) / (weight + 1),
							G = (averaged.G * weight + added.G) / (weight + 1),
							B = (averaged.B * weight + added.B) / (weight + 1),
							A = (averaged.A * weight + added.A) / (weight + 1)
						});
				}
			}
		}
		#endregion
	}
}
