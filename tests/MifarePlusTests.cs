/*
 * Tests MifarePlus personalisation, AES first and following authentication, and MAC-protected
 * reads and writes against a fresh Device. Personalised selects at layer 4, stores Key through
 * WritePerso(3, 0x0B) and commits. The later tests authenticate with address bytes 0x40, 0x07, so
 * they depend on both naming the same key. Read answers are cut with Skip(3) past count, PCB and
 * status, and with Take past the trailing 8-byte MAC.
 */
using System.Linq;
using Xunit;

namespace Dalsavan.RFID.HF.Tests
{
    public class MifarePlusTests
    {
        private static readonly byte[] Key = Enumerable.Range(0x20, 16).Select(i => (byte)i).ToArray();
        private static readonly byte[] Data = Enumerable.Range(0x60, 16).Select(i => (byte)i).ToArray();
        private static readonly byte[] PcdCap2 = { 1, 2, 3, 4, 5, 6 };

        /// <summary>
        /// The status byte of a T=CL answer without CID: count, PCB, status, data.
        /// </summary>
        private static byte Status(byte[] apdu)
        {
            return apdu[2];
        }

        private static MifarePlus Personalised(Reader reader)
        {
            var card = new MifarePlus(reader);
            card.HighspeedSelect();
            // The perso write must come before CommitPerso, because after the commit the card
            // refuses any further perso write.
            card.WritePerso(3, 0x0B, Key);
            card.CommitPerso();
            return card;
        }

        [Fact]
        public void PersonalisationEndsWithCommit()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = new MifarePlus(reader);
                card.HighspeedSelect();
                Assert.Equal(0x90, Status(card.WritePerso(3, 0x0B, new byte[16])));
                Assert.Equal(0x90, Status(card.WritePersoAddr(0x40, 0x07, Key)));
                Assert.Equal(0x90, Status(card.CommitPerso()));
                // After the commit the perso write is refused with a status other than 0x90, while
                // authentication with the key stored before the commit succeeds.
                Assert.NotEqual(0x90, Status(card.WritePersoAddr(0x40, 0x07, new byte[16])));
                Assert.Equal(0x90, Status(card.FirstAuthenticate(Key, 0x40, 0x07, PcdCap2)));
            }
        }

        [Fact]
        public void FirstAuthenticateChecksTheKey()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = Personalised(reader);
                byte[] wrong = card.FirstAuthenticate(new byte[16], 0x40, 0x07, PcdCap2);
                // A wrong key may end the exchange with either an empty answer or an error status,
                // so both are accepted. The correct key still works straight after.
                Assert.True(wrong.Length == 0 || Status(wrong) != 0x90);
                Assert.Equal(0x90, Status(card.FirstAuthenticate(Key, 0x40, 0x07, PcdCap2)));
                card.WritePlainMacOnResponseMacOnCommand(4, Data);
                // A first authentication without PcdCap2 starts a new session with fresh TI and
                // counters. The block written in the earlier session is still there to read back.
                Assert.Equal(0x90, Status(card.FirstAuthenticate(Key, 0x40, 0x07)));
                Assert.Equal(Data, card.ReadPlainMacOnResponseMacOnCommand(4, 1).Skip(3).Take(16));
            }
        }

        [Fact]
        public void FollowingAuthenticationKeepsTheSession()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = Personalised(reader);
                card.FirstAuthenticate(Key, 0x40, 0x07, PcdCap2);
                card.WritePlainMacOnResponseMacOnCommand(4, Data);
                // A following authentication keeps TI and both counters and only renews the
                // session keys, so the MACed read right after it must still verify.
                Assert.Equal(0x90, Status(card.FollowingAuthentication(Key, 0x40, 0x07)));
                Assert.Equal(Data, card.ReadPlainMacOnResponseMacOnCommand(4, 1).Skip(3).Take(16));
            }
        }

        [Fact]
        public void PlainWriteIsReadBackWithMacs()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = Personalised(reader);
                card.FirstAuthenticate(Key, 0x40, 0x07, PcdCap2);
                // 32 bytes fill blocks 8 and 9 in one write. Reading two blocks returns both, and
                // reading one returns only block 8.
                byte[] two = Data.Concat(Key).ToArray();
                Assert.Equal(0x90, Status(card.WritePlainMacOnResponseMacOnCommand(8, two)));
                Assert.Equal(two, card.ReadPlainMacOnResponseMacOnCommand(8, 2).Skip(3).Take(32));
                Assert.Equal(Data, card.ReadPlainMacOnResponseMacOnCommand(8, 1).Skip(3).Take(16));
            }
        }

        [Fact]
        public void EncryptedWriteIsReadBackPlain()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = Personalised(reader);
                card.FirstAuthenticate(Key, 0x40, 0x07, PcdCap2);
                // This read raises the read counter to 1. Because the command IV of the encrypted
                // write is built from TI and both counters, the later read matches Data only if
                // MifarePlus tracked that count.
                card.ReadPlainMacOnResponseMacOnCommand(4, 1);
                Assert.Equal(0x90, Status(card.WriteEncryptedMacOnResponseMacOnCommand(4, Data)));
                Assert.Equal(0x90, Status(card.WriteEncryptedMacOnResponseMacOnCommand(5, Key)));
                Assert.Equal(Data.Concat(Key), card.ReadPlainMacOnResponseMacOnCommand(4, 2).Skip(3).Take(32));
            }
        }

        [Fact]
        public void ResetAuthenticationEndsTheSession()
        {
            using (var device = new Device())
            using (var reader = device.Open())
            {
                var card = Personalised(reader);
                card.FirstAuthenticate(Key, 0x40, 0x07, PcdCap2);
                Assert.Equal(0x90, Status(card.ResetAuthentication()));
                // Once the session keys are gone, the MACed read is refused, and the call returns
                // no bytes.
                Assert.Empty(card.ReadPlainMacOnResponseMacOnCommand(4, 1));
            }
        }
    }
}
