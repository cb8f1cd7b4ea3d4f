/*
 * Writes small Intel HEX and S-record files to a temporary directory and checks the segments,
 * binary images, entry address and dump that HexParser gives, and that a wrong checksum fails the
 * parse.
 */
using System.IO;
using System.Linq;
using DalnoBex.StdLib;
using Xunit;

namespace CANCfgLib.Tests
{
    public class HexTests
    {
        private static HexParser Parse(string dir, string name, params string[] lines)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllLines(file, lines);
            HexParser hex = new HexParser();
            Assert.True(hex.ParseFile(file));
            return hex;
        }

        [Fact]
        public void IntelHexGivesSegmentsImageAndDump()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The type 04 record sets the upper address 0x0001, so data at 0 and 0x10 land at
            // 0x10000 and 0x10010; the type 05 record gives the entry address 0x10010.
            HexParser hex = Parse(dir, "test.hex", ":020000040001F9", ":0400000001020304F2", ":0400100005060708D2", ":0400000500010010E6", ":00000001FF");

            Assert.Equal(new uint[] { 0x10000, 0x10010 }, hex.Segments.Select(s => s.Address));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, hex.Segments[0].Data);
            // These arguments give the whole image, 0x10000 to 0x10013, 0x14 bytes, with the gap
            // from 0x10004 to 0x1000F filled with 0xFF.
            byte[] image = hex.GetBinArray(0xFFFFFFFF, 0, 0xFF);
            Assert.Equal(0x14, image.Length);
            Assert.Equal(new byte[] { 4, 0xFF }, image[3..5]);
            Assert.Equal(new byte[] { 0xFF, 5 }, image[15..17]);
            // The end address is inclusive: 0x10002 to 0x10011 is 16 bytes, two of data, twelve of
            // fill and two of data.
            Assert.Equal(new byte[] { 3, 4 }.Concat(Enumerable.Repeat((byte)0xFF, 12)).Concat(new byte[] { 5, 6 }), hex.GetBinArray(0x10002, 0x10011, 0xFF));
            Assert.Equal(0x10010u, hex.EntryAddress);

            Assert.Equal(0x14, hex.WriteBinFile(Path.Combine(dir, "test.bin")));
            Assert.Equal(hex.GetBinArray(), File.ReadAllBytes(Path.Combine(dir, "test.bin")));
            Assert.True(hex.Dump(Path.Combine(dir, "test.txt")));
            // Dump writes one line per segment: eight hex digits, a colon and two spaces, then
            // each byte followed by a space, with lines separated by \n and none after the last.
            Assert.Equal("00010000:  01 02 03 04  \n00010010:  05 06 07 08  ", File.ReadAllText(Path.Combine(dir, "test.txt")));
        }

        [Fact]
        public void SRecordsGiveTheSegmentsOfTheSameIntelHex()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The records at 0x100 and 0x104 touch, so they join into one six-byte segment, while
            // 0x110 starts another; the S1 and S9 records give the same result.
            HexParser intel = Parse(dir, "test.hex", ":0401000001020304F1", ":020104000506EE", ":020110000708DE", ":00000001FF");
            HexParser srec = Parse(dir, "test.s19", "S00700007465737438", "S107010001020304ED", "S10501040506EA", "S10501100708DA", "S5030003F9", "S9030100FB");

            Assert.Equal(new uint[] { 0x100, 0x110 }, srec.Segments.Select(s => s.Address));
            Assert.Equal(intel.Segments.Select(s => (s.Address, string.Join(",", s.Data))), srec.Segments.Select(s => (s.Address, string.Join(",", s.Data))));
            Assert.Equal(intel.GetBinArray(), srec.GetBinArray());
            Assert.Equal(0x100u, srec.EntryAddress);
        }

        [Fact]
        public void WrongChecksumFails()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Each file's first data record has its checksum byte one higher than in the valid
            // records above.
            File.WriteAllLines(Path.Combine(dir, "bad.hex"), new[] { ":0401000001020304F2", ":00000001FF" });
            File.WriteAllLines(Path.Combine(dir, "bad.s19"), new[] { "S107010001020304EE", "S9030100FB" });

            Assert.False(new HexParser().ParseFile(Path.Combine(dir, "bad.hex")));
            Assert.False(new HexParser().ParseFile(Path.Combine(dir, "bad.s19")));
        }
    }
}
