/*
 * Round-trips firmware through GFirmware: Intel HEX lines built by Record are read with
 * FromIntelHex, saved to and loaded from a .gfw file with header fields, and written back as HEX
 * that must match line for line. Other facts check that a failed HEX read or JSON load keeps the
 * earlier state, that an empty payload saves nothing, and that GetGravity orders versions
 * numerically. Each test instance gets its own temporary directory, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using GFiwLib;
using Xunit;

namespace Tests
{
    public class GFirmwareTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("gfw").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// An Intel HEX record line with its checksum computed.
        /// </summary>
        public static string Record(int address, int type, params byte[] data)
        {
            // The bytes are count, address high byte, address low byte, record type, then data.
            // The checksum is the low byte of the negated sum: Record(0, 1) sums 00 00 00 01 to 1,
            // giving FF and the end-of-file line :00000001FF.
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            byte sum = (byte)-bytes.Sum(b => b);
            return ":" + Convert.ToHexString(bytes) + sum.ToString("X2");
        }

        /// <summary>
        /// An extended linear address record (type 4) that sets the upper address to 0x0800, two
        /// data records at offsets 0 and 8, and the end-of-file record.
        /// </summary>
        public static readonly string[] Hex =
        {
            Record(0, 4, 0x08, 0x00),
            Record(0x0000, 0, 0x00, 0x50, 0x00, 0x20, 0xC1, 0x01, 0x00, 0x08),
            Record(0x0008, 0, 0xDE, 0xAD, 0xBE, 0xEF),
            Record(0, 1)
        };

        private string write(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void HexToGfwAndBackGivesTheSameFileAndFields()
        {
            GFirmware fw = new GFirmware();
            Assert.True(fw.FromIntelHex(write("in.hex", Hex)).Item1);
            fw.Product = GPID.SOUL;
            fw.MCU = MCUID.L433A;
            fw.Revision = "REVJ";
            fw.Major = 2;
            fw.Minor = 10;
            fw.Build = 7;
            string gfw = Path.Combine(dir, "fw.gfw");
            Assert.Equal((true, "File Save OK"), fw.Save(gfw));

            GFirmware loaded = new GFirmware();
            Assert.Equal((true, "File Load OK"), loaded.Load(gfw));
            string outHex = Path.Combine(dir, "out.hex");
            Assert.True(loaded.ToIntelHex(outHex).Item1);

            Assert.Equal(Hex, File.ReadAllLines(outHex));
            Assert.Equal((GPID.SOUL, MCUID.L433A, "REVJ", 2, 10, 7),
                (loaded.Product, loaded.MCU, loaded.Revision, loaded.Major, loaded.Minor, loaded.Build));
        }

        [Fact]
        public void FromIntelHexOfABadFileAnswersFalseAndKeepsThePayload()
        {
            GFirmware fw = new GFirmware();
            Assert.True(fw.FromIntelHex(write("good.hex", Hex)).Item1);

            // The checksum digits are replaced by 00. The correct value here is BC, because the
            // bytes sum to 0x344 and the negated low byte is 0xBC, so the record fails its check.
            string bad = Hex[2].Substring(0, Hex[2].Length - 2) + "00";
            Assert.False(fw.FromIntelHex(write("bad.hex", Hex[0], Hex[1], bad, Hex[3])).Item1);
            Assert.False(fw.FromIntelHex(write("short.hex", Hex[0], Hex[1])).Item1);

            // Payload still holds the four records of the good file, one entry per line, and
            // writes them back unchanged.
            Assert.Equal(Hex.Length, fw.Payload.Count);
            Assert.True(fw.ToIntelHex(Path.Combine(dir, "out.hex")).Item1);
            Assert.Equal(Hex, File.ReadAllLines(Path.Combine(dir, "out.hex")));
        }

        [Fact]
        public void SaveOfAnEmptyPayloadWritesNoFile()
        {
            string path = Path.Combine(dir, "empty.gfw");
            Assert.Equal((false, "Payload is empty"), new GFirmware(GPID.SOUL, MCUID.F072).Save(path));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void LoadOfAFileThatIsNotJsonLeavesTheFirmwareUnchanged()
        {
            GFirmware fw = new GFirmware();
            fw.FromIntelHex(write("in.hex", Hex));
            fw.Major = 3;
            Assert.False(fw.Load(write("bad.gfw", "this is not json")).Item1);
            Assert.Equal(3, fw.Major);
            Assert.Equal(Hex.Length, fw.Payload.Count);
        }

        [Fact]
        public void GravityOrdersVersionsWithMultiDigitParts()
        {
            GFirmware older = new GFirmware { Major = 1, Minor = 10, Build = 0 };
            GFirmware newer = new GFirmware { Major = 2, Minor = 0, Build = 0 };
            // 1.10 must rank above 1.9.100, and 2.0 above both, so each part counts as a number
            // and a build of 100 does not lift 1.9 past 1.10.
            GFirmware build = new GFirmware { Major = 1, Minor = 9, Build = 100 };
            Assert.True(newer.GetGravity() > older.GetGravity());
            Assert.True(older.GetGravity() > build.GetGravity());
        }
    }
}
