/*
 * Checks that -debug_fwd relays traffic between a TCP debugger and a serial line, with socat's two
 * linked pseudo-terminals standing in for the device side and the test side of that line. The
 * debugger sends each packet behind a 4-byte length; the line must receive only the payloads, back
 * to back. Bytes written on the line must come back unchanged on the socket.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PsmDevice.Tests
{
    [Collection("server")]
    public class DebugFwdTests
    {
        private readonly Server server;

        public DebugFwdTests(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked for. A return of 0 means the stream
        /// has ended, and it fails the assertion instead of looping forever.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int n = 0; n < count; )
            {
                int read = stream.Read(data, n, count - n);
                Assert.True(read > 0);
                n += read;
            }
            return data;
        }

        [Fact]
        public void DebugFwdRelaysPacketsToTheSerialLineAndBack()
        {
            string device = Path.Combine(server.Work, "ttyDevice");
            string line = Path.Combine(server.Work, "ttyLine");
            // Given two pty addresses, socat links them to each other and creates symlinks at the
            // device and line paths; raw,echo=0 passes bytes through unchanged.
            Process socat = Process.Start(new ProcessStartInfo("socat", String.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", device, line)) { UseShellExecute = false });
            try
            {
                Assert.True(Server.WaitUntil(() => File.Exists(device) && File.Exists(line), 10));
                // The first relay never gets a debugger; the second replaces it.
                Assert.Contains("result = 0,", Server.Run("-debug_fwd", Server.Vita, "9101", device).Output);
                Assert.Contains("result = 0,", Server.Run("-debug_fwd", Server.Vita, "9100", device).Output);

                TcpClient debugger = null;
                // Retries for up to 10 s, because the relay may not be listening yet; each refused
                // connection throws SocketException and counts as not ready.
                Assert.True(Server.WaitUntil(() =>
                {
                    try { debugger = new TcpClient("localhost", 9100); return true; }
                    catch (SocketException) { return false; }
                }, 10));
                using (debugger)
                using (FileStream serial = new FileStream(line, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream serialOut = new FileStream(line, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    NetworkStream ns = debugger.GetStream();
                    byte[] small = { 1, 2, 3 };
                    // Builds 4500 bytes of (i*7) truncated to a byte; for example, i=40 gives 280,
                    // which is stored as 24.
                    byte[] large = Enumerable.Range(0, 4500).Select(i => (byte)(i * 7)).ToArray();
                    foreach (byte[] packet in new[] { small, large })
                    {
                        // Writes a 3 and then a 4500 as length prefixes, yet the bytes expected on
                        // the line are only the two payloads joined, 4503 bytes in all.
                        ns.Write(BitConverter.GetBytes(packet.Length), 0, 4);
                        ns.Write(packet, 0, packet.Length);
                    }
                    Assert.Equal(small.Concat(large).ToArray(), ReadExactly(serial, small.Length + large.Length));

                    byte[] answer = { 9, 8, 7, 6 };
                    serialOut.Write(answer, 0, answer.Length);
                    // Flush pushes the answer into the pty. The 10-second ReadTimeout makes a
                    // stalled relay throw IOException instead of hanging the test.
                    serialOut.Flush();
                    ns.ReadTimeout = 10000;
                    Assert.Equal(answer, ReadExactly(ns, answer.Length));
                }
            }
            finally
            {
                // Killing socat in finally removes the ptys even when an assertion fails.
                socat.Kill();
            }
        }
    }
}
