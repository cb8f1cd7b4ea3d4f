/*
 * Builds small MDF files from the library's block classes, writes them to temp files, and checks
 * what MdfFile.Read, MdfFile.Sort and ASCExporter.ExportASC get back: groups, channel links,
 * record positions and CAN frames. Every writer first lays out all blocks with UpdateFilePos and
 * then calls Write, so links and DataPosition are known. It then seeks to DataPosition and writes
 * raw records after the blocks. Record layouts differ by test: 1- or 2-byte record ids, ID-block
 * framing with checksums, and groups without data. The last test checks field offsets and
 * truncation in single block encodings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DalnoBex.StdLib;
using Xunit;

namespace CANCfgLib.Tests
{
    public class MdfTests
    {
        /// <summary>
        /// Makes a channel with an empty description; in these tests type 1 is used for time
        /// channels and 0 for data channels.
        /// </summary>
        private static CNBlock Channel(string name, ushort type, ushort start_bit, ushort bits, CNBlock.SignalDataTypeT data_type)
        {
            CNBlock cn = new CNBlock();
            cn.SignalName = name;
            cn.SignalDesc = "";
            cn.ChannelType = type;
            cn.StartOffsetInBit = start_bit;
            cn.NumberOfBits = bits;
            cn.SignalDataType = data_type;
            return cn;
        }

        /// <summary>
        /// An 8-byte CAN payload channel with a Vector CAN extension block that carries the id, the
        /// bus channel and the channel name as message name, with "ECU" as sender.
        /// </summary>
        private static CNBlock CanChannel(string name, ushort start_bit, uint can_id, uint ch)
        {
            CNBlock cn = Channel(name, 0, start_bit, 64, CNBlock.SignalDataTypeT.BYTE_ARRAY);
            cn.SrcDependingExt = new CEBlock();
            cn.SrcDependingExt.SetVectorCANBlock(can_id, ch, name, "ECU");
            return cn;
        }

        private static void WriteBlocks(string file, IDBlock id, HDBlock hd)
        {
            // id.UpdateFilePos(0) returns the position after the ID block, and the HD block places
            // its whole tree from there; positions must be set before Write so links point to the
            // right offsets.
            hd.UpdateFilePos(id.UpdateFilePos(0));
            using (FileStream fs = new FileStream(file, FileMode.Create))
            {
                id.Write(null, fs, null);
                hd.Write(null, fs, null);
            }
        }

        /// <summary>
        /// Writes an unsorted MDF file: one data group with 1-byte record ids and two channel
        /// groups. Group 1 is CAN 0x123 on channel 1 with its time in ms (UINT through a LINEAR
        /// CC) before the data; group 2 is the extended id 0x1ABCDEF on channel 2 with its time in
        /// seconds (DOUBLE) after the data. Returns the data position and the records.
        /// </summary>
        private static uint WriteMdf(string file, out List<byte[]> records)
        {
            IDBlock id = new IDBlock();
            HDBlock hd = new HDBlock();
            hd.Date = "14:12:2026";
            hd.Time = "10:20:30";
            hd.ProgramBlock = new PRBlock();
            hd.ProgramBlock.BlockSize = 8;
            hd.ProgramBlock.Data = new byte[] { 1, 2, 3, 4 };
            DGBlock dg = new DGBlock();
            dg.RecordIDsNumber = 1;
            hd.AddDGBlock(dg);

            CGBlock cg1 = new CGBlock();
            cg1.RecordId = 1;
            // 12 data bytes: a 4-byte time at bit 0 and 8 CAN bytes at bit 32; with the 1-byte
            // record id each record takes 13 bytes.
            cg1.RecordDataSize = 12;
            cg1.RecordNumber = 2;
            CNBlock time1 = Channel("t", 1, 0, 32, CNBlock.SignalDataTypeT.UINT);
            // LINEAR with {0, 0.001} turns raw counts into seconds, so raw 10 reads as 0.010 s.
            time1.Conversion = new CCBlock(CCBlock.ConvsionType.LINEAR, new double[] { 0, 0.001 }, "s");
            cg1.AddCNBlock(time1);
            cg1.AddCNBlock(CanChannel("Msg1", 32, 0x123, 1));
            dg.AddCGBlock(cg1);

            CGBlock cg2 = new CGBlock();
            cg2.RecordId = 2;
            // 16 data bytes: 8 CAN bytes, then an 8-byte double time at bit 64; with the record id
            // each record takes 17 bytes.
            cg2.RecordDataSize = 16;
            cg2.RecordNumber = 1;
            // The top bit of 0x81ABCDEF marks an extended id, which the ASC output shows as
            // 1ABCDEFx.
            cg2.AddCNBlock(CanChannel("Msg2", 0, 0x81ABCDEF, 2));
            cg2.AddCNBlock(Channel("t", 1, 64, 64, CNBlock.SignalDataTypeT.DOUBLE));
            dg.AddCGBlock(cg2);

            // The groups interleave as 1, 2, 1, so records start 0, 13 and 30 bytes past the data
            // start, and their times (10 ms, 0.005 s, 20 ms) are not in time order in the file.
            records = new List<byte[]>
            {
                new byte[] { 1 }.Concat(BitConverter.GetBytes(10u)).Concat(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }).ToArray(),
                new byte[] { 2, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7, 0xA8 }.Concat(BitConverter.GetBytes(0.005)).ToArray(),
                new byte[] { 1 }.Concat(BitConverter.GetBytes(20u)).Concat(new byte[] { 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 }).ToArray(),
            };

            hd.UpdateFilePos(id.UpdateFilePos(0));
            using (FileStream fs = new FileStream(file, FileMode.Create))
            {
                id.Write(null, fs, null);
                hd.Write(null, fs, null);
                // Records go directly at the position that UpdateFilePos gave the data group.
                fs.Seek(dg.DataPosition, SeekOrigin.Begin);
                foreach (byte[] record in records)
                    fs.Write(record);
            }
            return dg.DataPosition;
        }

        [Fact]
        public void ReadFindsBlocksAndRecords()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.mdf");
            uint data_pos = WriteMdf(file, out _);
            MdfFile mdf = new MdfFile();

            Assert.True(mdf.Read(file));
            Assert.Equal("14:12:2026", mdf.HdBlock.Date);
            DGBlock dg = Assert.Single(mdf.HdBlock.DGBlocks);
            Assert.Equal(2, dg.CgBlocks.Count);
            CGBlock cg1 = dg.CgBlocks[0];
            CGBlock cg2 = dg.CgBlocks[1];
            // Msg1 is the second channel of group 1 because its time channel comes first, while
            // Msg2 is the first channel of group 2.
            Assert.Equal(new[] { "Msg1", "Msg2" }, new[] { cg1.CnBlocks[1].SignalName, cg2.CnBlocks[0].SignalName });
            Assert.Equal(CCBlock.ConvsionType.LINEAR, cg1.CnBlocks[0].Conversion.ConvType);
            Assert.Equal(0.001, BitConverter.ToDouble(cg1.CnBlocks[0].Conversion.ConvData, 8));
            // 0x13 is the Vector CAN extension type; CEData starts with the CAN id, which still
            // carries its extended-id bit.
            Assert.Equal(0x13, cg2.CnBlocks[0].SrcDependingExt.ExtType);
            Assert.Equal(0x81ABCDEFu, BitConverter.ToUInt32(cg2.CnBlocks[0].SrcDependingExt.CEData, 0));
            // Group 1 owns the first and third records, at 0 and 13 + 17 = 30 past the data start;
            // group 2's only record follows the first 13-byte record.
            Assert.Equal(new[] { data_pos, data_pos + 30 }, cg1.DataPos);
            Assert.Equal(new[] { data_pos + 13 }, cg2.DataPos);
            mdf.Reset();
        }

        [Fact]
        public void SortGivesOneChannelGroupPerDataGroup()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string sorted = Path.Combine(dir, "sorted.mdf");
            List<byte[]> records;
            WriteMdf(Path.Combine(dir, "test.mdf"), out records);
            MdfFile mdf = new MdfFile();
            Assert.True(mdf.Read(Path.Combine(dir, "test.mdf")));
            // The target is prefilled with 100000 zero bytes, so the length check below shows that
            // Sort leaves nothing past the last record.
            File.WriteAllBytes(sorted, new byte[100000]);

            Assert.True(mdf.Sort(sorted));
            Assert.True(mdf.Read(sorted));
            Assert.Equal(2, mdf.HdBlock.DGBlocks.Count);
            // Sorting splits the one data group with two channel groups into one data group per
            // channel group, in the same order.
            CGBlock cg1 = Assert.Single(mdf.HdBlock.DGBlocks[0].CgBlocks);
            CGBlock cg2 = Assert.Single(mdf.HdBlock.DGBlocks[1].CgBlocks);
            byte[] bytes = File.ReadAllBytes(sorted);
            // Each sorted record still holds its 1-byte record id, so 13 and 17 bytes are
            // compared.
            Assert.Equal(new[] { records[0], records[2] }, cg1.DataPos.Select(p => bytes[(int)p..((int)p + 13)]));
            Assert.Equal(records[1], bytes[(int)cg2.DataPos[0]..((int)cg2.DataPos[0] + 17)]);
            Assert.Equal(cg2.DataPos[0] + 17, (uint)bytes.Length);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, mdf.HdBlock.ProgramBlock.Data);
            mdf.Reset();
        }

        [Fact]
        public void ExportAscWritesFramesInTimeOrder()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string asc = Path.Combine(dir, "test.asc");
            WriteMdf(Path.Combine(dir, "test.mdf"), out _);

            // The export merges both groups by converted time, so 0.005 s from group 2 comes
            // before 10 ms and 20 ms from group 1; each line shows time, CAN channel, id,
            // direction, length and data bytes.
            Assert.True(ASCExporter.ExportASC(Path.Combine(dir, "test.mdf"), asc));
            Assert.Equal(new[]
            {
                "date 14:12:2026 10:20:30",
                "base hex  timestamps absolute",
                "no internal events logged",
                "Begin Triggerblock",
                "   0.005000 2  1ABCDEFx        Rx   d 8 A1 A2 A3 A4 A5 A6 A7 A8",
                "   0.010000 1  123             Rx   d 8 01 02 03 04 05 06 07 08",
                "   0.020000 1  123             Rx   d 8 11 12 13 14 15 16 17 18",
                "End TriggerBlock",
            }, File.ReadAllLines(asc));

            // A text file without MDF blocks must make ExportASC return false.
            File.WriteAllText(Path.Combine(dir, "text.mdf"), "not an MDF file, only some text to read");
            Assert.False(ASCExporter.ExportASC(Path.Combine(dir, "text.mdf"), Path.Combine(dir, "text.asc")));
        }

        [Fact]
        public void IdExtensionFramesTheRecordsOfEveryDataGroup()
        {
            // ID block byte 32 = 1: each record is framed by a 2-byte record id and a 2-byte checksum
            string dir = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(dir, "ext.mdf");
            IDBlock id = new IDBlock();
            // Reserved[0] is byte 32 of the ID block.
            id.Reserved[0] = 1;
            HDBlock hd = new HDBlock();
            hd.Date = "14:12:2026";
            hd.Time = "10:20:30";
            // The times of the two groups interleave, so the export must merge frames across data
            // groups.
            double[][] times = { new[] { 0.001, 0.003, 0.005 }, new[] { 0.002, 0.004 } };
            for (int g = 0; g < 2; g++)
            {
                DGBlock dg = new DGBlock();
                dg.IdExtension = 1;
                CGBlock cg = new CGBlock();
                cg.RecordDataSize = 16;
                cg.RecordNumber = (uint)times[g].Length;
                cg.AddCNBlock(Channel("t", 1, 0, 64, CNBlock.SignalDataTypeT.DOUBLE));
                // Both groups use CAN channel 1, with ids 0x100 and 0x101.
                cg.AddCNBlock(CanChannel("Msg" + g, 64, 0x100u + (uint)g, 1));
                dg.AddCGBlock(cg);
                hd.AddDGBlock(dg);
            }
            hd.UpdateFilePos(id.UpdateFilePos(0));
            using (FileStream fs = new FileStream(file, FileMode.Create))
            {
                id.Write(null, fs, null);
                hd.Write(null, fs, null);
                for (int g = 0; g < 2; g++)
                {
                    fs.Seek(hd.DGBlocks[g].DataPosition, SeekOrigin.Begin);
                    foreach (double t in times[g])
                    {
                        // Each record is a 2-byte zero id, the double time, and 8 payload bytes of
                        // 0xA0 for group 0 or 0xA1 for group 1: 18 bytes.
                        byte[] record = new byte[] { 0, 0 }.Concat(BitConverter.GetBytes(t)).Concat(Enumerable.Repeat((byte)(0xA0 + g), 8)).ToArray();
                        fs.Write(record);
                        // The checksum is the byte sum of those 18 bytes cut to 16 bits and
                        // written little-endian after the record, so each record takes 20 bytes on
                        // disk.
                        fs.Write(BitConverter.GetBytes((ushort)record.Sum(b => b)));
                    }
                }
            }

            MdfFile mdf = new MdfFile();
            Assert.True(mdf.Read(file));
            // The counts 3 and 2 show that each framed record is found in its group despite the 4
            // framing bytes per record.
            Assert.Equal(new[] { 3, 2 }, mdf.HdBlock.DGBlocks.Select(dg => Assert.Single(dg.CgBlocks).DataPos.Count));
            mdf.Reset();

            Assert.True(ASCExporter.ExportASC(file, Path.Combine(dir, "ext.asc")));
            // Skip(4) drops the date, base, events and Begin lines and SkipLast(1) drops the End
            // line, leaving only the frames, sorted across both groups.
            Assert.Equal(new[]
            {
                "   0.001000 1  100             Rx   d 8 A0 A0 A0 A0 A0 A0 A0 A0",
                "   0.002000 1  101             Rx   d 8 A1 A1 A1 A1 A1 A1 A1 A1",
                "   0.003000 1  100             Rx   d 8 A0 A0 A0 A0 A0 A0 A0 A0",
                "   0.004000 1  101             Rx   d 8 A1 A1 A1 A1 A1 A1 A1 A1",
                "   0.005000 1  100             Rx   d 8 A0 A0 A0 A0 A0 A0 A0 A0",
            }, File.ReadAllLines(Path.Combine(dir, "ext.asc")).Skip(4).SkipLast(1));
        }

        [Fact]
        public void IdExtension2ReadsTwoByteRecordIds()
        {
            // ID block byte 32 = 2: each record starts with its 2-byte record id
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ext2.mdf");
            IDBlock id = new IDBlock();
            id.Reserved[0] = 2;
            HDBlock hd = new HDBlock();
            DGBlock dg = new DGBlock();
            // The records below carry ids 1, 2, 1 as little-endian 2-byte values, each followed by
            // 4 data bytes, so every record is 6 bytes.
            dg.RecordIDsNumber = 2;
            for (ushort g = 1; g <= 2; g++)
            {
                CGBlock cg = new CGBlock();
                cg.RecordId = g;
                cg.RecordDataSize = 4;
                // g = 1 gives 2 records and g = 2 gives 1, which matches the three records written
                // below.
                cg.RecordNumber = 3u - g;
                cg.AddCNBlock(Channel("v", 0, 0, 32, CNBlock.SignalDataTypeT.UINT));
                dg.AddCGBlock(cg);
            }
            hd.AddDGBlock(dg);
            WriteBlocks(file, id, hd);
            using (FileStream fs = new FileStream(file, FileMode.Open))
            {
                fs.Seek(dg.DataPosition, SeekOrigin.Begin);
                // 18 bytes: id 1 at 0, id 2 at 6, id 1 at 12.
                fs.Write(new byte[] { 1, 0, 0x11, 0x12, 0x13, 0x14, 2, 0, 0x21, 0x22, 0x23, 0x24, 1, 0, 0x31, 0x32, 0x33, 0x34 });
            }

            MdfFile mdf = new MdfFile();
            Assert.True(mdf.Read(file));
            DGBlock back = Assert.Single(mdf.HdBlock.DGBlocks);
            // Group 1 is expected at offsets 0 and 12 and group 2 at 6, which holds only if the
            // 2-byte id and 4 data bytes are stepped over for each record.
            Assert.Equal(new[] { dg.DataPosition, dg.DataPosition + 12 }, back.CgBlocks[0].DataPos);
            Assert.Equal(new[] { dg.DataPosition + 6 }, back.CgBlocks[1].DataPos);
            mdf.Reset();
        }

        [Fact]
        public async Task GroupsWithoutRecordDataReadNoRecords()
        {
            // Group 1 has no records and group 2 records of no bytes; group 3 has one record
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "empty.mdf");
            IDBlock id = new IDBlock();
            HDBlock hd = new HDBlock();
            // Group 1 has size 8 but 0 records, group 2 has 2 records of 0 bytes, and group 3 has
            // one 8-byte record.
            ushort[] sizes = { 8, 0, 8 };
            uint[] numbers = { 0, 2, 1 };
            for (int g = 0; g < 3; g++)
            {
                DGBlock dg = new DGBlock();
                CGBlock cg = new CGBlock();
                cg.RecordDataSize = sizes[g];
                cg.RecordNumber = numbers[g];
                cg.AddCNBlock(Channel("t", 1, 0, 64, CNBlock.SignalDataTypeT.DOUBLE));
                dg.AddCGBlock(cg);
                hd.AddDGBlock(dg);
            }
            WriteBlocks(file, id, hd);
            using (FileStream fs = new FileStream(file, FileMode.Append))
            {
                // The only record data is group 3's single double, appended after the blocks.
                fs.Write(BitConverter.GetBytes(0.5));
            }

            MdfFile mdf = new MdfFile();
            Task<bool> read = Task.Run(() => mdf.Read(file));
            // The 20 s race makes the test fail instead of hang if Read loops on the empty or
            // zero-size groups.
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(20000)));
            Assert.True(await read);
            Assert.Equal(new[] { 0, 0, 1 }, mdf.HdBlock.DGBlocks.Select(dg => dg.CgBlocks[0].DataPos.Count));
            // RecordNumber reads back as 0, 2 and 1 even where no records were found.
            Assert.Equal(numbers, mdf.HdBlock.DGBlocks.Select(dg => dg.CgBlocks[0].RecordNumber));
            mdf.Reset();
        }

        [Fact]
        public void DependencyBlockKeepsItsTypeAndLinks()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cd.mdf");
            IDBlock id = new IDBlock();
            HDBlock hd = new HDBlock();
            CNBlock[] channels = { Channel("a", 0, 0, 8, CNBlock.SignalDataTypeT.UINT), Channel("b", 0, 0, 8, CNBlock.SignalDataTypeT.UINT) };
            foreach (CNBlock cn in channels)
            {
                DGBlock dg = new DGBlock();
                CGBlock cg = new CGBlock();
                cg.RecordDataSize = 1;
                cg.AddCNBlock(cn);
                dg.AddCGBlock(cg);
                hd.AddDGBlock(dg);
            }
            CDBlock cd = new CDBlock();
            cd.CDType = 1;
            // 20 bytes: a 4-byte block header, a 2-byte type, a 2-byte count and one dependency of
            // three 4-byte links to the DG, CG and CN blocks.
            cd.BlockSize = 20;
            cd.Dep = new[] { new SigDependency { DgBlock = hd.DGBlocks[1], CgBlock = hd.DGBlocks[1].CgBlocks[0], CnBlock = channels[1] } };
            // Channel a depends on channel b in the second data group, and the CD block is written
            // with channel a.
            channels[0].Dependency = cd;
            WriteBlocks(file, id, hd);

            MdfFile mdf = new MdfFile();
            Assert.True(mdf.Read(file));
            CDBlock back = mdf.HdBlock.DGBlocks[0].CgBlocks[0].CnBlocks[0].Dependency;
            Assert.Equal(1, back.CDType);
            // FilePos values set by WriteBlocks are compared because Read builds new block
            // objects.
            Assert.Equal(channels[1].FilePos, Assert.Single(back.Dep).CnBlock.FilePos);
            // GetBytes of the read block must match the 20 bytes on disk at cd.FilePos, so type,
            // count and link positions survive the round trip.
            Assert.Equal(File.ReadAllBytes(file)[(int)cd.FilePos..(int)(cd.FilePos + 20)], back.GetBytes());
            mdf.Reset();
        }

        [Fact]
        public void BlockBytes()
        {
            CEBlock dim = new CEBlock();
            dim.SetDIMBlock(3, 0x1234, "engine", "ECU1");
            byte[] bytes = dim.GetBytes();
            // The DIM extension is expected as 128 bytes with type 2 at offset 4, module 3 at 6,
            // the address at 8, the description from 12 and the ECU id from 92.
            Assert.Equal(128, bytes.Length);
            Assert.Equal("CE", Encoding.ASCII.GetString(bytes, 0, 2));
            Assert.Equal(2, BitConverter.ToUInt16(bytes, 4));
            Assert.Equal(3, BitConverter.ToUInt16(bytes, 6));
            Assert.Equal(0x1234u, BitConverter.ToUInt32(bytes, 8));
            Assert.Equal("engine", Encoding.ASCII.GetString(bytes, 12, 6));
            Assert.Equal("ECU1", Encoding.ASCII.GetString(bytes, 92, 4));

            CCBlock linear = new CCBlock(CCBlock.ConvsionType.LINEAR, new double[] { 1, 2 }, "V");
            // 46 bytes before the parameters plus two 8-byte doubles gives 62, with the second
            // parameter at 46 + 8 = 54.
            Assert.Equal(62, linear.GetBytes().Length);
            Assert.Equal(2.0, BitConverter.ToDouble(linear.GetBytes(), 54));
            // LINEAR needs two parameters; with only one the block falls back to IDENTICAL, has no
            // parameter bytes and is 46 bytes in all.
            CCBlock wrong = new CCBlock(CCBlock.ConvsionType.LINEAR, new double[] { 1 }, "V");
            Assert.Equal(CCBlock.ConvsionType.IDENTICAL, wrong.ConvType);
            Assert.Equal(46, wrong.GetBytes().Length);

            CNBlock cn = new CNBlock();
            cn.SignalName = new string('N', 40);
            cn.StartOffsetInBit = 0x1234;
            bytes = cn.GetBytes();
            // The 32-byte name field at 26 keeps 31 characters and a NUL, and the description
            // field starting at 58 stays untouched.
            Assert.Equal(new string('N', 31) + "\0", Encoding.ASCII.GetString(bytes, 26, 32));
            Assert.Equal(0, bytes[58]);
            cn.SignalName = null;
            cn.SignalDesc = new string('D', 130);
            bytes = cn.GetBytes();
            // A 130-character description fills the 128-byte field from 58 to 185, which ends in
            // NUL, and StartOffsetInBit at 186 is not overwritten.
            Assert.Equal(0, bytes[185]);
            Assert.Equal(0x1234, BitConverter.ToUInt16(bytes, 186));

            HDBlock hd = new HDBlock();
            hd.Author = new string('A', 40);
            hd.TimerIdentification = new string('T', 40);
            bytes = hd.GetBytes();
            // The over-long Author and TimerIdentification are cut to their fields, so the block
            // stays 208 bytes and the organization field at 68 keeps its default text.
            Assert.Equal(208, bytes.Length);
            Assert.Equal("Orgnization", Encoding.ASCII.GetString(bytes, 68, 11));
        }
    }
}
