using System.Security.Cryptography;

namespace Dalsavan.RFID.HF
{
    /// <summary>
    /// AES-128 as MifarePlus uses it. The block cipher itself is the framework's AES. The IV
    /// array handed in is never changed.
    /// </summary>
    internal class Aes
    {
        public enum KeySize
        {
            Bits128
        }

        private readonly byte[] key;

        public byte[] IV { get; set; }

        public Aes(KeySize keySize, byte[] key)
        {
            this.key = key;
            IV = new byte[16];
        }

        /// <summary>
        /// Encrypts one 16-byte block into output.
        /// </summary>
        public void Cipher(byte[] input, byte[] output)
        {
            Transform(CipherMode.ECB, true, input).CopyTo(output, 0);
        }

        /// <summary>
        /// CBC over the whole input, starting from IV, without padding.
        /// </summary>
        public void CipherChained(byte[] input, out byte[] output)
        {
            output = Transform(CipherMode.CBC, true, input);
        }

        public void InvCipherChained(byte[] input, out byte[] output)
        {
            output = Transform(CipherMode.CBC, false, input);
        }

        private byte[] Transform(CipherMode mode, bool encrypt, byte[] input)
        {
            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Mode = mode;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                aes.IV = IV;
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return transform.TransformFinalBlock(input, 0, input.Length);
                }
            }
        }
    }
}
