/*
 * Adds Mifare Classic authentication, block and value-block commands on top of Contactless. Each
 * method is one Reader.Protocol call with the medium timeout, and an empty reply is turned into a
 * new empty array.
 */
namespace Dalsavan.RFID.HF
{
	/// <summary>
	/// Mifare Classic Tag Related Commands
	/// </summary>
	public class MifareClassic: Contactless
	{
		public MifareClassic(Reader reader):base(reader){}

        public byte[] AuthenticateWithCustomKey(byte sector, byte keytype, byte[] key)
        {
            byte[] ret;
            // Both authentication variants use the 'l' command. Protocol copies a byte-array key
            // in full but a single byte as one byte. So the master-key frame has one key byte
            // after the sector, while the custom frame has a key type followed by the whole key.
            ret = reader.Protocol('l', sector, keytype, key, reader.CommandMediumTimeout);
            if (ret.Length < 1) return new byte[0];
            return ret;
        }
        public byte[] AuthenticateWithMasterKey(byte sector, byte key)
        {
            byte[] ret;
            ret = reader.Protocol('l', sector, key, reader.CommandMediumTimeout);
            if (ret.Length < 1) return new byte[0];
            return ret;
        }

        public byte[] ReadValueBlock(byte address)
        {
            byte[] ret;
            ret = reader.Protocol('r', 'v', address, reader.CommandMediumTimeout);
            if (ret.Length < 1) return new byte[0];
            return ret;
        }

        public byte[] WriteValueBlock(byte address, byte[] value)
        {
            byte[] ret;
            ret = reader.Protocol('w', 'v', address, value, reader.CommandMediumTimeout);
            if (ret.Length < 1) return new byte[0];
            return ret;
        }

        public byte[] IncValueBlock(byte address, byte[] value)
        {
            byte[] ret;
            // Increment and decrement send the operator character, the block address and the value
            // bytes exactly as given, with their byte order passed through unchanged.
            ret = reader.Protocol('+', address, value, reader.CommandMediumTimeout);
            if (ret.Length < 1) return new byte[0];
            return ret;
        }

        public byte[] DecValueBlock(byte address, byte[] value)
        {
            byte[] ret;
            ret = reader.Protocol('-', address, value, reader.CommandMediumTimeout);
            if (ret.Length < 1) return new byte[0];
            return ret;
        }

        public byte[] CopyValueBlock(byte sourceAddress, byte targetAddress)
        {
            byte[] ret;
            ret = reader.Protocol('=', sourceAddress, targetAddress, reader.CommandMediumTimeout);
            if (ret.Length < 1) return new byte[0];
            return ret;
        }

        public byte[] ReadMultipleBlocks(byte startAddress, byte readBlocks)
        {
            byte[] ret;
            // readBlocks is the number of blocks requested from startAddress on. The reply is
            // whatever payload the reader frames back.
            ret = reader.Protocol('r', 'd', startAddress, readBlocks, reader.CommandMediumTimeout);
            if (ret.Length < 1) return new byte[0];
            return ret;
        }
	}
}
