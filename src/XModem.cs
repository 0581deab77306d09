/*
 * Sends a byte array over a serial port the caller has already opened, using XMODEM-1K framing
 * with a CRC. Each 1024-byte block goes out as an STX packet, and the sender waits for an ACK
 * before sending the next one. After the last block it sends EOT and waits for a final ACK.
 * PacketSent reports progress after each acknowledged block.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace RENVABEXElectronics.DUELink.Programmer
{
    public class XModem
    {
        private SerialPort port;

        // constants
        const byte SOH = 0x01;
        const byte STX = 0x02;
        const byte EOT = 0x04;
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const byte CAN = 0x18;
        const byte CTRLZ = 0x1A;
        const byte CPMEOF = 0x1A; // Ctrl-Z
        const ushort MAXRETRANS = 25; // Maximum number of retransmissions

        const int ERROR_NO_ERROR = 0x0;
        const int ERROR_CLIENT_CANCEL = -1;
        const int ERROR_NO_SIGNAL = -2;
        const int ERROR_DATA_BREAK = -3;
        const int ERROR_SERVER_CANCEL = -4;

        public static int ErrorCode = ERROR_NO_ERROR;

        public event SendEventHandler PacketSent;
        public delegate void SendEventHandler(int value, int total);

        public XModem(SerialPort port)
        {
            this.port = port;
        }

        public bool Transmit(byte[] data, int timeout)
        {
            int packetNumber = 1; // Start packet number at 1

            // With empty data the loop never runs, and only EOT is sent.
            for (int i = 0; i < data.Length; )
            {
                // Determine the size of the chunk to send
                int chunkSize = Math.Min(1024, data.Length - i);

                // Create a chunk of data
                byte[] chunk = new byte[1024];
                Array.Copy(data, i, chunk, 0, chunkSize);

                // If the chunk is smaller than 1024 bytes, pad it with CTRL-Z
                if (chunkSize < 1024)
                {
                    // Pads a short final block with 0x1A, so 1500 bytes go out as one full block
                    // and then a second block with 476 data bytes followed by 548 padding bytes.
                    for (int j = chunkSize; j < 1024; j++)
                    {
                        chunk[j] = CTRLZ;
                    }
                }

                // Prepare the packet
                byte[] packet = new byte[3 + 1024 + 2]; // STX + Packet Number + Complement + Data + CRC
                packet[0] = STX;
                // The byte cast wraps the block number, so block 256 is sent as 0 with complement
                // 0xFF, which keeps number plus complement equal to 255.
                packet[1] = (byte)packetNumber;
                packet[2] = (byte)(255 - packetNumber);
                Array.Copy(chunk, 0, packet, 3, 1024);

                // Calculate CRC
                ushort crc = CalculateCRC(chunk);
                // The CRC covers only the 1024 data bytes and is sent high byte first.
                packet[1027] = (byte)((crc >> 8) & 0xFF);
                packet[1028] = (byte)(crc & 0xFF);

                // Send the packet
                port.Write(packet, 0, packet.Length);

                // Wait for ACK
                if (!WaitForByte(ACK, timeout))
                {
                    // No ACK received, abort transfer
                    return false;
                }

                // Update packet number for the next chunk
                i += 1024;
                packetNumber++;

                // The event is raised without a null check, so a handler must be attached before
                // Transmit is called. The value passed is the offset after the block, so for 1500
                // bytes the calls report 1024 and then 2048 against a total of 1500.
                PacketSent(i, data.Length);
            }

            // Send EOT
            port.Write(new byte[] { EOT }, 0, 1);
            return WaitForByte(ACK, timeout);
        }

        private bool WaitForByte(byte expected, int timeout)
        {
            // Polls every 100 ms and discards any byte that is not the expected one, so the real
            // wait can run past the timeout by up to one sleep.
            var start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < timeout)
            {
                if (port.BytesToRead > 0)
                {
                    int received = port.ReadByte();
                    if (received == expected)
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        private ushort CalculateCRC(byte[] data)
        {
            // CRC-16 with polynomial 0x1021 and initial value 0, processed most significant bit
            // first, as XMODEM-CRC uses.
            ushort crc = 0;
            foreach (byte b in data)
            {
                crc = (ushort)(crc ^ (b << 8));
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc = (ushort)(crc << 1);
                    }
                }
            }
            return crc;
        }
    }
}
