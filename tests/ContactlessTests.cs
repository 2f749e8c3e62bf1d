/*
 * xUnit tests of Contactless and MifareClassic, each against a fresh Device holding two cards.
 * They cover choosing between the cards, halt and wake-up, a block write read back, and ISO
 * 14443-4 framing with and without a CID. The assertions compare raw reply bytes, so they pin down
 * both the length and PCB framing that Contactless returns and the one-byte status codes.
 */
using System.Linq;
using Xunit;

namespace Dalsavan.RFID.HF.Tests
{
    public class ContactlessTests
    {
        private static readonly byte[] No = { (byte)'N' };

        [Fact]
        public void SelectsOneOfTwoCards()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new Contactless(reader);
                byte[] first = card.Select();
                // Both present UIDs come back to back, four bytes each. The first UID equals the
                // one Select returned because both take the cards in the same order.
                byte[] list = card.MultitagList();
                Assert.Equal(8, list.Length);
                Assert.Equal(first, list.Take(4));
                byte[] second = list.Skip(4).ToArray();
                Assert.Equal(second, card.MultitagSelect(second));
                // HighspeedSelect takes the first present card again, so it gives the first UID
                // even after the second card was selected.
                Assert.Equal(first, card.HighspeedSelect());
            }
        }

        [Fact]
        public void HaltedCardsAnswerOnlyWupa()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new Contactless(reader);
                // The answer is a length byte 0x02 followed by the ATQA 04 00.
                Assert.Equal(new byte[] { 0x02, 0x04, 0x00 }, card.REQA());
                card.Select();
                Assert.Equal(new[] { (byte)'S' }, card.HALTA());
                card.Select();
                card.HALTA();
                // Each Select took a different card, because a halted card is skipped, so both
                // cards are now halted. With nothing selected, HALTA and Select both answer 'N'.
                Assert.Equal(No, card.HALTA());
                Assert.Equal(No, card.Select());
                // Halted cards ignore REQA, giving a zero-length answer, while WUPA wakes them so
                // that Select finds a card again.
                Assert.Equal(new byte[] { 0x00 }, card.REQA());
                Assert.Equal(new byte[] { 0x02, 0x04, 0x00 }, card.WUPA());
                Assert.Equal(4, card.Select().Length);
            }
        }

        [Fact]
        public void WrittenBlockIsReadBack()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new MifareClassic(reader);
                byte[] data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                card.Select();
                card.AuthenticateWithCustomKey(1, 0xAA, Enumerable.Repeat((byte)0xFF, 6).ToArray());
                Assert.Equal(data, card.WriteBlock(5, data));
                Assert.Equal(data, card.ReadBlock(5));
            }
        }

        [Fact]
        public void RatsWithCidThenPpsAndTogglingBlocks()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new Contactless(reader);
                card.Select();
                // 0x51 asks for CID 1 in its low nibble. The five ATS bytes plus the leading
                // length byte make six, and PCB 0x0A is an I-block with the CID flag and block
                // number 0.
                Assert.Equal(6, card.RATS(0x51).Length);
                Assert.True(card.CIDUsed);
                Assert.Equal(1, card.CID);
                Assert.Equal(0x0A, card.PCB);
                Assert.Equal(new byte[] { 0x01, 0xD1 }, card.PPS());
                // The reply echoes PCB, then CID 1, then status 0x90 for command 0xAA. The
                // block-number bit then flips, 0x0A to 0x0B and back.
                Assert.Equal(new byte[] { 0x03, 0x0A, 0x01, 0x90 }, card.TCLAPDUWrapper(new byte[] { 0xAA }));
                Assert.Equal(0x0B, card.PCB);
                Assert.Equal(new byte[] { 0x03, 0x0B, 0x01, 0x90 }, card.TCLAPDUWrapper(new byte[] { 0xAA }));
                Assert.Equal(0x0A, card.PCB);
                // Selecting again drops layer 4 and the CID, so the frame shrinks to PCB 0x02 with
                // no CID byte, and the next PCB is 0x03.
                card.HighspeedSelect();
                Assert.False(card.CIDUsed);
                Assert.Equal(new byte[] { 0x02, 0x02, 0x90 }, card.TCLAPDUWrapper(new byte[] { 0xAA }));
                Assert.Equal(0x03, card.PCB);
            }
        }
    }
}
