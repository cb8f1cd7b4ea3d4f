/*
 * Turns a measurement file into a text trace of CAN frames, with one line per recorded sample.
 * ExportASC first has MdfFile parse the block structure. It then reopens the same file as a raw
 * stream and reads every record, at the positions the parser collected, of each channel group that
 * has both a CAN source extension and a time channel. GetTime turns the time channel bytes of a
 * record into a number, and the remaining bytes become the frame payload. All lines are kept in
 * memory, sorted by time and written after a fixed header.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// Holds no state; the export and its time helper are static, so the constructor is never
    /// needed to use them.
    /// </summary>
    public class ASCExporter
    {
        public ASCExporter()
        {
        }

        /// <summary>
        /// MDF -> ASC
        /// </summary>
        public static bool ExportASC(string mdf_file, string asc_file)
        {
            bool result = false;
            try
            {
                MdfFile rd = new MdfFile();
                result = rd.Read(mdf_file, null);
                if (result)
                {
                    // Reused as the outcome of the export stage. It becomes true only after the
                    // writer is closed, so an exception anywhere after this point returns false.
                    result = false;
                    using FileStream output = new FileStream(asc_file, FileMode.Create, FileAccess.Write, FileShare.Read);
                    using FileStream input = new FileStream(mdf_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    List<KeyValuePair<double, string>> frames = new List<KeyValuePair<double, string>>();

                    foreach (var dg in rd.HdBlock.DGBlocks)
                    {
                        // Each record starts with its record id, if any
                        int id_size = 0;
                        // id_size bytes are skipped before each record. An IdExtension of 1 or 2
                        // takes precedence and gives 2 bytes. Otherwise a RecordIDsNumber of 1 or
                        // 2 gives 1 byte, and any other combination means the record data starts
                        // right at its position.
                        if ((dg.IdExtension == 1) || (dg.IdExtension == 2))
                            id_size = 2;
                        else if ((dg.RecordIDsNumber == 1) || (dg.RecordIDsNumber == 2))
                            id_size = 1;

                        foreach (var cg in dg.CgBlocks)
                        {
                            // Only groups with a Vector CAN channel and a time channel hold CAN frames
                            CNBlock can_cn = cg.CnBlocks.Find(cn => (cn.SrcDependingExt != null) && (cn.SrcDependingExt.ExtType == 0x13));
                            CNBlock time_cn = cg.CnBlocks.Find(cn => cn.ChannelType == 1);
                            // Find returns the first match, so a group with several such channels
                            // uses only the first of each. Groups that lack either channel are
                            // skipped entirely.
                            if ((can_cn == null) || (time_cn == null))
                                continue;

                            // CEData holds the CAN identifier in its first four bytes and the
                            // channel number in the next four, both read in the machine's byte
                            // order.
                            UInt32 can_id = BitConverter.ToUInt32(can_cn.SrcDependingExt.CEData, 0);
                            UInt32 channel = BitConverter.ToUInt32(can_cn.SrcDependingExt.CEData, 4);
                            // Bit 31 flags an extended identifier. It is masked off the printed
                            // hex and shown as a trailing x, so 0x80000123 prints as 123x while
                            // 0x123 prints as 123.
                            string id_str = (can_id & 0x7FFFFFFF).ToString("X");
                            if ((can_id & 0x80000000) != 0)
                                id_str += "x";
                            // Byte position and byte count of the time value; bit offsets and
                            // widths that are not multiples of 8 are truncated by the integer
                            // division.
                            int time_pos = time_cn.StartOffsetInBit / 8;
                            int time_size = time_cn.NumberOfBits / 8;

                            foreach (var pos in cg.DataPos)
                            {
                                // A fresh buffer is used per record, and seeking past the id bytes
                                // makes index 0 the first data byte. ReadExactly throws if the
                                // file ends early, which aborts the whole export with false.
                                byte[] record = new byte[cg.RecordDataSize];
                                input.Seek(pos + id_size, SeekOrigin.Begin);
                                input.ReadExactly(record, 0, record.Length);

                                double time = GetTime(time_cn, record);
                                // The payload is the record with the time bytes cut out. For a
                                // 16-byte record with an 8-byte time at byte 0, data is bytes 8 to
                                // 15 and the line reports length 8.
                                byte[] data = record.Take(time_pos).Concat(record.Skip(time_pos + time_size)).ToArray();
                                // The invariant culture keeps the decimal separator a dot. Time is
                                // right-aligned in 11 columns with 6 decimals, followed by the
                                // channel and the identifier padded to 15 columns; then come the
                                // byte count and each byte as two hex digits.
                                string line = string.Format(CultureInfo.InvariantCulture, "{0,11:F6} {1}  {2,-15} Rx   d {3}",
                                    time, channel, id_str, data.Length);
                                foreach (var b in data)
                                    line += " " + b.ToString("X2");
                                frames.Add(new KeyValuePair<double, string>(time, line));
                            }
                        }
                    }
                    input.Close();

                    // Closing this writer also closes the output stream. The header takes its date
                    // and time text from the parsed header block.
                    StreamWriter writer = new StreamWriter(output);
                    writer.WriteLine("date {0} {1}", rd.HdBlock.Date, rd.HdBlock.Time);
                    writer.WriteLine("base hex  timestamps absolute");
                    writer.WriteLine("no internal events logged");
                    writer.WriteLine("Begin Triggerblock");
                    // OrderBy is a stable sort, so frames with equal times keep the order in which
                    // groups and records were read.
                    foreach (var frame in frames.OrderBy(f => f.Key))
                        writer.WriteLine(frame.Value);
                    writer.WriteLine("End TriggerBlock");
                    writer.Close();
                    result = true;
                }
                // Reset runs only when no exception was thrown.
                rd.Reset();
            }
            catch ( System.Exception exc)
            {
                result = false;
                Trace.WriteLine(exc.ToString());
            }

            return result;
        }

        /// <summary>
        /// Time of a record from its time channel: IEEE float or double, else a little-endian
        /// unsigned integer, through a LINEAR conversion if the channel has one
        /// </summary>
        private static double GetTime(CNBlock time_cn, byte[] record)
        {
            double time = 0;
            // Same truncated byte offset as used in ExportASC for cutting the time out of the
            // payload.
            int pos = time_cn.StartOffsetInBit / 8;
            if ((time_cn.SignalDataType == CNBlock.SignalDataTypeT.FLOAT) || (time_cn.SignalDataType == CNBlock.SignalDataTypeT.DOUBLE))
            {
                // Any width other than 64 bits is read as a 4-byte float.
                if (time_cn.NumberOfBits == 64)
                    time = BitConverter.ToDouble(record, pos);
                else
                    time = BitConverter.ToSingle(record, pos);
            }
            else
            {
                // Bytes are folded from the highest index down, giving little-endian order. Bytes
                // 10 27 yield 0x27 * 256 + 0x10 = 10000.
                for (int i = time_cn.NumberOfBits / 8 - 1; i >= 0; i--)
                    time = time * 256 + record[pos + i];
            }
            // Only LINEAR conversions are applied, and other types return the raw value. ConvData
            // holds the offset in bytes 0 to 7 and the factor in bytes 8 to 15, so raw 10000 with
            // offset 0 and factor 0.0001 becomes 1.0.
            if ((time_cn.Conversion != null) && (time_cn.Conversion.ConvType == CCBlock.ConvsionType.LINEAR))
            {
                time = BitConverter.ToDouble(time_cn.Conversion.ConvData, 0) + BitConverter.ToDouble(time_cn.Conversion.ConvData, 8) * time;
            }
            return time;
        }
    }
}
