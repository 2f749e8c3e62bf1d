/*
 * Wraps ISO 14443 card commands as calls to Reader.Protocol: each sends a command letter plus
 * arguments with one of the reader's three timeouts, and an empty reply becomes a fresh empty
 * array. Beside the reader, the class keeps ISO 14443-4 block state in PCB, CID and CIDUsed.
 * HighspeedSelect and RATS set that state, PPS reads CID, TCLAPDUWrapper picks the frame layout
 * from it, and rawAPDU updates PCB after each exchange.
 */
using System;

namespace Dalsavan.RFID.HF
{
	/// <summary>
	/// Contactless Device related Commands
	/// </summary>
	public class Contactless: IDisposable
	{
		protected Reader reader;
		/// <summary>
		/// PCB is the first byte of the next block: 0x02 without a CID, and 0x0a, which adds bit
		/// 0x08, when a CID byte follows it.
		/// </summary>
		public bool CIDUsed = false;
		public byte CID = 0;
		public byte PCB = 0x02;

		public Contactless(Reader _reader) 
		{
			reader = _reader;
		}
		~Contactless()
		{
			Dispose();
		}

		public void Dispose()
		{
		}

		public byte[] Select() 
		{
			byte[] ret;
			ret = reader.Protocol('s', reader.CommandMediumTimeout);
			if (ret.Length < 1) return new byte[0];
			return ret;
		}

		public byte[] HighspeedSelect() 
		{
			byte[] ret;
			// A successful high-speed select also resets the block state to the no-CID defaults;
			// an empty reply leaves that state unchanged.
			ret = reader.Protocol('h', 0x02, reader.CommandMediumTimeout);
			if (ret.Length < 1) return new byte[0];
			PCB = 0x02;
			CIDUsed = false;
			return ret;
		}
		public byte[] MultitagList()
		{
			byte[] ret;
			ret = reader.Protocol('m', reader.CommandMediumTimeout);
			if (ret.Length < 1) return new byte[0];
			return ret;
		}
		public byte[] MultitagSelect(byte[] UID)
		{
			byte[] ret;
			ret = reader.Protocol('m', UID, reader.CommandMediumTimeout);
			if (ret.Length < 1) return new byte[0];
			return ret;
		}

		public byte[] REQA() 
		{
			byte[] ret;
			ret = reader.Protocol('t', 0x01, 0xe3, 0x26, reader.CommandShortTimeout);
			if (ret.Length < 1) return new byte[0];
			return ret;
		}

		public byte[] WUPA() 
		{
			byte[] ret;
			ret = reader.Protocol('t', 0x01, 0xe3, 0x52, reader.CommandShortTimeout);
			if (ret.Length < 1) return new byte[0];
			return ret;
		}

		public byte[] HALTA() 
		{
			byte[] ret;
			ret = reader.Protocol('q', reader.CommandShortTimeout);
			if (ret.Length < 1) return new byte[0];
			return ret;
		}

		public byte[] ReadBlock(byte address) 
		{
			byte[] ret;
			ret = reader.Protocol('r', 'b', address, reader.CommandLongTimeout);
			if (ret.Length < 1) return new byte[0];
			return ret;
		}
		public byte[] WriteBlock(byte address,byte[] data) 
		{
			byte[] ret;
			ret = reader.Protocol('w', 'b', address, data, reader.CommandMediumTimeout);
			if (ret.Length < 1) return new byte[0];
			return ret;
		}
		public byte[] RATS(byte parameter) 
		{
			byte[] ret;
			ret = reader.Protocol('t', 0x02, 0x0f, 0xe0,  parameter, reader.CommandShortTimeout);
			if (ret.Length < 1) return new byte[0];
			// The low nibble of the parameter is the CID. For example, 0x50 gives no CID and PCB
			// 0x02, while 0x51 gives CID 1 with PCB 0x0a.
			if ((parameter & 0x0f) == 0) 
			{
				PCB = 0x02;
				CIDUsed = false;
			} 
			else 
			{
				PCB = 0x0a;
				CIDUsed = true;
				CID = (byte)(parameter & 0x0f);
			}
			
			return ret;
		}

		public byte[] PPS() 
		{
			byte[] ret;
			if (CIDUsed) 
			{
				// With CID 1, PPS0 becomes 0xd1; without a CID the fixed 0xd0 is sent.
				byte PPS0 = (byte)(0xd0 | CID);
				ret = reader.Protocol('t', 0x03, 0x0F, PPS0, 0x11, 0x00, reader.CommandShortTimeout);
			} 
			else 
			{
				ret = reader.Protocol('t', 0x03, 0x0F, 0xd0, 0x11, 0x00,reader.CommandShortTimeout);
			}
			if (ret.Length < 1) return new byte[0];
			return ret;
		}

		public byte[] TCLAPDUWrapper(byte[] INF)
		{
			if (CIDUsed) 
			{
				return TCLAPDU(PCB, CID, INF);
			} 
			else 
			{
				return TCLAPDU(PCB, INF);
			}
		}

		public byte[] TCLAPDU(byte PCB, byte[] INF)
		{
			byte command = 0x74;  // ISO 14443-4 T=CL
			// The length byte counts PCB plus INF and is cast to a byte, so a 255-byte INF wraps
			// it to 0.
			byte downlinkLength = (byte)(INF.Length + 1);
			byte optionByte = 0x0F; // ISO A
			byte[] data = new byte[INF.Length + 1];
			data[0] = PCB;
			for (int i = 0; i < INF.Length; i++)
			{
				data[i + 1] = INF[i];
			}
			return rawAPDU(command, downlinkLength, optionByte, data);
		}

		public byte[] TCLAPDU(byte PCB, byte CID, byte[] INF)
		{
			byte command = 0x74;  // ISO 14443-4 T=CL
			byte downlinkLength = (byte)(INF.Length + 2);
			byte optionByte = 0x0F; // ISO A
			byte[] data = new byte[INF.Length + 2];
			data[0] = PCB;
			data[1] = CID;
			for (int i = 0; i < INF.Length; i++)
			{
				data[i + 2] = INF[i];
			}
			return rawAPDU(command, downlinkLength, optionByte, data);
		}

		public byte[] rawAPDU(byte command, byte downlinkLength,byte optionByte,byte[] data)
		{
			byte[] ret;
			ret = reader.Protocol(command, downlinkLength, optionByte, data, reader.CommandLongTimeout);
			if (ret.Length < 1) return new byte[0];
			// When byte 1 of the reply equals the PCB just sent, the next PCB is that byte with
			// bit 0 flipped, so successive exchanges go 0x02, 0x03, 0x02. A one-byte reply leaves
			// PCB as it was. data must hold at least one byte whenever the reply is longer than
			// one.
			if (ret.Length > 1 && data[0] == ret[1])
			{
				PCB = (byte)(ret[1] ^ 1);
			}
			return ret;
		}


	}
}
