/*
 * Drives an AES-secured card protocol through a reader: personalization writes, a three-pass
 * mutual authentication that derives session keys, and reads and writes guarded by truncated
 * CMACs. Each public command builds a byte command, sends it through TCLAPDUWrapper, strips the
 * frame header with ExtractTCLAPDU and treats a first byte of 0x90 as success. The private
 * SessionData object is the shared state. FirstAuthenticate fills its TI, capabilities and keys,
 * FollowingAuthentication replaces only the keys, and the MAC-protected read and write methods
 * read TI, Kmac and Kenc and advance R_Ctr or W_Ctr. The AES encrypt and decrypt helpers take
 * their IV from that object, so each step sets or resets the IV before calling them.
 */
using System.Collections.Generic;
using System;

namespace Dalsavan.RFID.HF
{
	/// <summary>
	/// Most public methods return an empty array when a local check fails and the raw framed reply
	/// when the card's status byte is not 0x90, so a caller can tell the two cases apart by length.
	/// </summary>
	public class MifarePlus : MifareClassic
	{
		/// <summary>
		/// Created once per instance and cleared by FirstAuthenticate and ResetAuthentication; it
		/// holds the keys, TI, counters and the IV that DecryptAes and EncryptAes read.
		/// </summary>
		private SessionData Sessiondata;

		public MifarePlus (Reader reader) : base (reader)
		{
			this.Sessiondata = new SessionData ();
		}

		/// <summary>
		/// Writes a 16-byte key as a personalization command. The key block number is sector*2 for
		/// key type 0x0A and sector*2+1 for 0x0B, and it is sent as the low address byte under a
		/// fixed high byte of 0x40. For example, sector 3 with 0x0B gives block 7, so the address
		/// bytes are 0x07, 0x40. Sectors above 39, other key types or a key that is not 16 bytes
		/// return an empty array without sending anything.
		/// </summary>
		public byte[] WritePerso (byte sector, byte keytype, params byte[] keydata)
		{
			if (keydata == null) {
				return new byte[0];
			} else if (keydata.Length != 16 || sector < 0 || sector > 39 || keytype != 0x0A && keytype != 0x0B) {
				return new byte[0];
			}
			int keyB = keytype == 0x0A ? 0 : 1;
			byte nKeyblock = (byte)((sector * 2) + keyB);
			byte[] command = new byte[keydata.Length + 3];
			command [0] = 0xA8;
			command [1] = nKeyblock;
			command [2] = 0x40;
			keydata.CopyTo (command, 3);
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Same command as WritePerso but with an explicit two-byte address, sent low byte first;
		/// only the 16-byte length of keydata is checked.
		/// </summary>
		public byte[] WritePersoAddr (byte keyH, byte keyL, byte[] keydata)
		{
			if (keydata == null) {
				return new byte[0];
			} else if (keydata.Length != 16) {
				return new byte[0];
			}
			byte[] command = new byte[keydata.Length + 3];
			command [0] = 0xA8;
			command [1] = keyL;
			command [2] = keyH;
			keydata.CopyTo (command, 3);
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Sends the single byte 0xAA and returns the card's framed reply unchanged; no local state
		/// is touched.
		/// </summary>
		public byte[] CommitPerso ()
		{
			byte[] command = new byte[1];
			command [0] = 0xAA;
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Runs the three-pass authentication with key Kx at the given key address. The session
		/// stores TI, both capability sets and newly derived Kenc and Kmac only if every check
		/// passes. Up to six PCD capability bytes may be sent, and null is treated as none. Returns
		/// the second reply on success, the raw reply if the card rejects either step, and an empty
		/// array when a reply fails to decrypt or verify.
		/// </summary>
		public byte[] FirstAuthenticate (byte[] Kx, byte keyH, byte keyL, params byte[] PCDcap2)
		{
			if (Kx == null) {
				return new byte[0];
			}
			if (PCDcap2 == null) {
				PCDcap2 = new byte[0];
			}
			if (PCDcap2.Length > 6 || Kx.Length != 16) {
				return new byte[0];
			}

			// Clears keys and counters and zeroes the IV first, so the decryption of RndB below
			// starts from a zero IV and a failed run leaves no keys from an earlier session.
			this.Sessiondata.ResetAll ();
			byte[] apdu = this.FirstAuthenticatePart1 (keyH, keyL, PCDcap2);
			if (!this.CheckApduResult (this.ExtractTCLAPDU (apdu))) {
				//The TCL - Apdu must be confirmed
				//State of the card SessionData.TI is not set to prevent an inconsistent state
				//Secret keys are not set
				return apdu;
			}
			byte[] PICCcap2;
			byte[] RndA = this.GenerateRndA ();
			byte[] RndB;
			// The card's data after the status byte is its random number encrypted under Kx;
			// decrypting it gives RndB.
			byte[] response = this.ExtractDataFromTCLAPDU (apdu);
			RndB = DecryptAes (Kx, response);
			apdu = this.FirstAuthenticatePart2 (Kx, RndA, RndB);
			if (!this.CheckApduResult (this.ExtractTCLAPDU (apdu))) {
				//The TCL - Apdu must be confirmed
				//State of the card SessionData.TI is not set to prevent an inconsistent state
				//Secret keys are not set
				return apdu;
			}
			byte[] TI;
			byte[] RndAReceived;
			byte[] PCDcap2Received;
			response = this.ExtractDataFromTCLAPDU (apdu);
			// The 32-byte reply decrypts to TI, the rotated RndA, the card's capabilities and an
			// echo of ours. Matching RndA shows the card holds Kx, and the echo is compared
			// against our capabilities resized to six bytes.
			if (!this.ExtractFirstAuthenticatePart2Data (Kx, response, out TI, out RndAReceived, out PICCcap2, out PCDcap2Received)) {
				return new byte[0];
			} else if (!Tool.ArrayEqual (RndAReceived, RndA)) {
				return new byte[0];
			} else if (!Tool.ArrayEqual (PCDcap2Received, Tool.Resize (PCDcap2, 0, 6))) {
				return new byte[0];
			}

			//Now we can calculate the session keys
			byte[] Kenc;
			byte[] Kmac;
			// ExtractSessionKeys leaves both keys empty when it fails, so the length checks below
			// also cover its ignored return value.
			this.ExtractSessionKeys (Kx, RndA, RndB, out Kenc, out Kmac);
			if (Kenc.Length != 16 || Kmac.Length != 16)
				return new byte[0];
			// Session state is written only here, after all checks, so a failed attempt leaves the
			// session as ResetAll cleared it rather than half filled.
			this.Sessiondata.TI = TI;
			this.Sessiondata.PICCcap2 = PICCcap2;
			this.Sessiondata.PCDcap2 = PCDcap2;
			this.Sessiondata.Kenc = Kenc;
			this.Sessiondata.Kmac = Kmac;
			return apdu;
		}

		/// <summary>
		/// Builds the first-pass command: 0x70, the key address low byte then high byte, a length
		/// byte and the capability bytes. With two capability bytes the command is 6 bytes long.
		/// </summary>
		private byte[] FirstAuthenticatePart1 (byte keyH, byte keyL, params byte[] pcdCapabilities)
		{
			if (pcdCapabilities == null) {
				pcdCapabilities = new byte[0];
			} else if (pcdCapabilities.Length > 6) {
				return new byte[0];
			}

			byte[] command = new byte[pcdCapabilities.Length + 4];
			command [0] = 0x70;
			command [1] = keyL;
			command [2] = keyH;
			command [3] = (byte)pcdCapabilities.Length;
			if (pcdCapabilities.Length > 0)
				pcdCapabilities.CopyTo (command, 4);
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Sends 0x72 followed by 32 bytes: the AES encryption under Kx, with the current session
		/// IV, of RndA joined with RndB rotated by Tool.Rotate. Any argument that is null or not 16
		/// bytes yields an empty array, which the callers' status check then rejects.
		/// </summary>
		private byte[] FirstAuthenticatePart2 (byte[] Kx, byte[] RndA, byte[] RndB)
		{
			if (Kx == null || RndA == null || RndB == null) {
				return new byte[0];
			} else if (Kx.Length != 16 || RndA.Length != 16 || RndB.Length != 16) {
				return new byte[0];
			}

			byte[] rndBrotated = Tool.Rotate (RndB, RndB.Length - 1);
			byte[] cipher = Tool.Concatenate (RndA, rndBrotated);
			cipher = this.EncryptAes (Kx, cipher);

			byte[] command = new byte[1];
			command [0] = 0x72;
			cipher = Tool.Concatenate (command, cipher);
			return TCLAPDUWrapper (cipher);
		}

		/// <summary>
		/// Re-authenticates inside an existing session. It keeps TI from the first authentication
		/// and derives new Kenc and Kmac, but unlike FirstAuthenticate it does not clear the
		/// session first. Its IVs are built from TI and the current counters, so decryption depends
		/// on the R_Ctr and W_Ctr values left by earlier commands. Its return values follow the
		/// same rules as FirstAuthenticate.
		/// </summary>
		public byte[] FollowingAuthentication (byte[] Kx, byte keyH, byte keyL)
		{
			if (Kx == null) {
				return new byte[0];
			} else if (Kx.Length != 16) {
				return new byte[0];
			}


			byte[] apdu = FollowingAuthenticationPart1 (keyH, keyL);
			if (!this.CheckApduResult (this.ExtractTCLAPDU (apdu))) {
				//The TCL - Apdu must be confirmed
				//State of the card SessionData.TI is not set to prevent an inconsistent state
				//Secret keys are not set
				return apdu;
			}

			byte[] RndA;
			byte[] RndB;

			byte[] response = this.ExtractDataFromTCLAPDU (apdu);
			// The reply holding RndB is decrypted with the response-layout IV, which puts TI in
			// the last four bytes.
			this.Sessiondata.SetIVforResponse ();
			RndB = this.DecryptAes (Kx, response);
			//Refresh the session IV for the session key generation and the following commands
			RndA = GenerateRndA ();
			// Our answer is encrypted with the command-layout IV, which puts TI in the first four
			// bytes.
			this.Sessiondata.SetIVforCommand ();
			apdu = this.FirstAuthenticatePart2 (Kx, RndA, RndB);
			if (!this.CheckApduResult (this.ExtractTCLAPDU (apdu))) {
				//The TCL - Apdu must be confirmed
				//State of the card SessionData.TI is not set to prevent an inconsistent state
				//Secret keys are not set
				return apdu;
			}

			byte[] RndAReceived;
			response = this.ExtractDataFromTCLAPDU (apdu);
			// The second reply is decrypted with the response-layout IV again; it carries only the
			// rotated RndA, 16 bytes.
			this.Sessiondata.SetIVforResponse ();
			if (!this.FollowingAuthenticationPart2 (Kx, response, out RndAReceived)) {
				return new byte[0];
			} else if (!Tool.ArrayEqual (RndAReceived, RndA)) {
				return new byte[0];
			}

			//Now we can calculate the session keys
			byte[] Kenc;
			byte[] Kmac;
			// Session keys are derived under a zero IV, the same IV FirstAuthenticate has after
			// ResetAll, so both paths derive keys the same way.
			this.Sessiondata.SetIVplain ();
			this.ExtractSessionKeys (Kx, RndA, RndB, out Kenc, out Kmac);
			if (Kenc.Length != 16 || Kmac.Length != 16)
				return new byte[0];
			//SessionData.TI is already set so do not set it again
			this.Sessiondata.Kenc = Kenc;
			this.Sessiondata.Kmac = Kmac;
			// Only Session_Ctr is cleared here; R_Ctr and W_Ctr keep their values.
			this.Sessiondata.ResetSessionCounter ();
			return apdu;
		}

		private byte[] FollowingAuthenticationPart1 (byte keyH, byte keyL)
		{
			byte[] command = new byte[3];
			command [0] = 0x76;
			command [1] = keyL;
			command [2] = keyH;
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Decrypts the 16-byte reply with Kx under the current session IV and rotates it with
		/// Tool.Rotate by 1, so the result can be compared with the RndA that was sent. On bad
		/// input RndA stays a 16-byte zero array and the result is false.
		/// </summary>
		private bool FollowingAuthenticationPart2 (byte[] Kx, byte[] data, out byte[] RndA)
		{
			RndA = new byte[16];
			if (Kx == null || data == null) {
				return false;
			} else if (Kx.Length != 16 || data.Length != 16) {
				return false;
			}

			data = this.DecryptAes (Kx, data);
			data.CopyTo (RndA, 0);
			RndA = Tool.Rotate(RndA, 1);
			return true;
		}

		/// <summary>
		/// Clears the local session before sending 0x78, so keys and counters are gone even if the
		/// card rejects the command.
		/// </summary>
		public byte[] ResetAuthentication ()
		{
			this.Sessiondata.ResetAll ();
			byte[] command = new byte[1];
			command [0] = 0x78;
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Builds the 12-byte read command: 0x33, the block number low byte then high byte, the
		/// block count and the 8-byte MAC. A count of zero or a MAC of another length returns an
		/// empty array.
		/// </summary>
		public byte[] readPlainMacOnResponseMacOnCommand (ushort bnr, byte count, byte[] mac)
		{
			if (mac == null) {
				return new byte[0];
			} else if (count <= 0 || mac.Length != 8) {
				return new byte[0];
			}

			byte[] command = new byte[12];
			command [0] = 0x33;
			command [1] = (byte)(bnr & 0x00ff);
			command [2] = (byte)(bnr >> 8);
			command [3] = count;
			mac.CopyTo (command, 4);
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Reads count blocks starting at bnr, with a MAC on both the command and the reply. The
		/// command MAC covers 0x33, R_Ctr, TI, bnr and count. R_Ctr is then increased, and the
		/// reply MAC must match one over 0x90, the new R_Ctr, TI, bnr, count and the reply's data
		/// bytes. Returns a copy of the framed reply on success, the reply itself if the card
		/// reports failure, and an empty array if a MAC cannot be computed or the MACs differ.
		/// </summary>
		public byte[] ReadPlainMacOnResponseMacOnCommand (ushort bnr, byte count)
		{
			// With TI t0..t3, R_Ctr 5, bnr 0x0102 and count 1, the MAC input is 33 05 00 t0 t1 t2
			// t3 02 01 01.
			byte[] mac = this.CalculateMac ((byte)0x33, this.Sessiondata.R_Ctr, this.Sessiondata.TI, bnr, count);
			if (mac.Length == 0) {
				return new byte[0];
			}
			// R_Ctr goes up before the reply is checked and stays up even when the card or the MAC
			// check fails.
			this.Sessiondata.R_Ctr++;
			byte[] apdu = this.readPlainMacOnResponseMacOnCommand (bnr, count, mac);
			byte[] apduCopy = new byte[apdu.Length];
			Array.Copy (apdu, apduCopy, apdu.Length);
			//Session is finished so reset the session-counter and the session-IV
			this.Sessiondata.ResetSessionCounter ();
			if (!this.CheckApduResult (this.ExtractTCLAPDU (apdu))) {
				//The TCL - Apdu must be confirmed
				//Only session is broken but not the state of the card
				return apdu;
			}
			byte[] answer = this.ExtractDataFromTCLAPDU (apdu);
			// ExtractReadDataMac decrypts the data with Kenc under the session IV, so the
			// response-layout IV is set first; the MAC check uses the undecrypted payload that it
			// returns.
			this.Sessiondata.SetIVforResponse ();
			byte[] data;
			byte[] cmpMac;
			byte[] receivedMac;
			if (!this.ExtractReadDataMac (answer, out data, out cmpMac, out receivedMac)) {
				//Session is broken
				return new byte[0];
			}
			byte[] calculatedMac = this.CalculateMac ((byte)0x90, this.Sessiondata.R_Ctr, this.Sessiondata.TI, bnr, count, cmpMac);
			if (calculatedMac.Length == 0) {
				//Session is broken
				return new byte[0];
			} else if (!Tool.ArrayEqual (calculatedMac, receivedMac)) {
				//Session is broken
				return new byte[0];
			}
			return apduCopy;
		}

		/// <summary>
		/// Builds the write command: 0xA3, the block number low byte then high byte, one to three
		/// 16-byte blocks of data and the 8-byte MAC. Two blocks, for example, give 3+32+8 = 43
		/// bytes.
		/// </summary>
		public byte[] writePlainMacOnResponseMacOnCommand (ushort bnr, byte[] data, byte[] mac)
		{
			if (data == null || mac == null) {
				return new byte[0];
			} else if (data.Length != 16 && data.Length != 32 && data.Length != 48) {
				return new byte[0];
			} else if (mac.Length != 8) {
				return new byte[0];
			}
			byte[] command = new byte[3 + data.Length + 8];
			command [0] = 0xA3;
			command [1] = (byte)(bnr & 0x00ff);
			command [2] = (byte)(bnr >> 8);
			data.CopyTo (command, 3);
			mac.CopyTo (command, data.Length + 3);
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Writes 16, 32 or 48 bytes in plain form with MACs both ways. The command MAC covers
		/// 0xA3, W_Ctr, TI, bnr and the data. W_Ctr is then increased, and the card's reply data
		/// must equal the MAC over 0x90, the new W_Ctr and TI.
		/// </summary>
		public byte[] WritePlainMacOnResponseMacOnCommand (ushort bnr, byte[] data)
		{
			if (data == null) {
				return new byte[0];
			} else if (data.Length != 16 && data.Length != 32 && data.Length != 48) {
				return new byte[0];
			}	
			byte[] mac = this.CalculateMac ((byte)0xA3, this.Sessiondata.W_Ctr, this.Sessiondata.TI, bnr, data);
			if (mac.Length == 0) {
				return new byte[0];
			}
			this.Sessiondata.W_Ctr++;
			byte[] apdu = this.writePlainMacOnResponseMacOnCommand (bnr, data, mac);

			if (!this.CheckApduResult (this.ExtractTCLAPDU (apdu))) {
				//The TCL - Apdu must be confirmed
				//Only session is broken but not the state of the card
				return apdu;
			}
			byte[] receivedMac = this.ExtractDataFromTCLAPDU (apdu);
			byte[] calculatedMac = this.CalculateMac ((byte)0x90, this.Sessiondata.W_Ctr, this.Sessiondata.TI);
			if (calculatedMac.Length == 0) {
				//Session is broken
				return new byte[0];
			} else if (!Tool.ArrayEqual (calculatedMac, receivedMac)) {
				//Session is broken
				return new byte[0];
			}
			return apdu;
		}

		/// <summary>
		/// Same layout as writePlainMacOnResponseMacOnCommand, but with command byte 0xA1 and
		/// ciphertext in place of plain data.
		/// </summary>
		public byte[] writeEncryptedMacOnResponseMacOnCommand (ushort bnr, byte[] cipher, byte[] mac)
		{
			if (cipher == null || mac == null) {
				return new byte[0];
			} else if (cipher.Length != 16 && cipher.Length != 32 && cipher.Length != 48) {
				return new byte[0];
			} else if (mac.Length != 8) {
				return new byte[0];
			}
			byte[] command = new byte[3 + cipher.Length + 8];
			command [0] = 0xA1;
			command [1] = (byte)(bnr & 0x00ff);
			command [2] = (byte)(bnr >> 8);
			cipher.CopyTo (command, 3);
			mac.CopyTo (command, cipher.Length + 3);
			return TCLAPDUWrapper (command);
		}

		/// <summary>
		/// Encrypts data with Kenc and writes it with MACs both ways. It needs a 16-byte Kenc,
		/// which only a successful authentication stores.
		/// </summary>
		public byte[] WriteEncryptedMacOnResponseMacOnCommand (ushort bnr, byte[] data)
		{
			if (data == null || this.Sessiondata.Kenc == null) {
				return new byte[0];
			} else if (data.Length != 16 && data.Length != 32 && data.Length != 48) {
				return new byte[0];
			} else if (this.Sessiondata.Kenc.Length != 16) {
				return new byte[0];
			}
			// The IV uses W_Ctr before the increase below, and the command MAC is computed over
			// the ciphertext, not the plain data.
			this.Sessiondata.SetIVforCommand ();
			byte[] cipher = this.EncryptAes (this.Sessiondata.Kenc, data);
			byte[] mac = this.CalculateMac ((byte)0xA1, this.Sessiondata.W_Ctr, this.Sessiondata.TI, bnr, cipher);
			if (mac.Length == 0) {
				return new byte[0];
			}
			// W_Ctr is increased even if the card later rejects the write, and the reply MAC is
			// checked against the increased value.
			this.Sessiondata.W_Ctr++;
			byte[] apdu = this.writeEncryptedMacOnResponseMacOnCommand (bnr, cipher, mac);

			if (!this.CheckApduResult (this.ExtractTCLAPDU (apdu))) {
				//The TCL - Apdu must be confirmed
				//Only session is broken but not the state of the card
				return apdu;
			}
			byte[] receivedMac = this.ExtractDataFromTCLAPDU (apdu);
			byte[] calculatedMac = this.CalculateMac ((byte)0x90, this.Sessiondata.W_Ctr, this.Sessiondata.TI);
			if (calculatedMac.Length == 0) {
				//Session is broken
				return new byte[0];
			} else if (!Tool.ArrayEqual (calculatedMac, receivedMac)) {
				//Session is broken
				return new byte[0];
			}
			return apdu;
		}

		/// <summary>
		/// Derives the two CMAC subkeys. L is the AES encryption of a zero block under Kx. k1 is L
		/// shifted left by one bit, XORed with a block ending in 0x87 when L's top bit was set, and
		/// k2 is made from k1 the same way. Both outputs are empty and the result is false when Kx
		/// is not 16 bytes.
		/// </summary>
		private bool GenerateSubKeys(byte[] Kx, out byte[] k1, out byte[] k2){
			k1 = new byte[0];
			k2 = new byte[0];
			if (Kx == null) {
				return false;
			} else if (Kx.Length != 16) {
				return false;
			}
			Aes Cipher = new Aes (Aes.KeySize.Bits128, Kx);
			byte[] K0 = new byte[16];
			byte[] Rb = new byte[16];
			Rb [Rb.Length -1] = 0x87;
			byte[] L = new byte[16];
			Cipher.Cipher(K0, L);
			byte[] LShifted = ShiftBitLeft(L);
			// L[0] >= 0x80 tests the bit that ShiftBitLeft drops.
			if (L[0] >= 0x80) {
				k1 = Tool.Xor (LShifted, Rb);
			} else {
				k1 = (byte[])LShifted.Clone ();
			}
			byte[] k1Shifted = ShiftBitLeft (k1);
			if (k1 [0] >= 0x80) {
				k2 = Tool.Xor (k1Shifted, Rb);
			} else {
				k2 = (byte[])k1Shifted.Clone ();
			}
			return true;
		}

		/// <summary>
		/// Computes a 16-byte CBC-MAC over m under Kx, starting from a zero vector. The last block
		/// is XORed with k1 if it is full; otherwise it is padded with 0x80 and zeros and XORed
		/// with k2. For example, a 20-byte message gives two blocks, and the second holds bytes 16
		/// to 19, then 0x80 at index 4, then eleven zeros, and is XORed with k2.
		/// </summary>
		private byte[] GenerateMac (byte[] Kx, byte[] k1, byte[] k2, byte[] m)
		{
			if (Kx == null || k1 == null || k2 == null || m == null) {
				return new byte[0];
			} else if(Kx.Length != k1.Length || k1.Length != k2.Length || Kx.Length != 16) {
				return new byte[0];
			}
			//Calculate number of blocks
			int nSizeBlock = 16;
			bool padding = false;
			int restLength = 0;
			int nBlocks;
			// An empty message is treated as one all-zero full block, so it takes k1 and no
			// padding.
			if (m.Length <= 0) {
				nBlocks = 1;
				m = new byte[nSizeBlock];
			} else {
				nBlocks = m.Length / nSizeBlock;
				restLength = m.Length % nSizeBlock;
				if (restLength != 0) {
					nBlocks += 1;
					padding = true;
				}
			}

			//Generate Mac
			byte[] LastEncryption = new byte[16];
			byte[] CurrBlock;
			Aes Cipher = new Aes (Aes.KeySize.Bits128, Kx);
			for (int i = 1; i <= nBlocks; i++) {
				CurrBlock = new byte[nSizeBlock];
				if (i == nBlocks && padding) {
					Array.Copy (m, (i - 1) * nSizeBlock, CurrBlock, 0, restLength);
					CurrBlock [restLength] = 0x80;
				} else {
					Array.Copy (m, (i - 1) * nSizeBlock, CurrBlock, 0, nSizeBlock);
				}
				if (i == nBlocks) {
					if (padding) {
						CurrBlock = Tool.Xor (CurrBlock, k2);
					} else {
						CurrBlock = Tool.Xor (CurrBlock, k1);
					}
				}
				byte[] CipherBlock = Tool.Xor (CurrBlock, LastEncryption);
				//Chain each block with the previous encryption, starting from a zero vector
				Cipher.Cipher (CipherBlock, LastEncryption);
			}
			return LastEncryption;
		}

		/// <summary>
		/// Serializes its arguments in order into one message: a byte as itself, a ushort as two
		/// bytes low first, and a byte array as its bytes. It then returns the 8-byte truncated
		/// CMAC of that message under the session Kmac. Any other argument type, no arguments, or a
		/// Kmac that is not 16 bytes (as after ResetAll) returns an empty array, which every caller
		/// treats as failure.
		/// </summary>
		private byte[] CalculateMac(params object[] data){
			if (data == null || Sessiondata.Kmac == null) {
				return new byte[0];
			} else if (data.Length <= 0 || Sessiondata.Kmac.Length != 16) {
				return new byte[0];
			}
			List<byte> message = new List<byte> ();
			foreach(object elem in data){
				// The type tests are exact, so an int such as an unsuffixed literal falls to the
				// error branch; the callers' (byte) casts keep command codes like 0x33 on the byte
				// branch.
				if (elem.GetType () == typeof(byte)) {
					message.Add ((byte)elem);
				} else if (elem.GetType () == typeof(UInt16)) {
					message.Add ((byte)((UInt16)elem & 0x00ff));
					message.Add ((byte)((UInt16)elem >> 8));
				} else if (elem.GetType () == typeof(byte[])) {
					foreach (byte val in (byte[])elem) {
						message.Add (val);
					}
				} else {
					return new byte[0];
				}
			}
			byte[] k1;
			byte[] k2;
			if (!GenerateSubKeys (Sessiondata.Kmac, out k1, out k2)) {
				return new byte[0];
			}
			byte[] LastEncryption = GenerateMac (Sessiondata.Kmac, k1, k2, message.ToArray ());
			if (LastEncryption == null) {
				return new byte[0];
			} else if (LastEncryption.Length != 16) {
				return new byte[0];
			}
			//Truncate Mac
			byte[] trunMac = new byte[8];
			for (int i = 0; i < 8; i++) {
				trunMac [i] = LastEncryption [i * 2 + 1];
			}
			return trunMac;
		}

		/// <summary>
		/// Shifts the whole array left by one bit, walking from the last byte so that each byte's
		/// top bit carries into the byte before it; the top bit of byte 0 is dropped. For example,
		/// {0x01, 0x80} becomes {0x03, 0x00}.
		/// </summary>
		private byte[] ShiftBitLeft(byte[] a){
			if (a == null) {
				return new byte[0];
			}
			byte[] b = new byte[a.Length];
			byte flag = 0x00;
			for (int i = a.Length - 1; i >= 0; i--) {
				if (a [i] >= 0x80) {
					b [i] = (byte)(a [i] << 1);
					b [i] += flag;
					flag = 0x01;
				} else {
					b [i] = (byte)(a [i] << 1);
					b [i] += flag;
					flag = 0x00;
				}
			}
			return b;
		}

		/// <summary>
		/// Decrypts the 32-byte second reply with Kx under the current session IV and splits it: TI
		/// in bytes 0 to 3, RndA in 4 to 19, the card capabilities in 20 to 25 and the echoed PCD
		/// capabilities in 26 to 31. RndA is rotated with Tool.Rotate by 1 so the caller can
		/// compare it with the RndA that was sent.
		/// </summary>
		private bool ExtractFirstAuthenticatePart2Data (byte[] Kx, byte[] data, out byte[] TI, out byte[] RndA, out byte[] PICCcap2, out byte[] PCDcap2)
		{
			TI = new byte[4];
			RndA = new byte[16];
			PICCcap2 = new byte[6];
			PCDcap2 = new byte[6];
			//By default set the out-parameters to invalid values
			if (Kx == null || data == null) {
				return false;
			} else if (Kx.Length != 16 || data.Length != 32) {
				return false;
			}

			//Decrypt the answer from PICC for analysis
			data = this.DecryptAes (Kx, data);
			Array.Copy (data, 0, TI, 0, 4);
			Array.Copy (data, 4, RndA, 0, 16);
			Array.Copy (data, 20, PICCcap2, 0, 6);
			Array.Copy (data, 26, PCDcap2, 0, 6);
			RndA = Tool.Rotate(RndA, 1);
			return true;
		}

		/// <summary>
		/// Builds two 16-byte blocks from 5-byte slices of RndA and RndB and encrypts each under Kx
		/// with the current session IV. Kenc comes from RndA[11..15], RndB[11..15], RndA[4..8] XOR
		/// RndB[4..8] and the byte 0x11. Kmac comes from RndA[7..11], RndB[7..11], RndA[0..4] XOR
		/// RndB[0..4] and 0x22. 5+5+5+1 gives 16 bytes; on bad input both keys stay empty and the
		/// result is false.
		/// </summary>
		private bool ExtractSessionKeys (byte[] Kx, byte[] RndA, byte[] RndB, out byte[] Kenc, out byte[] Kmac)
		{
			Kenc = new byte[0];
			Kmac = new byte[0];
			if (Kx == null || RndA == null || RndB == null) {
				return false;
			} else if (RndA.Length != 16 || RndB.Length != 16 || Kx.Length != 16) {
				return false;
			}
			byte[] RndALo11 = new byte[5];
			byte[] RndBLo11 = new byte[5];
			byte[] RndALo4 = new byte[5];
			byte[] RndBLo4 = new byte[5];
			byte[] RndALo7 = new byte[5];
			byte[] RndBLo7 = new byte[5];
			byte[] RndAHi0 = new byte[5];
			byte[] RndBHi0 = new byte[5]; 
			Array.Copy (RndA, 11, RndALo11, 0, 5);
			Array.Copy (RndB, 11, RndBLo11, 0, 5);
			Array.Copy (RndA, 4, RndALo4, 0, 5);
			Array.Copy (RndB, 4, RndBLo4, 0, 5);
			Array.Copy (RndA, 7, RndALo7, 0, 5);
			Array.Copy (RndB, 7, RndBLo7, 0, 5);
			Array.Copy (RndA, 0, RndAHi0, 0, 5);
			Array.Copy (RndB, 0, RndBHi0, 0, 5);
			byte[] RndLo4Xor = Tool.Xor (RndALo4, RndBLo4);
			byte[] RndHi0Xor = Tool.Xor (RndAHi0, RndBHi0);
			if (RndLo4Xor.Length <= 0 || RndHi0Xor.Length <= 0) {
				return false;
			}
			Kenc = Tool.Concatenate (RndALo11, RndBLo11);
			Kenc = Tool.Concatenate (Kenc, RndLo4Xor);
			Kenc = Tool.Concatenate (Kenc, new byte[]{ 0x11 });

			Kmac = Tool.Concatenate (RndALo7, RndBLo7);
			Kmac = Tool.Concatenate (Kmac, RndHi0Xor);
			Kmac = Tool.Concatenate (Kmac, new byte[]{ 0x22 });
			Kenc = this.EncryptAes (Kx, Kenc);
			Kmac = this.EncryptAes (Kx, Kmac);
			return true;
		}

		/// <summary>
		/// Splits a read reply into its data and the trailing 8-byte MAC. The data comes back both
		/// as received (payload, used for the MAC) and decrypted with Kenc (data). The data part
		/// must be whole 16-byte blocks, at least one and at most 3456 bytes; a 40-byte reply, for
		/// example, gives 32 data bytes and an 8-byte MAC.
		/// </summary>
		private bool ExtractReadDataMac(byte[] input, out byte[] data, out byte[] payload, out byte[] mac){
			data = new byte[0];
			mac = new byte[0];
			payload = new byte[0];
			if(Sessiondata.Kenc == null || input == null){
				return false;
			} else if(Sessiondata.Kenc.Length != 16 || input.Length < 24 || ((input.Length - 8) % 16 != 0) || input.Length - 8 > 3456){
				return false;
			}
			//Extract MAC and payload
			int lenData = input.Length - 8;
			data = new byte[lenData];
			mac = new byte[8];
			Array.Copy (input, 0, data, 0, lenData);
			Array.Copy (input, lenData, mac, 0, 8);
			payload = (byte[])data.Clone ();
			data = this.DecryptAes(Sessiondata.Kenc, data);
			return true;
		}

		/// <summary>
		/// Strips the frame header. Byte 0 must equal the remaining length, byte 1 is skipped, and
		/// when byte 1 has bit 0x08 set one more byte is skipped. For example, {4, 0x02, 0x90, a,
		/// b} gives {0x90, a, b}, and {4, 0x0A, x, 0x90, a} gives {0x90, a}. Anything shorter than
		/// 3 bytes or with a wrong length byte gives an empty array.
		/// </summary>
		private byte[] ExtractTCLAPDU (byte[] response)
		{
			if (response == null) {
				return new byte[0];
			}
			//Drop TCL header and Fsc if exist
			if (response.Length < 3) {
				return new byte[0];
			} else if (response [0] != response.Length - 1) {
				return new byte[0];
			}
			int len = response.Length - 2;
			int start = 2;
			if ((response [1] & 0x08) == 0x08) {
				//There is a FSC attached
				len -= 1;
				start += 1;
			}
			byte[] apdu = new byte[len];
			Array.Copy (response, start, apdu, 0, len);
			return apdu;
		}

		/// <summary>
		/// Strips the frame and then the leading status byte, leaving only the data; a reply with
		/// no data gives an empty array.
		/// </summary>
		private byte[] ExtractDataFromTCLAPDU (byte[] response)
		{
			if (response == null) {
				return new byte[0];
			}
			byte[] apdu = ExtractTCLAPDU (response);
			if (apdu.Length <= 1) {
				return new byte[0];
			}
			byte[] data = new byte[apdu.Length - 1];
			Array.Copy (apdu, 1, data, 0, data.Length);
			return data;
		}

		/// <summary>
		/// Treats a reply as successful only when its first byte is 0x90; an empty reply, as when a
		/// command could not be built, fails.
		/// </summary>
		private bool CheckApduResult (byte[] result)
		{
			if (result == null) {
				return false;
			} else if (result.Length <= 0) {
				return false;
			} else if (result [0] != 0x90) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Draws 16 bytes from the system's cryptographic random generator, once per
		/// authentication.
		/// </summary>
		private byte[] GenerateRndA ()
		{
			byte[] random = new byte[16];
			using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider ()) {
				rng.GetBytes (random);
			}
			return random;
		}

		/// <summary>
		/// Decrypts with key Kx and the IV currently held in the session, so callers set the IV
		/// first; a key or IV that is null or not 16 bytes gives an empty array.
		/// </summary>
		private byte[] DecryptAes (byte[] Kx, byte[] cipher)
		{
			if (Kx == null || cipher == null || Sessiondata.IV == null) {
				return new byte[0];
			} else if (Kx.Length != 16 || Sessiondata.IV.Length != 16) {
				return new byte[0];
			}
			Aes Cipher = new Aes(Aes.KeySize.Bits128, Kx);
			Cipher.IV = Sessiondata.IV;
			byte[] plain;
			Cipher.InvCipherChained (cipher, out plain);
			//Do not reset IV as cipher block chaning is used (Default)		
			return plain;
		}

		/// <summary>
		/// Encrypts with key Kx and the session IV under the same rules as DecryptAes.
		/// </summary>
		private byte[] EncryptAes (byte[] Kx, byte[] plain)
		{
			if (Kx == null || plain == null || Sessiondata.IV == null) {
				return new byte[0];
			} else if (Kx.Length != 16 || Sessiondata.IV.Length != 16) {
				return new byte[0];
			}
			Aes Cipher = new Aes(Aes.KeySize.Bits128, Kx);
			Cipher.IV = Sessiondata.IV;
			byte[] cipher;
			Cipher.CipherChained (plain, out cipher);
			//Do not reset IV as cipher block chaning is used (Default)	
			return cipher;
		}

		/// <summary>
		/// Per-session state: read and write counters, TI, the current IV, the two session keys and
		/// both capability sets.
		/// </summary>
		private class SessionData
		{
			public ushort R_Ctr;
			public ushort W_Ctr;
			public ushort Session_Ctr;
			public byte[] TI;
			public byte[] IV;
			public byte[] Kenc;
			public byte[] Kmac;
			public byte[] PICCcap2;
			public byte[] PCDcap2;

			public SessionData ()
			{
				this.ResetAll ();
			}

			/// <summary>
			/// Command layout: TI in bytes 0 to 3, then R_Ctr and W_Ctr, each low byte first,
			/// repeated three times. With R_Ctr 1 and W_Ctr 2, the 12 bytes after TI are 01 00 02
			/// 00 three times. A missing or wrong-length TI is replaced by four zero bytes.
			/// </summary>
			public void SetIVforCommand ()
			{
				if (this.TI == null)
					this.TI = new byte[4];
				if (this.TI.Length != 4)
					this.TI = new byte[4];
				this.IV = new byte[16];
				this.TI.CopyTo (this.IV, 0);
				this.IV [4] = this.IV [8] = this.IV [12] = (byte)(this.R_Ctr & 0x00ff);
				this.IV [5] = this.IV [9] = this.IV [13] = (byte)(this.R_Ctr >> 8);
				this.IV [6] = this.IV [10] = this.IV [14] = (byte)(this.W_Ctr & 0x00ff);
				this.IV [7] = this.IV [11] = this.IV [15] = (byte)(this.W_Ctr >> 8);
			}

			/// <summary>
			/// Response layout: the same counter pattern in bytes 0 to 11 and TI in bytes 12 to 15.
			/// </summary>
			public void SetIVforResponse ()
			{
				if (this.TI == null)
					this.TI = new byte[4];
				if (this.TI.Length != 4)
					this.TI = new byte[4];
				this.IV = new byte[16];
				this.TI.CopyTo (this.IV, 12);
				this.IV [0] = this.IV [4] = this.IV [8] = (byte)(this.R_Ctr & 0x00ff);
				this.IV [1] = this.IV [5] = this.IV [9] = (byte)(this.R_Ctr >> 8);
				this.IV [2] = this.IV [6] = this.IV [10] = (byte)(this.W_Ctr & 0x00ff);
				this.IV [3] = this.IV [7] = this.IV [11] = (byte)(this.W_Ctr >> 8);
			}

			/// <summary>
			/// Sets an all-zero IV, used when deriving session keys.
			/// </summary>
			public void SetIVplain ()
			{
				this.IV = new byte[16];				
			}

			public void ResetCounters ()
			{
				this.R_Ctr = 0x0000;
				this.W_Ctr = 0x0000;
			}

			public void ResetSessionCounter ()
			{
				this.Session_Ctr = 0x0000;
			}

			/// <summary>
			/// Leaves Kenc and Kmac empty rather than null, so the length checks in CalculateMac
			/// and WriteEncryptedMacOnResponseMacOnCommand fail until an authentication stores new
			/// keys.
			/// </summary>
			public void ResetAll ()
			{
				this.ResetCounters ();
				this.ResetSessionCounter ();
				this.TI = new byte[4];
				this.Kenc = new byte[0];
				this.Kmac = new byte[0];
				this.PICCcap2 = new byte[0];
				this.PCDcap2 = new byte[0];
				this.SetIVplain ();
			}
		}
	}
}
