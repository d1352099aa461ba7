// Replacement for the HexIO package, which no registry reachable here serves: only the members
// that GFirmware calls, reading and writing Intel HEX records for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HexIO
{
    /// <summary>
    /// One Intel HEX record: count, address high, address low, type, data and checksum.
    /// </summary>
    public class IntelHexRecord
    {
        public List<byte> Bytes { get; protected set; }

        public IntelHexRecord(byte[] bytes)
        {
            Bytes = new List<byte>(bytes);
        }

        public string ToHexRecordString()
        {
            StringBuilder sb = new StringBuilder(":");
            foreach (byte b in Bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }

    public class IntelHexReaderState
    {
        /// <summary>
        /// True once the end-of-file record (type 01) has been read.
        /// </summary>
        public bool Eof { get; internal set; }
    }

    /// <summary>
    /// Reads an Intel HEX file one record at a time; a line that is not a valid record throws.
    /// </summary>
    public class IntelHexStreamReader
    {
        private readonly string[] lines;
        private int next = 0;

        public IntelHexReaderState State { get; } = new IntelHexReaderState();

        public IntelHexStreamReader(string path)
        {
            lines = File.ReadAllLines(path);
        }

        public IntelHexRecord ReadHexRecord()
        {
            if (State.Eof || next >= lines.Length)
                throw new EndOfStreamException("Intel Hex file ends before its end-of-file record");

            int lineNumber = next + 1;
            string line = lines[next++].Trim();
            if (!line.StartsWith(":") || line.Length < 11 || line.Length % 2 == 0)
                throw new FormatException("Intel Hex line " + lineNumber + " is not a record");

            byte[] bytes = Convert.FromHexString(line.Substring(1));
            if (bytes.Length != bytes[0] + 5)
                throw new FormatException("Intel Hex line " + lineNumber + " length disagrees with its count");

            byte sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            if (sum != 0)
                throw new FormatException("Intel Hex line " + lineNumber + " has a wrong checksum");

            State.Eof = bytes[3] == 0x01;
            return new IntelHexRecord(bytes);
        }
    }
}
