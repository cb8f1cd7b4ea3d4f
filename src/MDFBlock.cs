/*
 * Holds the base block class, MdfFile, and the small PR, SR and TR block types with their trigger
 * record. Every typed block starts with a 2-character ASCII type and a 16-bit size. The base Parse
 * checks the type and reads the whole block into a buffer that subclasses decode. Output is
 * produced in two passes: UpdateFilePos assigns offsets top-down, then Write seeks to each FilePos
 * and writes GetBytes. MdfFile reads a file into the block tree, and Sort splits each data group
 * into one per channel group before writing a new file from the still-open input map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class MDFBlock
    {
        /// <summary>
        /// Absolute file offset of the block: set by Parse from where it was read and by
        /// UpdateFilePos for output.
        /// </summary>
        public UInt32 FilePos;
        public string BlockType;
        public UInt16 BlockSize;

        public MDFBlock()
        {
            BlockType = null;
            FilePos = 0;
            BlockSize = 0;
        }

        /// <summary>
        /// Returns null when the accessor is null, a read comes up short, the type differs or the
        /// size is 4 or less. For example, header bytes 'D','G',28,0 give BlockSize 28 and a
        /// 28-byte buffer that includes the header. With BlockType null, a block is accepted when
        /// it begins with "MDF" and is read as a fixed 64 bytes.
        /// </summary>
        public virtual byte[] Parse(UInt32 pos, MemoryMappedViewAccessor accessor, MdfProgressCallback progress)
        {
            byte[] buffer = null;
            if (null != accessor)
            {
                string type;
                byte[] temp = new byte[4];
                long i = accessor.ReadArray<byte>(pos, temp, 0, temp.Length);
                if (temp.Length == i)
                {
                    if (null != BlockType)
                    {
                        type = Encoding.ASCII.GetString(temp, 0, 2);
                        if (BlockType.Equals(type))
                        {
                            FilePos = pos;
                            BlockSize = BitConverter.ToUInt16(temp, 2);
                            if (BlockSize > 4)
                            {
                                buffer = new byte[BlockSize];
                                if (buffer.Length != accessor.ReadArray<byte>(pos, buffer, 0, buffer.Length))
                                    buffer = null;
                            }
                        }
                    }
                    else
                    {
                        type = Encoding.ASCII.GetString(temp, 0, 3);
                        if (type.StartsWith("MDF"))
                        {
                            FilePos = pos;
                            BlockSize = 64;
                            buffer = new byte[BlockSize];
                            if (buffer.Length != accessor.ReadArray<byte>(pos, buffer, 0, buffer.Length))
                                buffer = null;
                        }
                    }
                }
            }
            return buffer;
        }

        /// <summary>
        /// A null result makes Write write nothing for this block.
        /// </summary>
        public virtual byte[] GetBytes()
        {
            return null;
        }

        /// <summary>
        /// Places the block at pos and returns the offset right after it; subclasses with children
        /// also place those.
        /// </summary>
        public virtual UInt32 UpdateFilePos(UInt32 pos)
        {
            FilePos = pos;
            pos += BlockSize;
            return pos;
        }

        /// <summary>
        /// Seeks to FilePos before writing, so blocks land at their laid-out offsets whatever the
        /// call order. Returns the bytes written, or 0 when out_fs is null or GetBytes yields
        /// nothing.
        /// </summary>
        public virtual int Write(
            MemoryMappedViewAccessor in_accessor, 
            FileStream out_fs,
            MdfProgressCallback progress)
        {
            int t = 0;
            if (null != out_fs)
            {
                byte[] buffer = GetBytes();
                if (null != buffer)
                if (0 != buffer.Length)
                {
                    t = buffer.Length;
                    out_fs.Seek(FilePos, SeekOrigin.Begin);
                    out_fs.Write(buffer, 0, t);
                }
            }
            return t;
        }
    }


    [Serializable]
    public class MdfFile
    {
        public IDBlock IdBlock;
        public HDBlock HdBlock;
        private FileStream Fs;
        private MemoryMappedFile Mmf;
        private MemoryMappedViewAccessor MmfView;

        public MdfFile()
        {
            Fs = null;
            Mmf = null;
            MmfView = null;
            IdBlock = new IDBlock();
            HdBlock = new HDBlock();
        }

        /// <summary>
        /// Reset first drops any earlier tree and mapping. The whole file is then mapped, the ID
        /// block is parsed at 0, its reserved byte 0 is passed to the header, and the header is
        /// parsed at IdBlock.BlockSize. Any failure or exception resets and returns false. On
        /// success the mapping stays open, because Sort copies record data from it.
        /// </summary>
        public bool Read(string file_name, MdfProgressCallback read_progress = null)
        {
            bool result = false;

            Reset();

            System.Threading.Thread.Sleep(1000);

            try
            {
                FileInfo info = new FileInfo(file_name);
                Mmf = MemoryMappedFile.CreateFromFile(file_name, FileMode.Open, null, info.Length);
                if (null != Mmf)
                {
                    MmfView = Mmf.CreateViewAccessor(0, info.Length);
                    if (null != MmfView)
                    {
                        if (null != IdBlock.Parse(0, MmfView, read_progress))
                        {
                            HdBlock.IdExtention = IdBlock.Reserved[0];
                            if (null != HdBlock.Parse(IdBlock.BlockSize, MmfView, read_progress))
                            {
                                result = true;
                            }
                            else
                            {
                                Trace.WriteLine("HdBlock.Parse fail.");
                            }
                        }
                        else
                        {
                            Trace.WriteLine("IdBlock.Parse fail.");
                        }
                        if (!result)
                            Reset();
                    }
                    else
                    {
                        Trace.WriteLine("Mmf.CreateViewAccessor fail.");
                        Mmf.Dispose();
                        Mmf = null;
                    }
                }
                else
                {
                    Trace.WriteLine("MemoryMappedFile.CreateFromFile fail.");
                }
            }
            catch (Exception e)
            {
                result = false;
                Reset();
                Trace.WriteLine(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Must follow a successful Read. Builds one data group per channel group, copying
        /// IdExtension, RecordIDsNumber, TrBlock and DataPosition, so two groups holding 3 and 1
        /// channel groups become 4. With IdExtension 1 or 2 the record id is reset to 0; each new
        /// group's dictionary holds a single entry, so this cannot collide. DataPos still points
        /// into the input map for Write.
        /// </summary>
        public bool Sort(string output_file_name, MdfProgressCallback sort_progress = null)
        {
            List<DGBlock> dgList = new List<DGBlock>();
            foreach (var dg in HdBlock.DGBlocks)
            {
                foreach (var cg in dg.CgBlocks)
                {
                    cg.Next = null;
                    DGBlock tempDg = new DGBlock();
                    tempDg.IdExtension = dg.IdExtension;
                    if ((tempDg.IdExtension == 1) || (tempDg.IdExtension == 2))
                        cg.RecordId = 0;
                    tempDg.RecordIDsNumber = dg.RecordIDsNumber;
                    tempDg.TrBlock = dg.TrBlock;
                    tempDg.DataPosition = dg.DataPosition;
                    tempDg.CgBlocks.Add(cg);
                    tempDg.CgDict.Add(cg.RecordId, cg);
                    if (dgList.Count > 0)
                    {
                        dgList[dgList.Count - 1].Next = tempDg;
                    }
                    dgList.Add(tempDg);
                }
            }
            HdBlock.DGBlocks = dgList;

            return Write(output_file_name, sort_progress);
        }

        /// <summary>
        /// Lays out the ID block at 0 and the header after it, then writes both trees. With
        /// Reserved[0] set to 0, the output reads back with IdExtention 0. After a successful write
        /// Reset closes the input map and clears the trees, so another Read is needed before
        /// further use.
        /// </summary>
        private bool Write(string output_file_name, MdfProgressCallback write_progress = null)
        {
            bool result = false;
            FileStream fs = null;
            UInt32 pos = 0;

            try
            {
                fs = new FileStream(output_file_name, FileMode.Create, FileAccess.Write, FileShare.Read);
                if (null != fs)
                {
                    result = true;
                    pos = IdBlock.UpdateFilePos(pos);
                    IdBlock.Reserved[0] = 0; // indicate this is sorted file
                    IdBlock.Write(MmfView, fs, write_progress);
                    pos = HdBlock.UpdateFilePos(pos);
                    HdBlock.Write(MmfView, fs, write_progress);

                    fs.Close();
                    fs = null;

                    Reset();
                }
            }
            catch (Exception e)
            {
                result = false;
                Trace.WriteLine(e.ToString());
                if (fs != null)
                {
                    fs.Close();
                    Reset();
                }
            }

            return result;
        }

        /// <summary>
        /// Releases the mapping and replaces both trees with fresh defaults; safe to call
        /// repeatedly since each handle is checked and nulled.
        /// </summary>
        public void Reset()
        {
            if (null != Fs)
            {
                Fs.Close();
                Fs = null;
            }
            if (null != MmfView)
            {
                MmfView.Dispose();
                MmfView = null;
            }
            if (null != Mmf)
            {
                Mmf.Dispose();
                Mmf = null;
            }
            IdBlock = new IDBlock();
            HdBlock = new HDBlock();
        }
    }


    [Serializable]
    public class PRBlock : MDFBlock
    {
        /// <summary>
        /// The block's bytes after the 4-byte header; Parse sizes it from the parsed BlockSize, and
        /// GetBytes copies it back into a BlockSize buffer.
        /// </summary>
        public byte[] Data;

        public PRBlock()
        {
            BlockType = "PR";
            BlockSize = 4;
            Data = null;
        }

        public override byte[] Parse(uint pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            byte[] buffer = base.Parse(pos, fs, progress);
            if (null != buffer)
            {
                Data = new byte[buffer.Length - 4];
                Array.Copy(buffer, 4, Data, 0, Data.Length);
            }
            return buffer;
        }

        public override byte[] GetBytes()
        {
            byte[] temp = new byte[BlockSize];
            Array.Clear(temp, 0, temp.Length);
            // Block type
            Encoding.ASCII.GetBytes(this.BlockType, 0, 2, temp, 0);
            // Block size
            Array.Copy(BitConverter.GetBytes(BlockSize), 0, temp, 2, 2);
            // Program data
            if (Data != null)
                Array.Copy(Data, 0, temp, 4, Data.Length);

            return temp;
        }
    }

    [Serializable]
    public class SRBlock : MDFBlock
    {
        /// <summary>
        /// Has no Parse override, so parsing only checks the "SR" type and reads the raw block.
        /// </summary>
        public SRBlock Next;

        public SRBlock()
        {
            BlockType = "SR";
            Next = null;
        }
    }


    [Serializable]
    public class TriggerEvent
    {
        public double TriggerTime;
        public double PreTriggerTime;
        public double PostTriggerTime;

        public TriggerEvent()
        {
            TriggerTime = 0.0;
            PreTriggerTime = 0.0;
            PostTriggerTime = 0.0;
        }
    }

    [Serializable]
    public class TRBlock : MDFBlock
    {
        public TXBlock TriggerComment;
        public TriggerEvent[] TrgEvents;

        public TRBlock()
        {
            BlockType = "TR";
            BlockSize = 6;
            TriggerComment = null;
            TrgEvents = null;
        }

        /// <summary>
        /// Reads the comment pointer at offset 4, the event count at 8 and 24-byte events from 10.
        /// The count is capped by what the buffer holds, so BlockSize 58 allows (58 - 10) / 24 = 2
        /// events even when the header claims 5.
        /// </summary>
        public override byte[] Parse(uint pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            byte[] hdr = base.Parse(pos, fs, progress);
            if (null != hdr)
            {
                UInt32 temp = BitConverter.ToUInt32(hdr, 4);
                if (0 != temp)
                {
                    TXBlock tx = new TXBlock();
                    if (null != tx.Parse(temp, fs, progress))
                        TriggerComment = tx;
                }
                temp = BitConverter.ToUInt16(hdr, 8);
                if (temp > (UInt32)((hdr.Length - 10) / 24))
                    temp = (UInt32)((hdr.Length - 10) / 24);
                if (0 != temp)
                {
                    TrgEvents = new TriggerEvent[temp];
                    for (int i = 0; i < temp; i++)
                    {
                        TrgEvents[i] = new TriggerEvent();
                        TrgEvents[i].TriggerTime = BitConverter.ToDouble(hdr, 10 + i * 24);
                        TrgEvents[i].PreTriggerTime = BitConverter.ToDouble(hdr, 18 + i * 24);
                        TrgEvents[i].PostTriggerTime = BitConverter.ToDouble(hdr, 26 + i * 24);
                    }
                }
            }
            return hdr;
        }
    }
}
