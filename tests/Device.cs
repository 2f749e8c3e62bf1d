/*
 * Runs socat to join a pty at Port either to ReaderDevice.exe under mono or to a second pty at
 * Peer, all inside a fresh temporary directory, then waits for the links so tests can open Port
 * through SerialReader at 115200 baud. Dispose stops socat and deletes that directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Dalsavan.RFID.HF.Tests
{
    /// <summary>
    /// Starts socat with the stand-in reader device (or, with no device, a second pty named Peer)
    /// on a temporary path, and stops it at the end.
    /// </summary>
    public sealed class Device : IDisposable
    {
        public readonly string Port, Peer;
        private readonly string dir;
        private readonly Process socat;

        public Device(bool withReader = true)
        {
            dir = Path.Combine(Path.GetTempPath(), "rfid-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Port = Path.Combine(dir, "reader");
            Peer = Path.Combine(dir, "peer");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReaderDevice.exe");
            // The EXEC address is quoted so socat takes the mono command and the path as one
            // address.
            string other = withReader ? "\"EXEC:mono " + exe + "\"" : "PTY,link=" + Peer + ",raw,echo=0";
            socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=" + Port + ",raw,echo=0 " + other) { UseShellExecute = false });
            // Polls every 50 ms, at most 100 times (about 5 seconds), until the needed links
            // exist; it does not throw if they never appear.
            for (int i = 0; i < 100 && !(File.Exists(Port) && (withReader || File.Exists(Peer))); i++) Thread.Sleep(50);
        }

        public SerialReader Open()
        {
            var reader = new SerialReader();
            reader.Open(Port, 115200);
            return reader;
        }

        public void Dispose()
        {
            socat.Kill();
            // Waiting for socat to exit before deleting keeps it from still using the links in the
            // directory.
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
