/*
 * Runs one fixed sequence against the chosen reader: version, select, login to sector 1, then a
 * 16-byte read of block 4, the first block of that sector. Each reply is checked for its expected
 * shape, and any mismatch becomes an exception, so every failure ends in exit code 1 and an open
 * reader is always closed.
 */
using System;

namespace Dalsavan.RFID.HF.Example
{
    /// <summary>
    /// Reads block 4 of the card in the reader's field. "Example.exe PORT" uses a SerialReader at
    /// 115200 baud, "Example.exe --driver" the DalsavanDriverReader.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe PORT | --driver");
                return 2;
            }
            // Declared outside the try so that the finally block can close it; it stays null if
            // construction throws.
            Reader reader = null;
            try
            {
                if (args[0] == "--driver")
                {
                    reader = new DalsavanDriverReader();
                    reader.Open();
                }
                else
                {
                    // Open with a port and baud rate is called on the SerialReader itself, which
                    // is why a typed local is kept next to the Reader variable.
                    var serial = new SerialReader();
                    reader = serial;
                    serial.Open(args[0], 115200);
                }
                Console.WriteLine("Reader: " + reader.GetVersion());
                var card = new MifareClassic(reader);
                byte[] uid = card.Select();
                // A UID has at least four bytes, so a shorter reply, such as a one-byte status, is
                // treated as no card.
                if (uid.Length < 4) throw new Exception("No card answers");
                Console.WriteLine("UID: " + BitConverter.ToString(uid));
                byte[] transportKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                // Key type 0xAA with six FF bytes logs in with key A set to the transport key that
                // MIFARE Classic trailers hold from the factory.
                byte[] login = card.AuthenticateWithCustomKey(1, 0xAA, transportKey);
                // Only a single 'L' byte counts as logged in; any other reply aborts before the
                // read.
                if (login.Length != 1 || login[0] != 'L') throw new Exception("Login to sector 1 failed");
                byte[] block = card.ReadBlock(4);
                if (block.Length != 16) throw new Exception("Reading block 4 failed");
                Console.WriteLine("Block 4: " + BitConverter.ToString(block));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                if (reader != null && reader.IsOpen) reader.Close();
            }
        }
    }
}
