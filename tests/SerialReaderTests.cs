/*
 * Tests SerialReader against a Device fixture: choosing a port, framing and timing out commands,
 * rejecting malformed replies, reader and card commands, waking from sleep, and the debug trace
 * file. Most tests open the reader through the fixture, while the framing tests read and write the
 * other end of the line themselves through device.Peer.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Dalsavan.RFID.HF.Tests
{
    public class SerialReaderTests
    {
        /// <summary>
        /// Overrides GetPortNames so that Open picks from the list given to the constructor.
        /// </summary>
        private class ListedPorts : SerialReader
        {
            private readonly string[] ports;

            public ListedPorts(params string[] ports)
            {
                this.ports = ports;
            }

            public override string[] GetPortNames()
            {
                return ports;
            }
        }

        [Fact]
        public void ProtocolNeedsAnOpenReader()
        {
            var reader = new SerialReader();
            // A reader that was never opened throws a plain Exception with this exact message.
            var e = Assert.Throws<Exception>(() => reader.Protocol('v', 100));
            Assert.Equal("Reader is not open", e.Message);
        }

        [Fact]
        public void OpenTakesTheLastListedPort()
        {
            // An empty port list makes Open fail. With two ports, Open must take the last one,
            // since only device.Port leads to a working reader.
            Assert.Equal("No port com found", Assert.Throws<Exception>(() => new ListedPorts().Open()).Message);
            using (var device = new Device())
            {
                var reader = new ListedPorts("/dev/null-port", device.Port);
                reader.Open();
                Assert.True(reader.IsOpen);
                Assert.Equal(0, reader.BytesToRead);
                Assert.StartsWith("HF stand-in reader", reader.GetVersion());
                reader.Close();
                Assert.False(reader.IsOpen);
            }
        }

        [Fact]
        public void FrameGoesOutAndTimesOutWithoutReply()
        {
            // Nothing answers on the line, so Protocol must time out, yet the frame it sent can
            // still be read from device.Peer.
            using (var device = new Device(false))
            using (var peer = new FileStream(device.Peer, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                var reader = device.Open();
                Assert.Throws<TimeoutException>(() => reader.Protocol('v', 200));
                byte[] frame = new byte[6];
                Assert.Equal(6, peer.Read(frame, 0, 6));
                // The frame is STX 0x02, three bytes, a check byte and ETX 0x03. Here 0x76 is 'v',
                // and 0x88 equals 0xFF ^ 0x01 ^ 0x76.
                Assert.Equal(new byte[] { 0x02, 0xFF, 0x01, 0x76, 0x88, 0x03 }, frame);
                reader.Close();
            }
        }

        /// <summary>
        /// Each reply breaks one rule: a wrong first byte, a check byte of 0x00, or a correct check
        /// byte 0xAD (0xFF ^ 0x01 ^ 0x53) followed by 0x04 instead of ETX.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x01 }, "Wrong STX")]
        [InlineData(new byte[] { 0x02, 0xFF, 0x01, 0x53, 0x00, 0x03 }, "Wrong checksum")]
        [InlineData(new byte[] { 0x02, 0xFF, 0x01, 0x53, 0xAD, 0x04 }, "Wrong ETX")]
        public void BadRepliesAreCommunicationErrors(byte[] reply, string fault)
        {
            using (var device = new Device(false))
            using (var peer = new FileStream(device.Peer, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                var reader = device.Open();
                peer.Write(reply, 0, reply.Length);
                peer.Flush();
                // The specific fault comes back as the inner exception of a generic communication
                // error.
                var e = Assert.Throws<Exception>(() => reader.Protocol('v', 500));
                Assert.Equal("Communication error", e.Message);
                Assert.Equal(fault, e.InnerException.Message);
                reader.Close();
            }
        }

        [Fact]
        public void ReaderCommands()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new Contactless(reader);
                Assert.StartsWith("HF stand-in reader", reader.GetVersion());
                // WriteEeprom answers with the stored byte, and reading address 0x10 back must
                // give the same value.
                Assert.Equal(new byte[] { 0x5A }, reader.WriteEeprom(0x10, 0x5A));
                Assert.Equal(new byte[] { 0x5A }, reader.ReadEeprom(0x10));
                // With the field off, Select gets the one-byte 'N' reply instead of a four-byte
                // answer.
                reader.FieldPowerOff();
                Assert.Equal(new[] { (byte)'N' }, card.Select());
                reader.FieldPowerOn();
                Assert.Equal(4, card.Select().Length);
            }
        }

        [Fact]
        public void ResetAndFieldResetWakeHaltedCards()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new Contactless(reader);
                // The two resets run in turn, and the second pass starts from whatever state the
                // first reset left.
                foreach (Action reset in new Action[] { reader.Reset, reader.FieldReset })
                {
                    card.Select();
                    card.HALTA();
                    card.Select();
                    card.HALTA();
                    // After two select-and-halt rounds, Select answers 'N' until the reset runs.
                    Assert.Equal(new[] { (byte)'N' }, card.Select());
                    reset();
                    Assert.Equal(4, card.Select().Length);
                }
            }
        }

        [Fact]
        public void SleepingReaderIsWokenByTheNextCommand()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                // The 'd','s' command gives an empty reply, and the two version requests after it
                // check that the reader answers again and keeps answering.
                Assert.Empty(reader.Protocol('d', 's'));
                Assert.StartsWith("HF stand-in reader", reader.GetVersion());
                Assert.StartsWith("HF stand-in reader", reader.GetVersion());
            }
        }

        [Fact]
        public void DebugTraceWritesCrLfOnlyWhenActivated()
        {
            // Removing debug.txt first stops a file from an earlier run from satisfying the
            // checks.
            File.Delete("debug.txt");
            var reader = new SerialReader();
            reader.FilePrint("off\n");
            Assert.False(File.Exists("debug.txt"));
            reader.DebugActivated = true;
            // Each \n is written as \r\n, and successive calls append to the same file.
            reader.FilePrint("\nSend: <76>\n");
            reader.FilePrint("Receive: <53>\n");
            Assert.Equal("\r\nSend: <76>\r\nReceive: <53>\r\n", File.ReadAllText("debug.txt"));
            File.Delete("debug.txt");
        }
    }
}
