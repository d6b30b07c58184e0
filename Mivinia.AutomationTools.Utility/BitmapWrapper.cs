using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace Mivinia.AutomationTools.Utility
{
   /// <summary>
   /// Provides raw bitmap data abstraction.
   /// </summary>
   public class BitmapWrapper
   {
      #region Constructors, methods.
      /// <summary>
      /// Initializes a new instance of the <see cref="BitmapWrapper"/> class.
      /// </summary>
      /// <param name="source">The image source object.</param>
      /// <param name="data">Image data pointer.</param>
      /// <param name="format">Pixel format.</param>
      /// <param name="bitsPerPixel">Bits per pixel.</param>
      /// <param name="stride">The summarized width of all pixels in bytes.</param>
      /// <param name="width">Image width.</param>
      /// <param name="height">Image height.</param>
      public BitmapWrapper(object source, IntPtr data, PixelFormat format, int bitsPerPixel, int stride, int width, int height)
      {
         // The wrapper neither copies nor frees the memory at data, so the caller keeps it valid
         // while the wrapper is used. Format is not checked against bitsPerPixel.
         Requires.That(data != IntPtr.Zero, $"Parameter '{nameof(data)}' shouldn't be zero");
         Requires.Positive(bitsPerPixel, nameof(bitsPerPixel));
         Requires.Positive(stride, nameof(stride));
         Requires.Positive(width, nameof(width));
         Requires.Positive(height, nameof(height));

         Source = source;
         Data = data;
         Format = format;
         BitsPerPixel = bitsPerPixel;
         Stride = stride;
         Width = width;
         Height = height;
      }
      /// <summary>
      /// Writes the bitmap header and raw data to the memory stream.
      /// </summary>
      public Stream ToStream(ref MemoryStream ms, ref byte[] dataBuffer)
      {
         // dataBuffer and ms are passed by ref so the caller can reuse them across frames. Each is
         // replaced only when too small, or, for ms, when not writable or seekable.
         if (dataBuffer == null || dataBuffer.Length < Height * Stride)
         {
            dataBuffer = new byte[Height * Stride];
         }

         if (ms == null || !ms.CanWrite || !ms.CanSeek || ms.Capacity < dataBuffer.Length + 40)
         {
            // 40 bytes leave room for the 20-byte header of five ints. A 640 × 480 frame with
            // Stride 1920 needs 921600 data bytes, so the capacity is 921640.
            ms = new MemoryStream { Capacity = dataBuffer.Length + 40 };
         }

         // Copies the whole block including row padding, Height × Stride bytes.
         Marshal.Copy(Data, dataBuffer, 0, Height * Stride);

         // Writing starts at the beginning, so a reused stream is overwritten from its start, and
         // it is cut to this frame so no bytes of a larger earlier frame remain.
         ms.Seek(0, SeekOrigin.Begin);
         ms.SetLength(0);

         // The writer is not disposed, since disposing a BinaryWriter closes the stream it wraps.
         var bw = new BinaryWriter(ms);
         
         // The header order and sizes must match FromStream: five little-endian ints, then the
         // pixel data.
         bw.Write((int)Format);
         bw.Write(BitsPerPixel);
         bw.Write(Stride);
         bw.Write(Width);
         bw.Write(Height);
         bw.Write(dataBuffer, 0, Height * Stride);

         // Rewound so the caller reads from the header.
         ms.Seek(0, SeekOrigin.Begin);

         return ms;
      }
      /// <summary>
      /// Reads the bitmap from the stream and passes it to the action.
      /// </summary>
      public unsafe static void FromStream(Stream stream, Action<BitmapWrapper> action)
      {
         var br = new BinaryReader(stream);

         PixelFormat format = (PixelFormat)br.ReadInt32();
         int bitsPerPixel = br.ReadInt32();
         int stride = br.ReadInt32();
         int width = br.ReadInt32();
         int height = br.ReadInt32();

         // Every header value comes from the stream and is checked before anything is allocated or
         // addressed.
         if (bitsPerPixel <= 0 || stride <= 0 || width <= 0 || height <= 0)
         {
            throw new InvalidDataException("Bitmap header contains non-positive dimensions.");
         }

         // Long arithmetic keeps the products below from overflowing int for large headers.
         long pixelSize = ((bitsPerPixel - 1) / 8) + 1;

         // The byte count must fit the int argument of ReadBytes, and the last pixel's channel
         // bytes must fit in a row. For Bgr24 at width 640, 3 × 639 + 3 = 1920, so Stride must be
         // at least 1920.
         if ((long)height * stride > int.MaxValue || pixelSize * (width - 1) + GetChannelBytes(format) > stride)
         {
            throw new InvalidDataException("Bitmap header describes an inconsistent layout.");
         }

         // ReadBytes returns fewer bytes instead of throwing when the stream ends early.
         byte[] bytes = br.ReadBytes(height * stride);

         if (bytes.Length != height * stride)
         {
            throw new InvalidDataException("Bitmap data is shorter than described by its header.");
         }

         // The array is pinned only while the action runs, so neither the wrapper nor its Data
         // pointer may be kept after the action returns.
         fixed (byte* data = bytes)
         {
            var wrapper = new BitmapWrapper(null, (IntPtr)data, format, bitsPerPixel, stride, width, height);

            action.Invoke(wrapper);
         }
      }

      /// <summary>
      /// Bytes that GetPixel and SetPixel touch for each format. Gray8 and any unlisted value count
      /// as 1.
      /// </summary>
      private static int GetChannelBytes(PixelFormat format)
      {
         switch (format)
         {
            case PixelFormat.Rgba32:
            case PixelFormat.Bgra32:
            case PixelFormat.Pbgra32:
               return 4;
            case PixelFormat.Rgb32:
            case PixelFormat.Bgr32:
            case PixelFormat.Rgb24:
            case PixelFormat.Bgr24:
               return 3;
            case PixelFormat.Gray16:
               return 2;
            default:
               return 1;
         }
      }
      #endregion
      #region Properties.
      /// <summary>
      /// Image source object.
      /// </summary>
      public object Source { get; }
      /// <summary>
      /// Image data pointer.
      /// </summary>
      public IntPtr Data { get; }
      /// <summary>
      /// Pixel format.
      /// </summary>
      public PixelFormat Format { get; }
      /// <summary>
      /// Bits per pixel.
      /// </summary>
      public int BitsPerPixel { get; }
      /// <summary>
      /// The summarized width of all pixels in bytes.
      /// </summary>
      public int Stride { get; }
      /// <summary>
      /// Image width.
      /// </summary>
      public int Width { get; }
      /// <summary>
      /// Image height.
      /// </summary>
      public int Height { get; }
      #endregion
      #region Nested types.
      /// <summary>
      /// Represents a pixel format.
      /// </summary>
      public enum PixelFormat
      {
         /// <summary>
         /// 32 bits per pixel with the Rgb color format.
         /// </summary>
         Rgb32,
         /// <summary>
         /// 32 bits per pixel with the Bgr color format.
         /// </summary>
         Bgr32,
         /// <summary>
         /// 32 bits per pixel with the Rgba color format.
         /// </summary>
         Rgba32,
         /// <summary>
         /// 32 bits per pixel with the Bgra color format.
         /// </summary>
         Bgra32,
         /// <summary>
         /// 32 bits per pixel with the premultiplied Bgra color format.
         /// </summary>
         Pbgra32,
         /// <summary>
         /// 24 bits per pixel with the Rgb color format.
         /// </summary>
         Rgb24,
         /// <summary>
         /// 24 bits per pixel with the Bgr color format.
         /// </summary>
         Bgr24,
         /// <summary>
         /// 8 bits per pixel grayscale, where 0xff is full brightness and 0x00 is black.
         /// </summary>
         Gray8,
         /// <summary>
         /// 16 bits per pixel grayscale, where 0xffff is full brightness and 0x0000 is black.
         /// </summary>
         Gray16
      }
      /// <summary>
      /// Represents a color.
      /// </summary>
      public struct Color
      {
         /// <summary>
         /// The channel setters clamp to [0, 1], so every operator result saturates. A NaN passes
         /// the clamp unchanged.
         /// </summary>
         private float r;
         private float g;
         private float b;
         private float a;
         /// <summary>
         /// Gets or sets the R channel value in range [0; 1].
         /// </summary>
         public float R
         {
            get
            {
               return r;
            }
            set
            {
               r = value.Constraint(0, 1);
            }
         }
         /// <summary>
         /// Gets or sets the G channel value in range [0; 1].
         /// </summary>
         public float G
         {
            get
            {
               return g;
            }
            set
            {
               g = value.Constraint(0, 1);
            }
         }
         /// <summary>
         /// Gets or sets the B channel value in range [0; 1].
         /// </summary>
         public float B
         {
            get
            {
               return b;
            }
            set
            {
               b = value.Constraint(0, 1);
            }
         }
         /// <summary>
         /// Gets or sets the A channel value in range [0; 1].
         /// </summary>
         public float A
         {
            get
            {
               return a;
            }
            set
            {
               a = value.Constraint(0, 1);
            }
         }

         /// <summary>
         /// The operators act on alpha as well as colour. Multiplying an opaque colour by 2 keeps A
         /// at 1 only because of the clamp.
         /// </summary>
         public static Color operator *(Color lhs, float rhs)
         {
            return new Color()
            {
               R = lhs.R * rhs,
               G = lhs.G * rhs,
               B = lhs.B * rhs,
               A = lhs.A * rhs
            };
         }
         public static Color operator /(Color lhs, float rhs)
         {
            return new Color()
            {
               R = lhs.R / rhs,
               G = lhs.G / rhs,
               B = lhs.B / rhs,
               A = lhs.A / rhs
            };
         }
         public static Color operator +(Color lhs, float rhs)
         {
            return new Color()
            {
               R = lhs.R + rhs,
               G = lhs.G + rhs,
               B = lhs.B + rhs,
               A = lhs.A + rhs
            };
         }
         public static Color operator -(Color lhs, float rhs)
         {
            return new Color()
            {
               R = lhs.R - rhs,
               G = lhs.G - rhs,
               B = lhs.B - rhs,
               A = lhs.A - rhs
            };
         }

         public static Color operator +(Color lhs, Color rhs)
         {
            return new Color()
            {
               R = lhs.R + rhs.R,
               G = lhs.G + rhs.G,
               B = lhs.B + rhs.B,
               A = lhs.A + rhs.A
            };
         }
         public static Color operator -(Color lhs, Color rhs)
         {
            return new Color()
            {
               R = lhs.R - rhs.R,
               G = lhs.G - rhs.G,
               B = lhs.B - rhs.B,
               A = lhs.A - rhs.A
            };
         }
      }
      #endregion
   }
}
