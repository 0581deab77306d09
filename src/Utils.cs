/*
 * Produces Intel HEX text in memory. GenerateHex writes one extended linear address record for the
 * top 16 bits of the start address, then data records of at most 16 bytes at rising offsets, then
 * the end-of-file record. CreateRecord formats each record and appends its checksum.
 * GenerateHexOtp builds a 16-byte block from a fixed constant and the PID, and places it at a
 * fixed address through GenerateHex.
 */
using System;
using System.Linq;
using System.Runtime;
using System.Text;

namespace RENVABEXElectronics.DUELink.Programmer
{
    static public class Utils
    {

        static public string GenerateHex(uint address, byte[] data)
        {
            StringBuilder hex = new StringBuilder();

            // Extended Linear Address Record
            ushort upperAddress = (ushort)(address >> 16);
            // For the OTP address 0x1FFF_7000 the upper half is 0x1FFF, which gives the record
            // :020000041FFFDC.
            hex.AppendLine(CreateRecord(0, 0x04, new byte[] { (byte)(upperAddress >> 8), (byte)(upperAddress & 0xFF) }));

            // Data Record
            ushort lowerAddress = (ushort)(address & 0xFFFF);
            int dataLength = data.Length;
            int bytesRemaining = dataLength;
            int dataPointer = 0;

            while (bytesRemaining > 0)
            {
                // Splits the data into 16-byte lines: 20 bytes give one line of 16 and one of 4,
                // and empty data gives no data records at all.
                int lineLength = Math.Min(16, bytesRemaining);
                byte[] lineData = new byte[lineLength];
                Array.Copy(data, dataPointer, lineData, 0, lineLength);

                hex.AppendLine(CreateRecord((ushort)(lowerAddress + dataPointer), 0x00, lineData));

                dataPointer += lineLength;
                bytesRemaining -= lineLength;
            }

            // End of File Record
            hex.AppendLine(":00000001FF");

            return hex.ToString();
        }


        private static string CreateRecord(ushort address, byte recordType, byte[] data)
        {
            byte dataLength = (byte)data.Length;
            byte[] record = new byte[4 + data.Length];

            record[0] = dataLength;
            record[1] = (byte)(address >> 8);
            record[2] = (byte)(address & 0xFF);
            record[3] = recordType;
            Array.Copy(data, 0, record, 4, data.Length);

            // Calculate the checksum
            byte checksum = 0;
            foreach (byte b in record)
            {
                checksum += b;
            }
            // Two's complement of the byte sum, so all record bytes plus the checksum add up to
            // zero modulo 256. For 02 0000 04 1F FF the sum 0x124 truncates to 0x24, and the
            // checksum is 0xDC.
            checksum = (byte)(~checksum + 1);

            // Create the record string
            StringBuilder record_str = new StringBuilder(":");
            record_str.AppendFormat("{0:X2}{1:X4}{2:X2}", dataLength, address, recordType);
            foreach (byte b in data)
            {
                record_str.AppendFormat("{0:X2}", b);
            }
            record_str.AppendFormat("{0:X2}", checksum);

            return record_str.ToString();
        }

        static public string GenerateHexOtp(int pid)
        {
            // Rejects PIDs that need more than three bytes; for example, 0x1000000 throws.
            if (pid > 0xFFFFFF)
            {
                throw new Exception("Invalid pid");
            }

            byte[] bigEndianBytes = BitConverter.GetBytes(0xBEEFDEAD);
            // Convert the integer to a byte array (little-endian)
            byte[] pidBytes = BitConverter.GetBytes(pid);

            // Combine the big-endian bytes and the pid bytes
            byte[] combinedBytes = new byte[16];
            for (int i = 0; i < 8; i++)
            {
                combinedBytes[i] = 0;
            }
            Array.Copy(bigEndianBytes, 0, combinedBytes, 0, bigEndianBytes.Length);
            // The block holds the constant's four bytes at offsets 0 to 3 and the PID's four bytes
            // at offsets 4 to 7, both in BitConverter's machine byte order, with 0xFF in offsets 8
            // to 15.
            Array.Copy(pidBytes, 0, combinedBytes, 4, pidBytes.Length);

            for (int i = 8; i < 16; i++)
            {
                combinedBytes[i] = 0xFF;
            }

            // Generate the hex string
            return GenerateHex(0x1FFF_7000, combinedBytes);
        }

    }
}
