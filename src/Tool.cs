using System;
using System.Text;

namespace Dalsavan.RFID.HF
{
    /// <summary>
    /// Helper Class for Conversion Tasks
    /// </summary>
    internal class Tool
    {
        /// <summary>
        /// Formats as lowercase hex with at least two digits, so 10 gives "0a" and 300 gives "12c".
        /// </summary>
        static public String ConvertIntToAsciiString(int value)
        {
            String str = "";
            try
            {
                str = String.Format("{0:x2}", value);
            }
            catch (Exception)
            {
                str = "";
            }
            return str;
        }
        /// <summary>
        /// Uppercase hex with no separators, e.g. {0x0A, 0xFF} gives "0AFF". A null buffer yields
        /// "" because the exception is caught.
        /// </summary>
        static public String ConvertHexArrayToHexString(byte[] buffer)
        {
            String str = "";
            try
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    str += String.Format("{0:X2}", buffer[i]); 
                }
            }
            catch (Exception)
            {
                str = "";
            }
            return str;
        }
        /// <summary>
        /// Pads the trimmed text on the right with '0' up to two characters per byte, so "1A2" with
        /// length 2 becomes "1A20" and gives {0x1A, 0x20}. Characters beyond length * 2 are
        /// ignored. Returns false on non-hex text or when array has too few slots, and bytes before
        /// the failing one stay written.
        /// </summary>
        static public bool ReadAsBytes(String str, string fieldname, byte[] array, int offset, int length)
        {
            try
            {
                str = str.Trim();
                if (str.Length < length * 2)
                {
                    String padding = new string('0', length * 2 - str.Length);
                    str = str + padding;
                }
                for (int i = 0; i < length; i++)
                {
                    byte b = Byte.Parse(str.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
                    array[i + offset] = b;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The separator goes only between bytes, never after the last one: {0x01, 0x02} with " "
        /// gives "01 02".
        /// </summary>
        static public String ConvertHexArrayToHexString(byte[] buffer, string space)
        {
            String str = "";
            try
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (i == buffer.Length - 1) space = "";
                    str += String.Format("{0:X2}", buffer[i]) + space; 
                }
            }
            catch (Exception)
            {
                str = "";
            }
            return str;
        }
        /// <summary>
        /// Converts from index start to the end. A start at or past the end gives "".
        /// </summary>
        static public String ConvertHexArrayToHexString(byte[] buffer, int start)
        {
            String str = "";
            try
            {
                if (start >= buffer.Length) return str;
                for (int i = 0; i < buffer.Length - start; i++)
                {
                    str += String.Format("{0:X2}", buffer[i + start]); 
                }
            }
            catch (Exception)
            {
                str = "";
            }
            return str;
        }
        static public String ConvertHexArrayToAsciiString(byte[] hexArray)
        {
            String str = "";
            try
            {
                for (int i = 0; i < hexArray.Length; i++)
                {
                    str += String.Format("{0:X2}", hexArray[i]);
                }
            }
            catch (Exception)
            {
                str = "";
            }
            return str;
        }
        /// <summary>
        /// Reads two characters at a time, so an odd trailing character is dropped. Non-hex text
        /// throws, because nothing here catches it. Space and control characters also become '.',
        /// so "4120" gives "A.".
        /// </summary>
        static public string HexString2Ascii(string hexString)
        {
            StringBuilder sb = new StringBuilder();
            char c;
            // Loop through the string, cutting the string in pieces of 2 chars
            for (int i = 0; i <= hexString.Length - 2; i += 2)
            {
                // Next line splits of 2 characters and converts these to a HEX value. 
                // This HEX value is converted to a char and added to a StringBuilder.
                c = Convert.ToChar(int.Parse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber));
                // Characters that are neither letters, digits nor punctuation are replaced by '.'
                if (!Char.IsLetterOrDigit(c) && !Char.IsPunctuation(c)) c = '.';
                sb.Append(System.Convert.ToString(c));
            }
            // Return the StringBuilder in string format
            return sb.ToString();
        }
        /// <summary>
        /// Helper method for Debugging purposes
        /// Prints the passed argument as a HEX-code to a byte array
        /// </summary>
        /// <param name="hexArray"></param>
        /// <returns></returns>
        static public byte[] ConvertHexArrayToAsciiArray(byte[] hexArray)
        {
            // Each byte becomes two ASCII characters of uppercase hex, so {0x1F} gives {0x31,
            // 0x46} ("1F"). The result is twice the input length.
            byte[] b = new byte[hexArray.Length * 2];
            string str = "";
            try
            {
                int i = 0;
                // buildup String for HEX-Code Representation
                for (i = 0; i < hexArray.Length; i++)
                {
                    str += String.Format("{0:X2}", hexArray[i]);
                }

                // convert to byte[]
                for (i = 0; i < hexArray.Length * 2; i++)
                {
                    b[i] = (byte)(str[i]);
                }
            }
            catch (System.Exception)
            {
                b = new byte[0];
            }
            return b;
        }
        /// <summary>
        /// Converts an array that is read using RS-232 into a HEX array
        /// </summary>
        /// <param name="Ascii"></param>
        /// <returns></returns>
        static public byte[] ConvertASCIIArrayToHexArray(byte[] Ascii)
        {
            // Each pair of consecutive uppercase hex characters becomes one byte, and every other
            // byte passes through unchanged. "1F\r\n" gives {0x1F, 0x0D, 0x0A}. A lone hex
            // character before a non-hex byte is copied as is, and a lone one at the very end is
            // dropped. The output is never longer than the input, so an array of input size is
            // enough.
            byte[] hex = new byte[Ascii.Length];
            // Current Position in Array
            int arrayPos = 0;
            byte k = 0;
            byte c = 0;
            bool isFirstDigit = true;
            for (int i = 0; i < Ascii.Length; i++)
            {
                k = c;
                c = Ascii[i];
                // Check if it is HEX Char ('0'..'9', 'A'...'F') according to RS232 code
                if (isHexChar(c))
                {
                    // Check if previously the first digit was matched
                    if (!isFirstDigit && isHexChar(k))
                    {
                        string byteStr = Convert.ToString(Convert.ToChar(k)) + Convert.ToString(Convert.ToChar(c));
                        hex[arrayPos++] = Byte.Parse(byteStr.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                        // Reset Flag
                        isFirstDigit = true;
                    }
                    else isFirstDigit = false;
                }
                else
                {
                    if (!isFirstDigit)
                    {
                        hex[arrayPos++] = k;
                    }
                    hex[arrayPos++] = c;
                    // Reset Flag
                    isFirstDigit = true;
                }
            }

            // Cuts the working array down to the bytes actually produced.
            return Resize(hex, 0, arrayPos);
        }
        /// <summary>
        /// Helper method for ConvertASCIIArrayToHexArray
        /// </summary>
        /// <param name="Ascii"></param>
        /// <returns></returns>
        static private bool isHexChar(byte Ascii)
        {
            return ((Ascii >= '0' && Ascii <= '9') || (Ascii >= 'A' && Ascii <= 'F'));
        }
        /// <summary>
        /// Resizes the array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        static public byte[] Resize(byte[] array, int start, int length)
        {
            // When length equals the array length, the same array object is returned, not a copy.
            if (array.Length == length)
                return array;
            if (length <= 0)
            {
                return new byte[0];
            }

            byte[] result = new byte[length];
            try
            {
                // If too few source bytes remain, only those are copied and the tail stays zero.
                // With 10 bytes, start 8 and length 5, two bytes are copied and three zeros
                // follow.
                if (array.Length < length + start) length = array.Length - start;
                for (int i = 0; i < length; i++)
                {
                    result[i] = array[i + start];
                }
            }
            catch (System.Exception)
            {
                result = new byte[0];
            }
            return result;
        }
        /// <summary>
        /// Concatenates two arrays
        /// </summary>
        /// <param name="arrayA"></param>
        /// <param name="arrayB"></param>
        /// <returns></returns>
        static public byte[] Concatenate(byte[] arrayA, byte[] arrayB)
        {
            byte[] result = new byte[arrayA.Length + arrayB.Length];
            Array.Copy(arrayA, result, arrayA.Length);
            Array.Copy(arrayB, 0, result, arrayA.Length, arrayB.Length);

            return result;
        }
        /// <summary>
        /// Compares two byte-arrays
        /// </summary>
        /// <param name="arr1"></param>
        /// <param name="arr2"></param>
        /// <returns></returns>
        static public Boolean ArrayEqual(byte[] arr1, byte[] arr2)
        {
            // A null array, or two empty arrays, compare as not equal.
            if (arr1 == null || arr2 == null) return false;
            if (arr1.Length != arr2.Length || arr1.Length <= 0) return false;
            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i]) return false;
            }
            return true;
        }
        /// <summary>
        /// Rotates the array left with an indecated shift
        /// </summary>
        /// <param name="array"></param>
        /// <param name="shift"></param>
        /// <returns></returns>
        static public byte[] Rotate(byte[] array, int shift)
        {
            // With {1,2,3,4} and shift 1, the result is {4,1,2,3}. A shift of n*Length leaves the
            // order unchanged. An empty array throws DivideByZeroException.
            shift = array.Length - (shift % array.Length);
            byte[] result = new byte[array.Length];
            for (int i = 0; i < array.Length; i++)
            {
                result[i] = array[((i + shift) % array.Length)];
            }
            return result;
        }
        /// <summary>
        /// Mirrors the array
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        static public byte[] Mirror(byte[] array)
        {
            int l = array.Length;
            byte[] result = new byte[l];
            for (int i = 0; i < l; i++)
            {
                result[i] = array[l - 1 - i];
            }
            return result;
        }
        /// <summary>
        /// bitwise-XORs the two arrays
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        static public byte[] Xor(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return null; // Note: To avoid the need to distinguish between which is longer, simply specify arrays of equal length for this method. 
            byte[] result = new byte[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                result[i] = (byte)(a[i] ^ b[i]);
            }
            return result;
        }
    }
}
