// Stands in for the DeviceProgramming package, which no registry serves here. This is a real
// replacement: it parses Intel HEX into a memory image, the one job that src/ asks of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DeviceProgramming.Memory
{
    /// <summary>
    /// A memory image: blocks of bytes at their absolute addresses, ordered by address.
    /// </summary>
    public class RawMemory
    {
        public SortedList<uint, byte[]> Blocks { get; } = new SortedList<uint, byte[]>();

        public int Size
        {
            get
            {
                int size = 0;
                foreach (byte[] block in Blocks.Values)
                {
                    size += block.Length;
                }
                return size;
            }
        }
    }
}

namespace DeviceProgramming.FileFormat
{
    using DeviceProgramming.Memory;

    public static class IntelHex
    {
        /// <summary>
        /// Reads records 00 (data), 01 (end of file), 02 (extended segment address) and 04
        /// (extended linear address); 03 and 05 (start addresses) are read and passed over. A record
        /// with a wrong length or checksum, or of another type, throws.
        /// </summary>
        public static RawMemory ParseFile(string path)
        {
            var memory = new RawMemory();
            var data = new List<byte>();
            uint blockStart = 0;
            uint baseAddress = 0;
            int lineNumber = 0;
            foreach (string rawLine in File.ReadLines(path))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                byte[] record = ParseRecord(line, lineNumber);
                byte[] payload = new byte[record[0]];
                Array.Copy(record, 4, payload, 0, payload.Length);
                switch (record[3])
                {
                    case 0x00:
                        uint address = baseAddress + (uint)((record[1] << 8) | record[2]);
                        if (data.Count > 0 && address != blockStart + (uint)data.Count)
                        {
                            memory.Blocks.Add(blockStart, data.ToArray());
                            data.Clear();
                        }
                        if (data.Count == 0)
                        {
                            blockStart = address;
                        }
                        data.AddRange(payload);
                        break;
                    case 0x01:
                        if (data.Count > 0)
                        {
                            memory.Blocks.Add(blockStart, data.ToArray());
                        }
                        return memory;
                    case 0x02:
                        CheckLength(payload, 2, lineNumber);
                        baseAddress = (uint)((payload[0] << 8) | payload[1]) << 4;
                        break;
                    case 0x04:
                        CheckLength(payload, 2, lineNumber);
                        baseAddress = (uint)((payload[0] << 8) | payload[1]) << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        CheckLength(payload, 4, lineNumber);
                        break;
                    default:
                        throw new FormatException($"Line {lineNumber}: unknown record type {record[3]:X2}");
                }
            }
            throw new FormatException("No end of file record");
        }

        private static byte[] ParseRecord(string line, int lineNumber)
        {
            if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
            {
                throw new FormatException($"Line {lineNumber}: not an Intel HEX record");
            }
            byte[] record = new byte[(line.Length - 1) / 2];
            byte sum = 0;
            for (int i = 0; i < record.Length; i++)
            {
                if (!byte.TryParse(line.AsSpan(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out record[i]))
                {
                    throw new FormatException($"Line {lineNumber}: not a hex digit");
                }
                sum += record[i];
            }
            if (record.Length != record[0] + 5)
            {
                throw new FormatException($"Line {lineNumber}: length does not match the byte count");
            }
            if (sum != 0)
            {
                throw new FormatException($"Line {lineNumber}: wrong checksum");
            }
            return record;
        }

        private static void CheckLength(byte[] payload, int length, int lineNumber)
        {
            if (payload.Length != length)
            {
                throw new FormatException($"Line {lineNumber}: wrong length for this record type");
            }
        }
    }
}
