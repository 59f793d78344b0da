/*
 * Starts socat to make two linked raw pseudo terminals whose links sit in a fresh temporary
 * directory, then opens the far link as a SerialPort. The program under test opens the near link,
 * and whatever it writes comes out of Far for the test to read. ReadPacket relies on ReadExactly
 * to gather a length-prefixed frame across short reads. Dispose closes the port, stops socat and
 * deletes the directory with both links.
 */
using System.Diagnostics;
using System.IO.Ports;

namespace EscLink.Tests
{
    /// <summary>
    /// Two linked pseudo terminals made by socat: the program opens Near, the test plays the ESC on Far.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process socat;
        private readonly string dir = Directory.CreateTempSubdirectory("pty").FullName;
        public string Near => Path.Combine(dir, "near");
        public SerialPort Far { get; }

        public PtyPair()
        {
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={Near} pty,raw,echo=0,link={Path.Combine(dir, "far")}") { UseShellExecute = false });
            // Polls up to 100 times at 50 ms, about five seconds, for socat to create both links;
            // the loop ends after the last try whether or not they exist.
            for (int i = 0; i < 100 && !(File.Exists(Near) && File.Exists(Path.Combine(dir, "far"))); i++)
                Thread.Sleep(50);
            Far = new SerialPort(Path.Combine(dir, "far"), 115200) { ReadTimeout = 2000 };
            Far.Open();
        }

        /// <summary>Reads one whole packet (header, length, rest) from the far end.</summary>
        public byte[] ReadPacket(int timeoutMs = 2000)
        {
            Far.ReadTimeout = timeoutMs;
            var head = new byte[2];
            ReadExactly(head, 0, 2);
            // The second byte is the total packet length including both header bytes, so a header
            // of 0xAA 0x06 yields a 6-byte array with 4 bytes still to read.
            var packet = new byte[head[1]];
            head.CopyTo(packet, 0);
            ReadExactly(packet, 2, packet.Length - 2);
            return packet;
        }

        private void ReadExactly(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Read can return fewer bytes than asked, so the loop advances until count reaches
                // zero; a stall longer than ReadTimeout ends in a TimeoutException.
                int n = Far.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }

        public void Dispose()
        {
            Far.Close();
            if (!socat.HasExited)
                socat.Kill();
            // Waiting for exit after the kill means socat has stopped before the directory holding
            // its links is deleted.
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
