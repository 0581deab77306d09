/*
 * Tests XModem.Transmit against a board played on the master side of a libc pseudo-terminal, whose
 * slave side is the SerialPort handed to XModem. In the first test a background task reads each
 * fixed-size frame and answers ACK while Transmit runs on the test thread. The frames, their CRCs,
 * the padding, the closing EOT and the PacketSent reports are then checked. The second test leaves
 * the master silent and expects Transmit to fail without raising any report.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RENVABEXElectronics.DUELink.Programmer.Tests
{
    public class XModemTests
    {
        const byte STX = 0x02;
        const byte EOT = 0x04;
        const byte ACK = 0x06;

        [Fact]
        public async Task TransmitSendsNumberedCrcBlocksThenEot()
        {
            // 1124 bytes is one full 1024-byte block and 100 more, so the second block needs 924
            // pad bytes.
            byte[] data = Enumerable.Range(0, 1024 + 100).Select(i => (byte)(i * 7 + 3)).ToArray();
            using var pty = new PseudoTerminal();
            var frames = new List<byte[]>();
            Task<byte> receiver = Task.Run(() =>
            {
                for (int n = 0; n < 2; n++)
                {
                    // 1029 bytes make one frame: STX, the block number, its complement, 1024 data
                    // bytes and two CRC bytes.
                    frames.Add(pty.Read(1029));
                    pty.Write(ACK);
                }
                // After the two blocks the next byte should be EOT; it is returned for the check
                // below and acknowledged so that Transmit can finish.
                byte last = pty.Read(1)[0];
                pty.Write(ACK);
                return last;
            });
            var sent = new List<(int, int)>();
            var modem = new XModem(pty.Port);
            modem.PacketSent += (value, total) => sent.Add((value, total));

            Assert.True(modem.Transmit(data, 2000));

            Assert.Equal(EOT, await receiver);
            // CRC-16/XMODEM of each padded block, from Python's binascii.crc_hqx(block, 0).
            ushort[] crcs = { 0x7BE2, 0x87E1 };
            for (int n = 0; n < 2; n++)
            {
                byte[] frame = frames[n];
                // Block numbers start at 1, and the third byte is 255 minus the number: block 1
                // gives 254, block 2 gives 253.
                Assert.Equal(new byte[] { STX, (byte)(n + 1), (byte)(254 - n) }, frame.Take(3));
                // The CRC follows the data at offsets 1027 and 1028, high byte first.
                Assert.Equal(new byte[] { (byte)(crcs[n] >> 8), (byte)crcs[n] }, frame.Skip(1027));
            }
            Assert.Equal(data.Take(1024), frames[0].Skip(3).Take(1024));
            Assert.Equal(data.Skip(1024).Concat(Enumerable.Repeat((byte)0x1A, 924)), frames[1].Skip(3).Take(1024));
            // The reported count grows by whole padded blocks, so it reaches 2048 while the total
            // stays 1124.
            Assert.Equal(new[] { (1024, 1124), (2048, 1124) }, sent);
        }

        [Fact]
        public void TransmitWithoutAckReturnsFalse()
        {
            using var pty = new PseudoTerminal();
            var modem = new XModem(pty.Port);
            int sent = 0;
            modem.PacketSent += (value, total) => sent++;

            Assert.False(modem.Transmit(new byte[10], 300));
            Assert.Equal(0, sent);
        }

        /// <summary>
        /// A pseudo-terminal pair: the SerialPort opens the slave, the test plays the board on the
        /// master.
        /// </summary>
        private sealed class PseudoTerminal : IDisposable
        {
            [DllImport("libc", SetLastError = true)]
            static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);

            [DllImport("libc", SetLastError = true)]
            static extern nint read(int fd, byte[] buffer, nint count);

            [DllImport("libc", SetLastError = true)]
            static extern nint write(int fd, byte[] buffer, nint count);

            [DllImport("libc")]
            static extern int close(int fd);

            private readonly int master;

            public SerialPort Port { get; }

            public PseudoTerminal()
            {
                byte[] name = new byte[256];
                // openpty writes the slave's device path into name, ended by a zero byte; the null
                // termios and winsize pointers keep the defaults.
                Assert.Equal(0, openpty(out master, out int slave, name, IntPtr.Zero, IntPtr.Zero));
                Port = new SerialPort(Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)), 115200);
                Port.Open();
                // Only the port holds the slave now, so closing it ends a read on the master.
                close(slave);
            }

            public byte[] Read(int count)
            {
                byte[] result = new byte[count];
                byte[] buffer = new byte[count];
                for (int done = 0; done < count;)
                {
                    // A read on the master may return fewer bytes than asked, so the loop adds
                    // chunks until count bytes have arrived; zero or an error throws instead of
                    // looping forever.
                    int got = (int)read(master, buffer, count - done);
                    if (got <= 0)
                    {
                        throw new InvalidOperationException("The pseudo-terminal closed");
                    }
                    Array.Copy(buffer, 0, result, done, got);
                    done += got;
                }
                return result;
            }

            public void Write(byte value)
            {
                write(master, new[] { value }, 1);
            }

            public void Dispose()
            {
                Port.Close();
                close(master);
            }
        }
    }
}
