/*
 * Takes DalsavanDriverReader through three states in one run. With MONO_REGISTRY_PATH on a new
 * empty temp folder, construction fails as not installed. After install-driver.sh runs with
 * argument 1, construction fails as not activated. Once RFD1 names the Device port, the reader
 * opens, lists only RFD1:, reports the Device version and selects a card. The driver file and the
 * registry folder are deleted at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Dalsavan.RFID.HF.Tests
{
    public class DalsavanDriverReaderTests
    {
        [Fact]
        public void ChecksTheInstallationThenTalksThroughTheDriver()
        {
            string registry = Path.Combine(Path.GetTempPath(), "rfid-registry-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Assert.Equal("Dalsavan RFID Driver is not installed", Assert.Throws<Exception>(() => new DalsavanDriverReader()).Message);
            string installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install-driver.sh");
            Process.Start(new ProcessStartInfo("sh", installer + " 1") { UseShellExecute = false }).WaitForExit();
            Assert.Equal("Dalsavan RFID Driver is not activated", Assert.Throws<Exception>(() => new DalsavanDriverReader()).Message);
            using (var device = new Device())
            {
                Environment.SetEnvironmentVariable("RFD1", device.Port);
                var reader = new DalsavanDriverReader();
                reader.Open();
                Assert.True(reader.IsOpen);
                Assert.Equal(new[] { "RFD1:" }, reader.GetPortNames());
                Assert.StartsWith("HF stand-in reader", reader.GetVersion());
                Assert.Equal(4, new Contactless(reader).Select().Length);
                reader.Close();
                Assert.False(reader.IsOpen);
            }
            File.Delete(@"\Windows\DalsavanRFID.dll");
            Directory.Delete(registry, true);
        }
    }
}
