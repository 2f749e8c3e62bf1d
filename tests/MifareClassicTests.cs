/*
 * Tests MifareClassic logins, multi-block reads and value-block arithmetic, each against a fresh
 * Device. They start from the all-FF transport key, which both unwritten sector trailers and the
 * reader's erased EEPROM hold.
 */
using System;
using System.Linq;
using Xunit;

namespace Dalsavan.RFID.HF.Tests
{
    public class MifareClassicTests
    {
        private static readonly byte[] TransportKey = Enumerable.Repeat((byte)0xFF, 6).ToArray();

        [Fact]
        public void LoginWithCustomAndReaderKeys()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new MifareClassic(reader);
                card.Select();
                Assert.Equal(new[] { (byte)'L' }, card.AuthenticateWithCustomKey(2, 0xBB, TransportKey));
                Assert.Equal(16, card.ReadBlock(8).Length);
                // A failed login also clears the earlier login to sector 2, so the read of block 8
                // that follows now fails too.
                Assert.Equal(new[] { (byte)'F' }, card.AuthenticateWithCustomKey(2, 0xAA, new byte[6]));
                Assert.Equal(new[] { (byte)'F' }, card.ReadBlock(8));
                // Master key 0 is the six EEPROM bytes from 0x80, which equal the transport key
                // while erased. Overwriting the first of them with 0x00 makes the same login fail.
                Assert.Equal(new[] { (byte)'L' }, card.AuthenticateWithMasterKey(2, 0));
                reader.WriteEeprom(0x80, 0x00);
                Assert.Equal(new[] { (byte)'F' }, card.AuthenticateWithMasterKey(2, 0));
            }
        }

        [Fact]
        public void ValueBlocks()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new MifareClassic(reader);
                card.Select();
                card.AuthenticateWithCustomKey(1, 0xAA, TransportKey);
                // Blocks 4 to 7 form sector 1, so a single login covers them all. The value goes
                // 100, then +20 to 120, then -5 to 115, and the copy to block 6 keeps 115.
                Assert.Equal(BitConverter.GetBytes(100), card.WriteValueBlock(4, BitConverter.GetBytes(100)));
                Assert.Equal(BitConverter.GetBytes(120), card.IncValueBlock(4, BitConverter.GetBytes(20)));
                Assert.Equal(BitConverter.GetBytes(115), card.DecValueBlock(4, BitConverter.GetBytes(5)));
                Assert.Equal(BitConverter.GetBytes(115), card.CopyValueBlock(4, 6));
                Assert.Equal(BitConverter.GetBytes(115), card.ReadValueBlock(6));
                // Block 5 was never written, so its zeros fail the value-block check that each
                // inverse byte is the complement of its value byte.
                Assert.Equal(new[] { (byte)'F' }, card.ReadValueBlock(5));
            }
        }

        [Fact]
        public void ReadsMultipleBlocks()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new MifareClassic(reader);
                card.Select();
                card.AuthenticateWithCustomKey(3, 0xAA, TransportKey);
                byte[] all = Enumerable.Range(0, 48).Select(i => (byte)i).ToArray();
                for (int i = 0; i < 3; i++) card.WriteBlock((byte)(12 + i), all.Skip(16 * i).Take(16).ToArray());
                // Blocks 12 to 14 lie in sector 3. One call returns all 48 bytes in block order, 0
                // to 47.
                Assert.Equal(all, card.ReadMultipleBlocks(12, 3));
            }
        }
    }
}
