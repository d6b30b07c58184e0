/*
 * Extension methods that move raw bytes, UTF-8 strings, 32-bit integers and floats over a
 * SerialPort, plus saving and restoring a port's settings as XML. Every typed read goes through
 * ReadExactlyNBytes, which blocks until the requested byte count has arrived. Every typed write
 * sends the value's full byte image in one Write call. ToXElement and CreateFromXElement use the
 * same attribute names, taken from nameof on SerialPort properties, so one reads what the other
 * writes.
 */
using System;
using System.Text;
using System.Xml.Linq;
using System.Threading;
using System.IO.Ports;

namespace Mivinia.AutomationTools.Utility
{
    public static class SerialPortHelper
    {
        public static class BaudRates
        {
            public const int Baudrate75 = 75;
            public const int Baudrate150 = 150;
            public const int Baudrate300 = 300;
            public const int Baudrate600 = 600;
            public const int Baudrate1200 = 1200;
            public const int Baudrate2400 = 2400;
            public const int Baudrate4800 = 4800;
            public const int Baudrate9600 = 9600;
            public const int Baudrate19200 = 19200;
            public const int Baudrate38400 = 38400;
            public const int Baudrate57600 = 57600;
            public const int Baudrate115200 = 115200;
            public const int Baudrate230400 = 230400;

            /// <summary>
            /// The same constants in ascending order, from 75 to 230400.
            /// </summary>
            public static readonly int[] Values =
            {
                Baudrate75,
                Baudrate150,
                Baudrate300,
                Baudrate600,
                Baudrate1200,
                Baudrate2400,
                Baudrate4800,
                Baudrate9600,
                Baudrate19200,
                Baudrate38400,
                Baudrate57600,
                Baudrate115200,
                Baudrate230400
            };
        }

        /// <summary>
        /// SerialPort.Read may return fewer bytes than asked for, so the loop keeps filling the
        /// rest of buffer until count bytes have arrived. buffer must hold at least count bytes,
        /// and a count of 0 returns at once. A read that outlasts ReadTimeout throws
        /// TimeoutException, and the bytes already read stay in buffer.
        /// </summary>
        public static void ReadExactlyNBytes(this SerialPort serialPort, byte[] buffer, int count)
        {
            var offset = 0;
            while (offset < count)
            {
                offset += serialPort.Read(buffer, offset, count - offset);
            }
        }

        public static string ReadString(this SerialPort serialPort, int length)
        {
            // length counts bytes, not characters: a character that UTF-8 encodes as two bytes
            // uses two of them, and a length of 0 returns an empty string without reading.
            var stringBytes = new byte[length];
            serialPort.ReadExactlyNBytes(stringBytes, length);
            return Encoding.UTF8.GetString(stringBytes, 0, stringBytes.Length);
        }

        public static void Write(this SerialPort serialPort, byte[] bytes)
        {
            serialPort.Write(bytes, 0, bytes.Length);
        }

        public static void WriteByte(this SerialPort serialPort, byte value)
        {
            serialPort.Write(new[] { value }, 0, 1);
        }

        public static int ReadInt32(this SerialPort serialPort)
        {
            var int32Bytes = new byte[sizeof(int)];
            serialPort.ReadExactlyNBytes(int32Bytes, sizeof(int));
            // BitConverter uses the machine's byte order, so the peer must use the same order; on
            // a little-endian machine the value 1 travels as the bytes 01 00 00 00.
            return BitConverter.ToInt32(int32Bytes, 0);
        }

        public static void WriteInt32(this SerialPort serialPort, int value)
        {
            // Counterpart of ReadInt32, with the same byte order.
            serialPort.Write(BitConverter.GetBytes(value), 0, sizeof(int));
        }

        public static float ReadSingle(this SerialPort serialPort)
        {
            var floatBytes = new byte[sizeof(float)];
            serialPort.ReadExactlyNBytes(floatBytes, sizeof(float));
            return BitConverter.ToSingle(floatBytes, 0);
        }

        public static void WriteSingle(this SerialPort serialPort, float value)
        {
            // Same byte-order rule as the integer pair; the four bytes are the IEEE 754
            // single-precision image of the value.
            serialPort.Write(BitConverter.GetBytes(value), 0, sizeof(float));
        }

        /// <summary>
        /// Discards whatever is buffered, waits periodInMilliseconds, and repeats while new bytes
        /// arrived during the wait. It returns only after one whole period passes with nothing
        /// received, so a steady stream keeps it looping.
        /// </summary>
        public static void IgnoreIncomingMessages(this SerialPort serialPort, int periodInMilliseconds)
        {
            do
            {
                serialPort.DiscardInBuffer();
                Thread.Sleep(periodInMilliseconds);
            } while (serialPort.BytesToRead > 0);
        }

        /// <summary>
        /// Enum settings such as Parity, StopBits and Handshake are written by name, and the
        /// booleans and integers as XML text, for CreateFromXElement to read back.
        /// </summary>
        public static XElement ToXElement(this SerialPort serialPort, string name)
        {
            return new XElement(name,
                new XAttribute(nameof(serialPort.PortName), serialPort.PortName),
                new XAttribute(nameof(serialPort.BaudRate), serialPort.BaudRate),
                new XAttribute(nameof(serialPort.DataBits), serialPort.DataBits),
                new XAttribute(nameof(serialPort.StopBits), serialPort.StopBits),
                new XAttribute(nameof(serialPort.DiscardNull), serialPort.DiscardNull),
                new XAttribute(nameof(serialPort.DtrEnable), serialPort.DtrEnable),
                new XAttribute(nameof(serialPort.RtsEnable), serialPort.RtsEnable),
                new XAttribute(nameof(serialPort.Handshake), serialPort.Handshake),
                new XAttribute(nameof(serialPort.Parity), serialPort.Parity),
                new XAttribute(nameof(serialPort.NewLine), serialPort.NewLine),
                new XAttribute(nameof(serialPort.ReadBufferSize), serialPort.ReadBufferSize),
                new XAttribute(nameof(serialPort.WriteBufferSize), serialPort.WriteBufferSize),
                new XAttribute(nameof(serialPort.ReadTimeout), serialPort.ReadTimeout),
                new XAttribute(nameof(serialPort.WriteTimeout), serialPort.WriteTimeout));
        }

        /// <summary>
        /// Every attribute must be present, since a missing one makes .Value or the explicit cast
        /// throw. The port is only constructed here, not opened.
        /// </summary>
        public static SerialPort CreateFromXElement(XElement element)
        {
            return new SerialPort(
                element.Attribute(nameof(SerialPort.PortName)).Value,
                (int)element.Attribute(nameof(SerialPort.BaudRate)),
                element.Attribute(nameof(SerialPort.Parity)).Value.ParseStrong<Parity>(),
                (int)element.Attribute(nameof(SerialPort.DataBits)),
                element.Attribute(nameof(SerialPort.StopBits)).Value.ParseStrong<StopBits>())
            {
                // Settings that the SerialPort constructor does not take are set through the
                // object initializer.
                DiscardNull = (bool)element.Attribute(nameof(SerialPort.DiscardNull)),
                DtrEnable = (bool)element.Attribute(nameof(SerialPort.DtrEnable)),
                RtsEnable = (bool)element.Attribute(nameof(SerialPort.RtsEnable)),
                Handshake = element.Attribute(nameof(SerialPort.Handshake)).Value.ParseStrong<Handshake>(),
                NewLine = element.Attribute(nameof(SerialPort.NewLine)).Value,
                ReadBufferSize = (int)element.Attribute(nameof(SerialPort.ReadBufferSize)),
                WriteBufferSize = (int)element.Attribute(nameof(SerialPort.WriteBufferSize)),
                ReadTimeout = (int)element.Attribute(nameof(SerialPort.ReadTimeout)),
                WriteTimeout = (int)element.Attribute(nameof(SerialPort.WriteTimeout))
            };
        }
    }
}
