/*
 * Models a data-group block: an ordered chain of channel groups, an optional trigger block, and
 * the offset of every record that belongs to each channel group. Reading runs Parse, then
 * ParseBlock, then ParseData: the 28-byte header is read, its CG and TR children are parsed, and
 * the record area at DataPosition is scanned so that each record's offset lands in the DataPos
 * list of the channel group its id selects. Writing needs UpdateFilePos first to lay out header,
 * trigger, channel groups and record area. Write then copies each record from the input map and
 * rewrites DataPos to the output offsets. IdExtension and RecordIDsNumber decide how records are
 * framed on both paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class DGBlock : MDFBlock
    {
        /// <summary>
        /// Following data group in file order; GetBytes writes its FilePos as the next pointer, so
        /// it must be laid out before this block's bytes are built.
        /// </summary>
        public DGBlock Next;
        /// <summary>
        /// Channel groups in file order; GetBytes points only at the first, and each CG's Next
        /// carries the rest.
        /// </summary>
        public List<CGBlock> CgBlocks;
        /// <summary>
        /// Same CGBlock objects as CgBlocks, keyed by RecordId for record-id lookup during
        /// ParseData; Dictionary.Add throws on a duplicate RecordId, so ids must be unique within
        /// one data group.
        /// </summary>
        public Dictionary<ushort, CGBlock> CgDict;
        /// <summary>
        /// Absolute offset of the record area: taken from the header when reading, and computed by
        /// UpdateFilePos when writing.
        /// </summary>
        public uint DataPosition;
        /// <summary>
        /// Only used when IdExtension is 0 to frame records in ParseData. 0 means records have no
        /// id and there is a single channel group. 1 means a one-byte id precedes each record. 2
        /// means a one-byte id is read and the record spans 2 + RecordDataSize bytes. Any other
        /// value collects nothing.
        /// </summary>
        public ushort RecordIDsNumber;

        private ushort _IdExtension;
        /// <summary>
        /// Only 1 and 2 are kept and any other value is stored as 0; for example, setting 5 yields
        /// 0. 1 frames each record as a 2-byte id, data and a 2-byte checksum. 2 frames each record
        /// as a 2-byte id followed by data.
        /// </summary>
        public ushort IdExtension
        {
            get
            {
                return _IdExtension;
            }
            set
            {
                switch (value)
                {
                    case 1:
                        _IdExtension = 1;
                        break;
                    case 2:
                        _IdExtension = 2;
                        break;
                    default:
                        _IdExtension = 0;
                        break;
                }
            }
        }

        /// <summary>
        /// Optional trigger block; when present it is laid out and written directly after this
        /// header.
        /// </summary>
        public TRBlock TrBlock;

        public DGBlock()
        {
            BlockType = "DG";
            BlockSize = 28;
            Next = null;
            CgBlocks = new List<CGBlock>();
            CgDict = new Dictionary<ushort, CGBlock>();
            TrBlock = null;
            // Stays zero until UpdateFilePos or ParseBlock assigns it.
            DataPosition = 0; // To be calculated;
            RecordIDsNumber = 0;
            IdExtension = 0;
        }

        /// <summary>
        /// Writes the header at FilePos through the base class, then the trigger block, then every
        /// channel group, then the record data. Returns the total byte count. Each DataPos entry is
        /// overwritten with its new output offset, so after this call the lists index the output
        /// file rather than in_accessor.
        /// </summary>
        public override int Write(
            MemoryMappedViewAccessor in_accessor, 
            FileStream out_fs,
            MdfProgressCallback progress)
        {
            uint total = 0;
            uint written = 0;
            int n = base.Write(in_accessor, out_fs, progress);
            if (TrBlock != null)
                n += TrBlock.Write(in_accessor, out_fs, progress);
            foreach (var cg in CgBlocks)
                n += cg.Write(in_accessor, out_fs, progress);

            try
            {
                // Write data
                if (progress != null)
                {
                    // Total counts only RecordDataSize per record, not id or checksum bytes,
                    // matching the amount added to written below; for example, 3 records of 8
                    // bytes give a total of 24.
                    foreach (var cg in CgBlocks)
                        total += (UInt32)cg.DataPos.Count * cg.RecordDataSize;
                }

                // Without an input map only the block headers are written and no record data is
                // copied.
                if (null != in_accessor)
                {
                    // Records are written back to back from DataPosition in CgBlocks order, so the
                    // output groups every record of one channel group together.
                    out_fs.Seek(DataPosition, SeekOrigin.Begin);

                    if (IdExtension == 1)
                    {
                        // With no id bytes wanted, the 2-byte id is skipped (+2) and only the data
                        // is copied, dropping id and checksum; a record stored at 100 with size 8
                        // reads bytes 102 to 109.
                        if (RecordIDsNumber == 0)
                        {
                            foreach (var cg in CgBlocks)
                            {
                                for (int j = 0; j < cg.DataPos.Count; j++)
                                {
                                    byte[] temp = new byte[cg.RecordDataSize];
                                    in_accessor.ReadArray<byte>((long)cg.DataPos[j] + 2, temp, 0, temp.Length);
                                    cg.DataPos[j] = (uint)out_fs.Position;
                                    out_fs.Write(temp, 0, temp.Length);
                                    n += temp.Length;
                                    if (progress != null)
                                    {
                                        written += cg.RecordDataSize;
                                        progress(written, total);
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (var cg in CgBlocks)
                            {
                                for (int j = 0; j < cg.DataPos.Count; j++)
                                {
                                    // Otherwise the whole framed record is copied: 2-byte id, data
                                    // and 2-byte checksum, which is RecordDataSize + 4 bytes.
                                    byte[] temp = new byte[cg.RecordDataSize + 4];
                                    in_accessor.ReadArray<byte>(cg.DataPos[j], temp, 0, temp.Length);
                                    cg.DataPos[j] = (uint)out_fs.Position;
                                    out_fs.Write(temp, 0, temp.Length);
                                    n += temp.Length;
                                    if (progress != null)
                                    {
                                        written += cg.RecordDataSize;
                                        progress(written, total);
                                    }
                                    
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (var cg in CgBlocks)
                        {
                            for (int j = 0; j < cg.DataPos.Count; j++)
                            {
                                // Copies RecordIDsNumber id bytes plus the record data, starting
                                // at the stored record offset.
                                byte[] temp = new byte[RecordIDsNumber + cg.RecordDataSize];
                                in_accessor.ReadArray<byte>(cg.DataPos[j], temp, 0, temp.Length);
                                cg.DataPos[j] = (uint)out_fs.Position;
                                out_fs.Write(temp, 0, temp.Length);
                                n += temp.Length;
                                if (progress != null)
                                {
                                    written += cg.RecordDataSize;
                                    progress(written, total);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the exception and rethrows it with its original stack; anything already
                // written stays in the output stream.
                Trace.WriteLine(e.ToString());
                throw;
            }

            return n;
        }

        /// <summary>
        /// Lays out the header at pos, then the trigger block, then each channel group, and puts
        /// the record area after them. The record area's size comes from GetRecordDataSize, so
        /// RecordNumber must already be set. For example, pos 272 gives FilePos 272 and passes 300
        /// on to the children; if they return 400 and the records take 240 bytes, DataPosition is
        /// 400 and the method returns 640.
        /// </summary>
        public override UInt32 UpdateFilePos(UInt32 pos)
        {
            FilePos = pos;
            pos += BlockSize;
            if (TrBlock != null)
                pos = TrBlock.UpdateFilePos(pos);

            foreach (var cg in CgBlocks)
                pos = cg.UpdateFilePos(pos);

            DataPosition = pos;
            pos += GetRecordDataSize();
            return pos;
        }

        public override byte[] GetBytes()
        {
            // Pointer fields are taken from the children's FilePos, so UpdateFilePos must run
            // first; a missing target leaves its pointer zero, and bytes 24 to 27 always stay
            // zero.
            byte[] temp = new byte[BlockSize];
            Array.Clear(temp, 0, temp.Length);
            Encoding.ASCII.GetBytes(BlockType, 0, 2, temp, 0);
            // Block size
            Array.Copy(BitConverter.GetBytes(BlockSize), 0, temp, 2, 2);
            // Next DG block pointer
            if (Next != null)
                Array.Copy(BitConverter.GetBytes(Next.FilePos), 0, temp, 4, 4);
            // CG pointer
            if (CgBlocks.Count > 0)
                Array.Copy(BitConverter.GetBytes(CgBlocks[0].FilePos), 0, temp, 8, 4);
            // TR pointer
            if (TrBlock != null)
                Array.Copy(BitConverter.GetBytes(TrBlock.FilePos), 0, temp, 12, 4);
            // Data position
            Array.Copy(BitConverter.GetBytes(DataPosition), 0, temp, 16, 4);
            // CG number
            Array.Copy(BitConverter.GetBytes((UInt16)CgBlocks.Count), 0, temp, 20, 2);
            // Record IDs number
            Array.Copy(BitConverter.GetBytes(RecordIDsNumber), 0, temp, 22, 2);

            return temp;
        }

        /// <summary>
        /// Scans len bytes from DataPosition and appends each record's start offset to the DataPos
        /// list of the channel group it belongs to. Returns true when the scan ends on a valid
        /// record. Returns false on an unknown id, a checksum mismatch, an unsupported
        /// RecordIDsNumber, or when no record was read. DataPos lists are appended to and not
        /// cleared.
        /// </summary>
        public bool ParseData(MemoryMappedViewAccessor accessor, UInt32 len, MdfProgressCallback progress)
        {
            UInt32 pos;
            bool result = false;
            CGBlock cg;
            ushort i;

            pos = DataPosition;
            if ((null != accessor) && (pos < accessor.Capacity))
            {
                // A len of 0, or one that reaches past the map, is cut to the bytes left; with
                // capacity 1000 and DataPosition 900, a len of 0 or 500 becomes 100.
                if ((len == 0) || (len > (accessor.Capacity - pos)))
                    len = (UInt32)accessor.Capacity - pos;
                if (IdExtension == 1)
                {
                    uint tempPos = pos;
                    byte[] id = new byte[2];
                    while ((tempPos - pos) < len)
                    {
                        accessor.ReadArray<byte>(tempPos, id, 0, id.Length);
                        i = BitConverter.ToUInt16(id, 0);

                        cg = GetCG(i);
                        if (null != cg)
                        {
                            byte[] record = new byte[cg.RecordDataSize + 2];
                            accessor.ReadArray<byte>((long)tempPos + 2, record, 0, record.Length);
                            // 16-bit wrapping sum of both id bytes and every data byte; id bytes
                            // 1,0 and data bytes 2,3 give 6, which must equal the last two bytes
                            // of the record.
                            UInt16 checksum = (ushort)(id[0] + id[1]);
                            UInt16 expect_checkum = BitConverter.ToUInt16(record, record.Length - 2);
                            for (int j = 0; j < record.Length - 2; j++)
                                checksum = (ushort)(checksum + record[j]);
                            if (checksum == expect_checkum)
                            {
                                result = true;
                                // Only records that fit entirely inside len are stored; a
                                // truncated tail is stepped over, which moves tempPos past len and
                                // ends the loop.
                                if (cg.RecordDataSize + 4 + tempPos - pos <= len)
                                {
                                    cg.DataPos.Add(tempPos);
                                    if (progress != null)
                                        progress(tempPos - pos, len);
                                }
                                tempPos += 4 + (UInt32)cg.RecordDataSize;
                            }
                            else
                            {
                                Trace.WriteLine("Invalid record checksum.");
                                result = false;
                                break;
                            }
                        }
                        else
                        {
                            Trace.WriteLine("Invalid record id " + i);
                            result = false;
                            break;
                        }
                    }
                }
                else if (IdExtension == 2)
                {
                    uint tempPos = pos;
                    byte[] id = new byte[2];
                    // Same walk as above with no checksum; a record is 2 id bytes plus
                    // RecordDataSize.
                    while ((tempPos - pos) < len)
                    {
                        accessor.ReadArray<byte>(tempPos, id, 0, id.Length);
                        i = BitConverter.ToUInt16(id, 0);
                        cg = GetCG(i);
                        if (null != cg)
                        {
                            result = true;
                            if (cg.RecordDataSize + 2 + tempPos - pos <= len)
                            {
                                cg.DataPos.Add(tempPos);
                                if (progress != null)
                                    progress(tempPos - pos, len);
                            }
                            tempPos += 2 + (UInt32)cg.RecordDataSize;
                            if (progress != null)
                                progress(tempPos - pos, len);
                        }
                        else
                        {
                            Trace.WriteLine("Invalid record id " + i);
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    switch (RecordIDsNumber)
                    {
                        case 0:
                            // Without ids, records are consecutive fixed-size slices of the single
                            // channel group. With size 8 and len 30, offsets pos, pos+8 and pos+16
                            // are stored and the last 6 bytes are ignored. A zero size stops the
                            // loop at once so it cannot spin.
                            cg = GetCG();
                            if (null != cg)
                            {
                                result = true;
                                ushort len2 = cg.RecordDataSize;

                                UInt32 j = 0;
                                while ((0 != len2) && (j + len2 <= len))
                                {
                                    AddDataPos(j + pos);
                                    if (progress != null)
                                        progress(j, len);
                                    j += len2;
                                }
                            }
                            break;
                        case 1:
                            {
                                uint tempPos = pos;
                                // A one-byte id is read at the record start and the record spans 1
                                // + RecordDataSize bytes.
                                while ((tempPos - pos) < len)
                                {
                                    i = accessor.ReadByte(tempPos);
                                    cg = GetCG(i);
                                    if (null != cg)
                                    {
                                        result = true;
                                        if (cg.RecordDataSize + 1 + tempPos - pos <= len)
                                        {
                                            cg.DataPos.Add(tempPos);
                                        }
                                        tempPos += 1 + (UInt32)cg.RecordDataSize;
                                        if (progress != null)
                                            progress(tempPos - pos, len);
                                    }
                                    else
                                    {
                                        Trace.WriteLine("Invalid record id " + i);
                                        result = false;
                                        break;
                                    }
                                }
                            }
                            break;
                        case 2:
                            {
                                uint tempPos = pos;
                                // The id is read as one byte, but the record is stepped as 2 +
                                // RecordDataSize; an unknown id ends the scan without a trace
                                // message.
                                while ((tempPos - pos) < len)
                                {
                                    i = accessor.ReadByte(tempPos);
                                    cg = GetCG(i);
                                    if (null != cg)
                                    {
                                        result = true;
                                        if (cg.RecordDataSize + 2 + tempPos - pos <= len)
                                        {
                                            cg.DataPos.Add(tempPos);
                                        }
                                        tempPos += 2 + (UInt32)cg.RecordDataSize;
                                        if (progress != null)
                                            progress(tempPos - pos, len);
                                    }
                                    else
                                    {
                                        result = false;
                                        break;
                                    }
                                }
                            }
                            break;
                        default:
                            result = false;
                            break;
                    }
                }
                // RecordNumber is refreshed for every channel group even after a failed scan, so
                // it counts whatever offsets were collected.
                foreach (var cg2 in CgBlocks)
                {
                    cg2.RecordNumber = (UInt32)cg2.DataPos.Count;
                }
            }
            return result;
        }

        /// <summary>
        /// Sums (RecordDataSize + per-record id bytes) × RecordNumber over all channel groups,
        /// using 4 id bytes when IdExtension is 1. For example, 8-byte records ×10 and 4-byte
        /// records ×5 with RecordIDsNumber 1 give 9×10 + 5×5 = 115.
        /// </summary>
        public UInt32 GetRecordDataSize()
        {
            UInt32 size = 0;
            int extSize;
            if (IdExtension == 1)
                extSize = 4;
            else
                extSize = RecordIDsNumber;

            foreach (var cg in CgBlocks)
                size += (uint)(cg.RecordDataSize + extSize) * cg.RecordNumber;

            return size;
        }

        /// <summary>
        /// Records the offset only when exactly one channel group exists; otherwise it returns
        /// false and stores nothing.
        /// </summary>
        public bool AddDataPos(UInt32 pos)
        {
            bool result = false;

            if (CgBlocks.Count == 1)
            {
                result = true;
                CgBlocks[0].DataPos.Add(pos);
            }

            return result;
        }

        /// <summary>
        /// Returns false and stores nothing when no channel group has this record id.
        /// </summary>
        public bool AddDataPos(ushort record_id, UInt32 pos)
        {
            bool result = CgDict.ContainsKey(record_id);
            if (result)
                CgDict[record_id].DataPos.Add(pos);
            return result;
        }

        /// <summary>
        /// Appends the block, indexes it by RecordId and links the previous last block's Next to
        /// it. Clearing cg.Next first keeps the new block as the chain's end. Returns the new
        /// count; a duplicate RecordId makes Dictionary.Add throw.
        /// </summary>
        public int AddCGBlock(CGBlock cg)
        {
            cg.Next = null;

            CgBlocks.Add(cg);
            CgDict.Add(cg.RecordId, cg);
            int count = CgBlocks.Count;
            if (count > 1)
                CgBlocks[count - 2].Next = cg;
            return count;
        }

        /// <summary>
        /// Returns null when there are zero or several channel groups, since an id-less record
        /// could not be assigned.
        /// </summary>
        public CGBlock GetCG()
        {
            CGBlock cg = null;
            if (CgBlocks.Count == 1)
                cg = CgBlocks[0];
            return cg;
        }

        public CGBlock GetCG(ushort record_id)
        {
            CGBlock cg;
            CgDict.TryGetValue(record_id, out cg);
            return cg;
        }

        /// <summary>
        /// Parses this block, then follows the next pointers, creating a DGBlock for each that
        /// inherits IdExtension and linking them through Next. The visited offsets stop the walk on
        /// a cycle or self-reference, and a zero pointer or a failed block ends it quietly. Only
        /// the first block's buffer is returned.
        /// </summary>
        public override byte[] Parse(UInt32 pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            byte[] buffer = ParseBlock(pos, fs, progress);
            if (null != buffer)
            {
                HashSet<UInt32> visited = new HashSet<UInt32>();
                visited.Add(pos);
                DGBlock last = this;
                UInt32 temp = BitConverter.ToUInt32(buffer, 4);
                while ((0 != temp) && visited.Add(temp))
                {
                    DGBlock dg = new DGBlock();
                    dg.IdExtension = IdExtension;
                    byte[] next = dg.ParseBlock(temp, fs, progress);
                    if (null == next)
                        break;
                    last.Next = dg;
                    last = dg;
                    temp = BitConverter.ToUInt32(next, 4);
                }
            }
            return buffer;
        }

        private byte[] ParseBlock(UInt32 pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            // The base parse checks the "DG" type and reads BlockSize bytes; null means this is
            // not a data-group block.
            byte[] buffer = base.Parse(pos, fs, progress);
            if (null != buffer)
            {
                // The CG count at offset 20 is not read; the list is built by walking Next links
                // from the first parsed channel group, adding each to both collections.
                UInt32 temp = BitConverter.ToUInt32(buffer, 8); // CG block
                if (0 != temp)
                {
                    CGBlock cg = new CGBlock();
                    if (null != cg.Parse(temp, fs, progress))
                    {
                        do
                        {
                            CgBlocks.Add(cg);
                            CgDict.Add(cg.RecordId, cg);
                            cg = cg.Next;
                        } while (null != cg);
                    }
                }
                temp = BitConverter.ToUInt32(buffer, 12); // TR block
                // Cleared first so a pointer that is zero or fails to parse leaves no trigger
                // block.
                TrBlock = null;
                if (0 != temp)
                {
                    TRBlock tr = new TRBlock();
                    if (null != tr.Parse(temp, fs, progress))
                        TrBlock = tr;
                }
                DataPosition = BitConverter.ToUInt32(buffer, 16);
                RecordIDsNumber = BitConverter.ToUInt16(buffer, 22);

                // Read data; a group without record data has none to read
                UInt32 size = GetRecordDataSize();
                // Channel groups must already be parsed here, because size needs their
                // RecordDataSize and RecordNumber, and ParseData needs record-id lookup.
                // ParseData's result is ignored, so the header buffer is returned even when the
                // record scan stops early.
                if (0 != size)
                    ParseData(fs, size, progress);
            }
            return buffer;
        }
    }
}
