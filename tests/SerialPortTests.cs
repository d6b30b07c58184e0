/*
 * Tests the SerialPort extension helpers on two pseudo-terminals linked by socat, so whatever one
 * end writes the other can read. WithPortPair starts socat and waits up to 10 seconds for both
 * link files. It then opens both ends at 115200 baud with 5-second timeouts, runs the test body
 * and kills socat afterwards. The last test checks attribute validation in
 * SerialPortHelper.CreateFromXElement without opening any port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class SerialPortTests
    {
        /// <summary>
        /// Two ends of a pty pair made by socat, standing in for a device and its far end.
        /// </summary>
        private static void WithPortPair(Action<SerialPort, SerialPort> action)
        {
            var directory = TestHelper.NewDirectory();
            var nearName = Path.Combine(directory, "near");
            var farName = Path.Combine(directory, "far");
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={nearName} pty,raw,echo=0,link={farName}") { UseShellExecute = false });
            try
            {
                var watch = Stopwatch.StartNew();
                // If the links never appear, the loop gives up after 10 seconds and Open then
                // fails on the missing device.
                while (!(File.Exists(nearName) && File.Exists(farName)) && watch.ElapsedMilliseconds < 10000)
                    Thread.Sleep(20);

                using (var near = new SerialPort(nearName, SerialPortHelper.BaudRates.Baudrate115200) { ReadTimeout = 5000, WriteTimeout = 5000 })
                using (var far = new SerialPort(farName, SerialPortHelper.BaudRates.Baudrate115200) { ReadTimeout = 5000, WriteTimeout = 5000 })
                {
                    near.Open();
                    far.Open();
                    action(near, far);
                }
            }
            finally
            {
                // socat is killed in finally, so a failed assertion does not leave it running and
                // holding the ptys.
                socat.Kill();
                socat.WaitForExit();
            }
        }

        [Fact]
        public void ValuesWrittenOnOneEndAreReadOnTheOther()
        {
            WithPortPair((near, far) =>
            {
                var text = "Grüße, port";
                // Values are written back to back and read in the same order: four bytes for the
                // Int32, then four for the Single. The array 1,2,3 and the single byte 4 are then
                // read together as one 4-byte block.
                near.WriteInt32(-123456);
                near.WriteSingle(2.5f);
                near.Write(new byte[] { 1, 2, 3 });
                near.WriteByte(4);
                near.Write(Encoding.UTF8.GetBytes(text));

                Assert.Equal(-123456, far.ReadInt32());
                Assert.Equal(2.5f, far.ReadSingle());
                var bytes = new byte[4];
                far.ReadExactlyNBytes(bytes, 4);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, bytes);
                // ReadString takes a byte count, not a character count. "Grüße, port" has 11
                // characters, but ü and ß take two bytes each in UTF-8, so it needs 13 bytes.
                Assert.Equal(text, far.ReadString(Encoding.UTF8.GetByteCount(text)));
            });
        }

        [Fact]
        public void IgnoredMessagesLeaveNothingToRead()
        {
            WithPortPair((near, far) =>
            {
                near.Write(new byte[] { 9, 9, 9 });
                // The pause lets the three bytes arrive before IgnoreIncomingMessages discards
                // them. A byte written afterwards still reaches the far end.
                Thread.Sleep(100);

                far.IgnoreIncomingMessages(50);

                Assert.Equal(0, far.BytesToRead);
                near.WriteByte(7);
                Assert.Equal(7, far.ReadByte());
            });
        }

        /// <summary>
        /// Built by hand: Mono's SerialPort does not implement DiscardNull, so ToXElement and a
        /// complete CreateFromXElement cannot run here; the attribute checks come before it.
        /// </summary>
        [Fact]
        public void PortSettingsElementWithAMissingOrUnknownValueThrows()
        {
            var element = XElement.Parse("<Port PortName='/dev/ttyS7' Parity='Even' DataBits='7' StopBits='Two' />");

            // Without a BaudRate attribute the helper throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => SerialPortHelper.CreateFromXElement(element));

            element.SetAttributeValue("BaudRate", 57600);
            element.SetAttributeValue("Parity", "7");
            // With BaudRate present but Parity set to "7", which names no Parity member, the
            // helper throws ArgumentException.
            Assert.Throws<ArgumentException>(() => SerialPortHelper.CreateFromXElement(element));
        }
    }
}
