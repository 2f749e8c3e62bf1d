/*
 * Checks that Tool.ConvertASCIIArrayToHexArray turns 300 ASCII pairs "1F" into 300 bytes of 0x1F
 * and passes the trailing CR LF through unchanged.
 */
using System.Linq;
using Xunit;

namespace Dalsavan.RFID.HF.Tests
{
    public class ToolTests
    {
        [Fact]
        public void AsciiToHexKeepsEveryByteOfALongInput()
        {
            byte[] ascii = System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("1F", 300)) + "\r\n");
            byte[] expected = Enumerable.Repeat((byte)0x1F, 300).Concat(new byte[] { 0x0D, 0x0A }).ToArray();
            // The type is looked up by name in Reader's assembly and its static method is invoked
            // with a null target.
            var m = typeof(Reader).Assembly.GetType("Dalsavan.RFID.HF.Tool").GetMethod("ConvertASCIIArrayToHexArray");
            Assert.Equal(expected, (byte[])m.Invoke(null, new object[] { ascii }));
        }
    }
}
