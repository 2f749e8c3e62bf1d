using System;
using Xunit;

namespace Dalsavan.RFID.HF.Tests
{
    public class SerialReaderTests
    {
        [Fact]
        public void ProtocolNeedsAnOpenReader()
        {
            var reader = new SerialReader();
            var e = Assert.Throws<Exception>(() => reader.Protocol('v', 100));
            Assert.Equal("Reader is not open", e.Message);
        }
    }
}
