/*
 * Parses three arguments, draws a frame into a pinned buffer and serialises it with BitmapWrapper.
 * A WcfServer then hosts it on the loopback address, and a WcfClient proxy fetches and decodes it.
 * The nested using blocks create the server before the client and dispose them in reverse order.
 * Run and Connect are called inside the blocks, and Disconnect and Close are called before
 * disposal.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Mivinia.AutomationTools.Utility;
using Mivinia.AutomationTools.Utility.Wcf;
using Mivinia.AutomationTools.Utility.Wcf.ServiceContracts;

namespace Mivinia.AutomationTools.Example
{
    /// <summary>
    /// Draws a Bgr24 frame, serves it over net.tcp, fetches it back as a client and prints its size
    /// and tone diagram. Arguments: width height port.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each GetStream call wraps the same byte array in a new MemoryStream without copying it,
        /// so every caller reads the frame from its first byte.
        /// </summary>
        private class FrameService : IGetStream
        {
            private readonly byte[] frame;

            public FrameService(byte[] frame)
            {
                this.frame = frame;
            }

            public Stream GetStream() => new MemoryStream(frame);
        }

        public static int Main(string[] args)
        {
            // All three arguments must parse, or the program prints usage and returns exit code 2.
            // The port is parsed as uint, so a negative port is rejected here.
            if (args.Length != 3 || !int.TryParse(args[0], out int width) || !int.TryParse(args[1], out int height) || !uint.TryParse(args[2], out uint port))
            {
                Console.Error.WriteLine("usage: Example <width> <height> <port>");
                return 2;
            }

            var url = new NetTcpUrl("127.0.0.1", port, "Frame");
            using (var server = new WcfServer<IGetStream>(new FrameService(DrawFrame(width, height)), url))
            using (var client = new WcfClient<IGetStream>(url))
            {
                // Run comes before Connect so that the service is listening at url when the client
                // attaches.
                server.Run();
                client.Connect();

                // FromStream passes the decoded frame to the callback. The tone diagram's entries
                // are printed sorted by brightness key, each with its pixel count.
                BitmapWrapper.FromStream(client.Proxy.GetStream(), frame =>
                {
                    Console.WriteLine($"Frame: {frame.Width} x {frame.Height}, {frame.Format}");
                    foreach (var tone in frame.GetToneDiagram(4).OrderBy(tone => tone.Key))
                        Console.WriteLine($"Brightness {tone.Key:0.000}: {tone.Value} pixels");
                });

                client.Disconnect();
                server.Close();
            }

            return 0;
        }

        /// <summary>
        /// A horizontal red and a vertical green gradient, written as BitmapWrapper's stream.
        /// </summary>
        private static byte[] DrawFrame(int width, int height)
        {
            // Rounds each row up to a multiple of 4 bytes. For example, width 5 gives 15 bytes,
            // and (15 + 3) / 4 * 4 = 16.
            int stride = (width * 3 + 3) / 4 * 4;
            var pixels = new byte[stride * height];
            // Pinning keeps the array's address fixed while BitmapWrapper writes through the
            // pointer; the finally block unpins it even if drawing throws.
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                var frame = new BitmapWrapper(pixels, handle.AddrOfPinnedObject(), BitmapWrapper.PixelFormat.Bgr24, 24, stride, width, height);
                for (int x = 0; x < width; x++)
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Red rises across columns and green down rows, while blue stays at one
                        // half. For example, pixel (2, 0) of a 4-wide frame gets R = 2 / 4 = 0.5
                        // and G = 0.
                        frame.SetPixel(x, y, new BitmapWrapper.Color { R = (float)x / width, G = (float)y / height, B = 0.5f, A = 1 });
                    }
                }

                // Both are passed as null by reference and ToStream fills them in; only the
                // stream's bytes are returned.
                MemoryStream stream = null;
                byte[] buffer = null;
                frame.ToStream(ref stream, ref buffer);
                return stream.ToArray();
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
