// Stand-in for the HF RFID reader device and the two cards in its field: the reader's firmware,
// run by mono behind a pty (socat PTY,link=PATH,raw,echo=0 EXEC:"mono ReaderDevice.exe"). It
// reads request frames (STX, station, length, payload, BCC, ETX) on standard input and writes
// reply frames of the same layout on standard output, each computed from the request and from
// its state: EEPROM, field, sleep, and per card its blocks, keys, selection, halt and the
// MIFARE Plus card side of src/mifareplus.cs (AES by the framework, CMAC by BouncyCastle).
// One-byte replies: 'N' no card, 'F' failure, 'S' done, 'L' logged in. Classic key types are
// 0xAA (key A) and 0xBB (key B); a one-byte key n names the key the reader holds in EEPROM at
// 0x80 + 6n (erased EEPROM holds FF FF FF FF FF FF, the transport key).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace Dalsavan.RFID.HF.Stubs
{
    internal class Card
    {
        public byte[] Uid = ReaderDevice.Random(4);
        public bool Halted, Layer4, Committed;
        public int Cid, AuthSector = -1;
        public readonly Dictionary<int, byte[]> Memory = new Dictionary<int, byte[]>();
        public byte[] AuthKey, RndB, PcdCap2, TI, Kenc, Kmac;
        public bool Following;
        public ushort RCtr, WCtr;

        public void Reset()
        {
            Halted = Layer4 = false;
            Cid = 0;
            AuthSector = -1;
            EndSession();
        }

        public void EndSession()
        {
            RndB = Kenc = Kmac = null;
        }

        /// <summary>
        /// Unwritten blocks read as zeros; a Classic sector trailer holds the transport keys.
        /// </summary>
        public byte[] Block(int address)
        {
            byte[] data;
            if (Memory.TryGetValue(address, out data)) return data;
            // Block 0 reads as zeros here, whereas a MIFARE Classic card holds its UID and
            // manufacturer data there.
            data = new byte[16];
            if (address < 64 && address % 4 == 3)
            {
                data = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            }
            return data;
        }

        private byte[] Counters()
        {
            byte[] c = { (byte)RCtr, (byte)(RCtr >> 8), (byte)WCtr, (byte)(WCtr >> 8) };
            return c.Concat(c).Concat(c).ToArray();
        }

        public byte[] CommandIV()
        {
            return TI.Concat(Counters()).ToArray();
        }

        public byte[] ResponseIV()
        {
            return Counters().Concat(TI).ToArray();
        }
    }

    internal static class ReaderDevice
    {
        private static readonly byte[] No = { (byte)'N' }, Fail = { (byte)'F' }, Done = { (byte)'S' };
        private static readonly byte[] Zero = new byte[16], PiccCap2 = { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
        private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        private static readonly byte[] eeprom = Enumerable.Repeat((byte)0xFF, 256).ToArray();
        private static readonly Card[] cards = { new Card(), new Card() };
        private static Card selected;
        private static bool fieldOn = true, asleep;

        public static byte[] Random(int length)
        {
            byte[] data = new byte[length];
            rng.GetBytes(data);
            return data;
        }

        private static void Main()
        {
            byte station;
            byte[] request;
            while ((request = ReadFrame(out station)) != null)
            {
                if (asleep)
                {
                    asleep = false;
                    continue;
                }
                byte[] reply = Execute(request);
                if (reply == null) continue;
                byte[] frame = new byte[reply.Length + 5];
                frame[0] = 0x02;
                frame[1] = station;
                frame[2] = (byte)reply.Length;
                reply.CopyTo(frame, 3);
                for (int i = 1; i < frame.Length - 2; i++) frame[frame.Length - 2] ^= frame[i];
                frame[frame.Length - 1] = 0x03;
                output.Write(frame, 0, frame.Length);
                output.Flush();
            }
        }

        private static byte[] ReadFrame(out byte station)
        {
            while (true)
            {
                station = 0;
                int b;
                while ((b = input.ReadByte()) != 0x02)
                {
                    if (b < 0) return null;
                }
                byte[] header = ReadBytes(2);
                if (header == null) return null;
                byte[] rest = ReadBytes((header[1] == 0 ? 256 : header[1]) + 2);
                if (rest == null) return null;
                byte bcc = (byte)(header[0] ^ header[1]);
                for (int i = 0; i < rest.Length - 2; i++) bcc ^= rest[i];
                station = header[0];
                if (rest[rest.Length - 2] == bcc && rest[rest.Length - 1] == 0x03) return rest.Take(rest.Length - 2).ToArray();
            }
        }

        private static byte[] ReadBytes(int count)
        {
            byte[] data = new byte[count];
            for (int n = 0, got; n < count; n += got)
            {
                got = input.Read(data, n, count - n);
                if (got <= 0) return null;
            }
            return data;
        }

        private static byte[] Execute(byte[] p)
        {
            string command = Encoding.ASCII.GetString(p, 0, Math.Min(p.Length, 4));
            switch ((char)p[0])
            {
                case 'v':
                    return Encoding.ASCII.GetBytes("HF stand-in reader 1.0, " + cards.Length + " cards");
                case 'x':
                    // A reset restarts the firmware, which sends no reply.
                    PowerField(true);
                    return null;
                case 'd':
                    if (command != "ds") break;
                    asleep = true;
                    return null;
                case 'p':
                    if (command != "pon" && command != "poff") break;
                    PowerField(command == "pon");
                    return Done;
                case 'r':
                case 'w':
                    if (p.Length < 3) break;
                    if (command.StartsWith("re") && p.Length == 3) return new[] { eeprom[p[2]] };
                    if (command.StartsWith("we") && p.Length == 4)
                    {
                        eeprom[p[2]] = p[3];
                        return new[] { eeprom[p[2]] };
                    }
                    if (selected == null) return No;
                    if (command.StartsWith("rb") && p.Length == 3) return ReadBlocks(p[2], 1);
                    if (command.StartsWith("rd") && p.Length == 4) return ReadBlocks(p[2], p[3]);
                    if (command.StartsWith("rv") && p.Length == 3) return ChangeValue(p[2], p[2], v => v);
                    if (!Authenticated(p[2])) return Fail;
                    // Block 0 is writable here like any other block; on a genuine MIFARE Classic
                    // card the manufacturer block is read-only.
                    if (command.StartsWith("wb") && p.Length == 19) selected.Memory[p[2]] = p.Skip(3).ToArray();
                    else if (command.StartsWith("wv") && p.Length == 7) selected.Memory[p[2]] = ValueBlock(BitConverter.ToInt32(p, 3), p[2]);
                    else break;
                    return command[1] == 'b' ? selected.Block(p[2]) : p.Skip(3).ToArray();
                case '+':
                case '-':
                    if (p.Length != 6) break;
                    int delta = BitConverter.ToInt32(p, 2) * (p[0] == '+' ? 1 : -1);
                    return ChangeValue(p[1], p[1], v => v + delta);
                case '=':
                    if (p.Length != 3) break;
                    return ChangeValue(p[1], p[2], v => v);
                case 'l':
                    return Login(p);
                case 's':
                case 'h':
                    return Select(Present().FirstOrDefault(), p[0] == 'h');
                case 'm':
                    if (p.Length == 1) return Present().Any() ? Present().SelectMany(c => c.Uid).ToArray() : No;
                    return Select(Present().FirstOrDefault(c => c.Uid.SequenceEqual(p.Skip(1))), false);
                case 'q':
                    if (selected == null) return No;
                    selected.Halted = true;
                    selected = null;
                    return Done;
                case 't':
                    if (p.Length < 3 || p.Length != p[1] + 3) break;
                    byte[] answer = Transceive(p.Skip(3).ToArray()) ?? new byte[0];
                    return new[] { (byte)answer.Length }.Concat(answer).ToArray();
            }
            return Fail;
        }

        private static void PowerField(bool on)
        {
            fieldOn = on;
            selected = null;
            foreach (Card card in cards) card.Reset();
        }

        private static IEnumerable<Card> Present()
        {
            return cards.Where(c => fieldOn && !c.Halted);
        }

        private static byte[] Select(Card card, bool layer4)
        {
            selected = card;
            if (card == null) return No;
            card.Reset();
            card.Layer4 = layer4;
            return card.Uid;
        }

        private static bool Authenticated(int block)
        {
            // Any login to the sector grants every read and write below block 64, whatever the key
            // type and the access bits in trailer bytes 6 to 9 say. A real MIFARE Classic card
            // enforces those access conditions.
            return block < 64 && selected.AuthSector == block / 4;
        }

        private static byte[] ReadBlocks(int start, int count)
        {
            if (count < 1 || count > 16) return Fail;
            for (int b = start; b < start + count; b++)
            {
                if (!Authenticated(b)) return Fail;
            }
            // Trailers come back as stored, key A included, while a real MIFARE Classic card
            // always returns zeros in place of key A.
            return Enumerable.Range(start, count).SelectMany(b => selected.Block(b)).ToArray();
        }

        private static byte[] Login(byte[] p)
        {
            if (selected == null) return No;
            selected.AuthSector = -1;
            byte[] key;
            if (p.Length == 9 && (p[2] == 0xAA || p[2] == 0xBB)) key = p.Skip(3).ToArray();
            else if (p.Length == 3 && p[2] < 21) key = eeprom.Skip(0x80 + 6 * p[2]).Take(6).ToArray();
            else return Fail;
            if (p[1] >= 16) return Fail;
            byte[] trailer = selected.Block(p[1] * 4 + 3);
            if (!trailer.Skip(p[2] == 0xBB ? 10 : 0).Take(6).SequenceEqual(key)) return Fail;
            selected.AuthSector = p[1];
            return new[] { (byte)'L' };
        }

        /// <summary>
        /// A value block: the value, its inverse, the value again (4 bytes each, low byte first),
        /// then the address, its inverse, the address, its inverse.
        /// </summary>
        private static byte[] ValueBlock(int value, byte address)
        {
            byte[] v = BitConverter.GetBytes(value), block = new byte[16];
            for (int i = 0; i < 4; i++)
            {
                block[i] = block[i + 8] = v[i];
                block[i + 4] = (byte)~v[i];
            }
            block[12] = block[14] = address;
            block[13] = block[15] = (byte)~address;
            return block;
        }

        private static byte[] ChangeValue(byte source, byte target, Func<int, int> change)
        {
            if (selected == null) return No;
            if (!Authenticated(source) || !Authenticated(target)) return Fail;
            byte[] b = selected.Block(source);
            for (int i = 0; i < 4; i++)
            {
                if (b[i] != b[i + 8] || b[i + 4] != (byte)~b[i]) return Fail;
            }
            if (b[12] != b[14] || b[13] != b[15] || b[13] != (byte)~b[12]) return Fail;
            selected.Memory[target] = ValueBlock(change(BitConverter.ToInt32(b, 0)), b[12]);
            return selected.Block(target).Take(4).ToArray();
        }

        /// <summary>
        /// One ISO 14443 exchange with the cards; null when no card answers.
        /// </summary>
        private static byte[] Transceive(byte[] d)
        {
            if (d.Length == 0) return null;
            if (d[0] == 0x26 || d[0] == 0x52)
            {
                Card[] answering = cards.Where(c => fieldOn && (d[0] == 0x52 || !c.Halted)).ToArray();
                foreach (Card card in answering) card.Halted = false;
                return answering.Length > 0 ? new byte[] { 0x04, 0x00 } : null;
            }
            if (selected == null) return null;
            if (d[0] == 0xE0 && d.Length == 2)
            {
                selected.Layer4 = true;
                selected.Cid = d[1] & 0x0F;
                return new byte[] { 0x05, 0x78, 0x80, 0x70, 0x02 };
            }
            if (!selected.Layer4) return null;
            if ((d[0] & 0xF0) == 0xD0 && d.Length == 3) return (d[0] & 0x0F) == selected.Cid ? new[] { d[0] } : null;
            int header = (d[0] & 0x08) != 0 ? 2 : 1;
            if ((d[0] & 0xF6) != 0x02 || d.Length <= header) return null;
            if ((header == 2 ? d[1] & 0x0F : 0) != selected.Cid) return null;
            return d.Take(header).Concat(Plus(selected, d.Skip(header).ToArray())).ToArray();
        }

        /// <summary>
        /// The MIFARE Plus card side: personalisation, AES sign-in and MAC-protected blocks.
        /// </summary>
        private static byte[] Plus(Card card, byte[] c)
        {
            byte[] key;
            ushort bnr = (ushort)(c.Length >= 3 ? c[2] << 8 | c[1] : 0);
            switch (c[0])
            {
                case 0xA8:
                    if (card.Committed || c.Length != 19) break;
                    card.Memory[bnr] = c.Skip(3).ToArray();
                    return Status(0x90);
                case 0xAA:
                    card.Committed = true;
                    return Status(0x90);
                case 0x70:
                case 0x76:
                    bool following = c[0] == 0x76;
                    if (!card.Committed || (following ? card.Kmac == null || c.Length != 3 : c.Length < 4 || c.Length != 4 + c[3])) break;
                    if (!following) card.EndSession();
                    if (!card.Memory.TryGetValue(bnr, out key)) return Status(0x06);
                    card.Following = following;
                    card.AuthKey = key;
                    if (!following) card.PcdCap2 = c.Skip(4).Concat(new byte[6]).Take(6).ToArray();
                    card.RndB = Random(16);
                    return Status(0x90, Crypt(true, key, following ? card.ResponseIV() : Zero, card.RndB));
                case 0x72:
                    if (card.RndB == null || c.Length != 33) break;
                    key = card.AuthKey;
                    byte[] rndB = card.RndB;
                    card.RndB = null;
                    byte[] plain = Crypt(false, key, card.Following ? card.CommandIV() : Zero, c.Skip(1).ToArray());
                    byte[] rndA = plain.Take(16).ToArray();
                    if (!plain.Skip(16).SequenceEqual(RotateLeft(rndB))) return Status(0x06);
                    byte[] reply;
                    if (card.Following)
                    {
                        reply = Crypt(true, key, card.ResponseIV(), RotateLeft(rndA));
                    }
                    else
                    {
                        card.TI = Random(4);
                        card.RCtr = card.WCtr = 0;
                        reply = Crypt(true, key, Zero, card.TI.Concat(RotateLeft(rndA)).Concat(PiccCap2).Concat(card.PcdCap2).ToArray());
                    }
                    card.Kenc = Crypt(true, key, Zero, SessionKeyInput(rndA, rndB, 11, 4, 0x11));
                    card.Kmac = Crypt(true, key, Zero, SessionKeyInput(rndA, rndB, 7, 0, 0x22));
                    return Status(0x90, reply);
                case 0x78:
                    card.EndSession();
                    return Status(0x90);
                case 0x33:
                    if (card.Kmac == null || c.Length != 12 || c[3] < 1 || c[3] > 15) break;
                    if (!Mac(card.Kmac, (byte)0x33, card.RCtr, card.TI, bnr, c[3]).SequenceEqual(c.Skip(4))) return Status(0x08);
                    card.RCtr++;
                    byte[] data = Enumerable.Range(bnr, c[3]).SelectMany(b => card.Block(b)).ToArray();
                    return Status(0x90, data.Concat(Mac(card.Kmac, (byte)0x90, card.RCtr, card.TI, bnr, c[3], data)).ToArray());
                case 0xA1:
                case 0xA3:
                    int length = c.Length - 11;
                    if (card.Kmac == null || length != 16 && length != 32 && length != 48) break;
                    data = c.Skip(3).Take(length).ToArray();
                    if (!Mac(card.Kmac, c[0], card.WCtr, card.TI, bnr, data).SequenceEqual(c.Skip(3 + length))) return Status(0x08);
                    if (c[0] == 0xA1) data = Crypt(false, card.Kenc, card.CommandIV(), data);
                    card.WCtr++;
                    for (int i = 0; i < length / 16; i++) card.Memory[bnr + i] = data.Skip(16 * i).Take(16).ToArray();
                    return Status(0x90, Mac(card.Kmac, (byte)0x90, card.WCtr, card.TI));
            }
            return Status(0x0B);
        }

        private static byte[] Status(byte status, byte[] data = null)
        {
            return new[] { status }.Concat(data ?? new byte[0]).ToArray();
        }

        private static byte[] RotateLeft(byte[] data)
        {
            return data.Skip(1).Concat(data.Take(1)).ToArray();
        }

        private static byte[] SessionKeyInput(byte[] rndA, byte[] rndB, int offset, int xorOffset, byte tag)
        {
            IEnumerable<byte> xor = rndA.Skip(xorOffset).Take(5).Zip(rndB.Skip(xorOffset).Take(5), (a, b) => (byte)(a ^ b));
            return rndA.Skip(offset).Take(5).Concat(rndB.Skip(offset).Take(5)).Concat(xor).Concat(new[] { tag }).ToArray();
        }

        private static byte[] Crypt(bool encrypt, byte[] key, byte[] iv, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Padding = PaddingMode.None;
                using (ICryptoTransform t = encrypt ? aes.CreateEncryptor(key, iv) : aes.CreateDecryptor(key, iv))
                {
                    return t.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// AES-CMAC over the parts (a byte, a ushort low byte first, or bytes), cut to its
        /// odd-numbered bytes 1, 3, ..., 15.
        /// </summary>
        private static byte[] Mac(byte[] key, params object[] parts)
        {
            var message = new List<byte>();
            foreach (object part in parts)
            {
                if (part is ushort) message.AddRange(new[] { (byte)(ushort)part, (byte)((ushort)part >> 8) });
                else if (part is byte) message.Add((byte)part);
                else message.AddRange((byte[])part);
            }
            var cmac = new CMac(new AesEngine());
            cmac.Init(new KeyParameter(key));
            cmac.BlockUpdate(message.ToArray(), 0, message.Count);
            byte[] full = new byte[16];
            cmac.DoFinal(full, 0);
            return Enumerable.Range(0, 8).Select(i => full[2 * i + 1]).ToArray();
        }
    }
}
