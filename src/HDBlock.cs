/*
 * Models the header block, the root of the block tree: file metadata strings, an optional comment
 * block and program block, and the list of data groups. Parse reads the 208-byte header and hands
 * the file-level IdExtention to the first data group, which passes it down its chain. Comment,
 * program and metadata are read only when that chain parses, and the chain is then flattened into
 * DGBlocks. For writing, UpdateFilePos lays out HD, TX, PR and then each DG in order, GetBytes
 * emits their offsets, and Write emits the blocks in the same order.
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
    public class HDBlock : MDFBlock
    {
        /// <summary>
        /// Order must match the Next chain, since GetBytes stores only DGBlocks[0]'s offset and the
        /// chain carries the rest; AddDGBlock keeps both in step.
        /// </summary>
        public List<DGBlock> DGBlocks;
        public TXBlock      FileComment;
        public PRBlock      ProgramBlock;
        public string       Date;
        public string       Time;
        public string       Author;
        public string       Orgnization;
        public string       Project;
        public string       Subject;
        public UInt64       TimeStamp;
        public Int16        UTCTimeOffset;
        public UInt16       TimeQualityClass;
        public string       TimerIdentification;
        /// <summary>
        /// Filled by MdfFile.Read from the ID block's first reserved byte before Parse; Parse
        /// passes 1 and 2 on and maps any other value to 0.
        /// </summary>
        public byte         IdExtention;

        public HDBlock()
        {
            // Offset 64 places the header directly after the 64-byte ID block.
            FilePos = 64;
            BlockType = "HD";
            BlockSize = 208;
            DGBlocks = new List<DGBlock>();
            FileComment = null;
            ProgramBlock = null;
            // These formats give 10 and 8 characters, exactly the widths GetBytes copies.
            Date = System.DateTime.Now.ToLocalTime().ToString("dd:MM:yyyy");
            Time = System.DateTime.Now.ToLocalTime().ToString("HH:mm:ss");
            Author = "Author";
            Orgnization = "Orgnization";
            Project = "Project";
            Subject = "Subject";
            TimeStamp = 0;
            UTCTimeOffset = 8;
            TimeQualityClass = 0;
            TimerIdentification = "Local PC Reference Time";
            IdExtention = 0;
        }

        /// <summary>
        /// Appends the data group and links the previous last one's Next to it; clearing dg.Next
        /// keeps the chain ending at the new block. Returns the new count.
        /// </summary>
        public int AddDGBlock(DGBlock dg)
        {
            dg.Next = null;
            DGBlocks.Add(dg);
            int count = DGBlocks.Count;
            if (count > 1)
                DGBlocks[count - 2].Next = dg;
            return count;
        }

        public override int Write(
            MemoryMappedViewAccessor in_accessor, 
            FileStream out_fs, 
            MdfProgressCallback progress)
        {
            int n = base.Write(in_accessor, out_fs, progress);
            if (FileComment != null)
                n += FileComment.Write(in_accessor, out_fs, progress);
            if (ProgramBlock != null)
                n += ProgramBlock.Write(in_accessor, out_fs, progress);
            foreach (var dg in DGBlocks)
                n += dg.Write(in_accessor, out_fs, progress);

            return n;
        }

        /// <summary>
        /// Returns the first offset after the last data group's record area, which is the end of
        /// the laid-out file.
        /// </summary>
        public override UInt32 UpdateFilePos(UInt32 pos)
        {
            FilePos = pos;
            pos += BlockSize;
            if (FileComment != null)
                pos = FileComment.UpdateFilePos(pos);
            if (ProgramBlock != null)
                pos = ProgramBlock.UpdateFilePos(pos);

            foreach (var dg in DGBlocks)
                pos = dg.UpdateFilePos(pos);

            return pos;
        }

        public override byte[] GetBytes()
        {
            // Date must hold at least 10 characters and Time at least 8, or Encoding.GetBytes
            // throws. The four 32-byte text fields and TimerIdentification are cut to 32
            // characters and left zero-padded, and Encoding.ASCII replaces any non-ASCII character
            // with '?'.
            byte[] temp = new byte[BlockSize];
            Array.Clear(temp, 0, temp.Length);

            // Block type
            Encoding.ASCII.GetBytes(BlockType, 0, 2, temp, 0);
            // Block size
            Array.Copy(BitConverter.GetBytes(BlockSize), 0, temp, 2, 2);
            // DG pointer
            if (DGBlocks.Count != 0)
                Array.Copy(BitConverter.GetBytes(DGBlocks[0].FilePos), 0, temp, 4, 4);
            // TX pointer
            if (FileComment != null)
                Array.Copy(BitConverter.GetBytes(FileComment.FilePos), 0, temp, 8, 4);
            // PR pointer
            if (ProgramBlock != null)
                Array.Copy(BitConverter.GetBytes(ProgramBlock.FilePos), 0, temp, 12, 4);
            // DG block number
            Array.Copy(BitConverter.GetBytes((UInt16)DGBlocks.Count), 0, temp, 16, 2);
            // Date
            Encoding.ASCII.GetBytes(Date, 0, 10, temp, 18);
            // Time
            Encoding.ASCII.GetBytes(Time, 0, 8, temp, 28);
            // Author
            Encoding.ASCII.GetBytes(Author, 0, Math.Min(Author.Length, 32), temp, 36);
            // Orgnization
            Encoding.ASCII.GetBytes(Orgnization, 0, Math.Min(Orgnization.Length, 32), temp, 68);
            // Project
            Encoding.ASCII.GetBytes(Project, 0, Math.Min(Project.Length, 32), temp, 100);
            // Subject
            Encoding.ASCII.GetBytes(Subject, 0, Math.Min(Subject.Length, 32), temp, 132);
            // TimeStamp
            Array.Copy(BitConverter.GetBytes(TimeStamp), 0, temp, 164, 8);
            // UTCTimeOffset
            Array.Copy(BitConverter.GetBytes(UTCTimeOffset), 0, temp, 172, 2);
            // TimeQualityClass
            Array.Copy(BitConverter.GetBytes(TimeQualityClass), 0, temp, 174, 2);
            // TimerIdentification
            Encoding.ASCII.GetBytes(TimerIdentification, 0, Math.Min(TimerIdentification.Length, 32), temp, 176);

            return temp;
        }

        /// <summary>
        /// The buffer is returned whenever the HD header itself parses. A zero or failing DG
        /// pointer therefore still counts as success for MdfFile.Read, with an empty DGBlocks list
        /// and default metadata.
        /// </summary>
        public override byte[] Parse(UInt32 pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            byte[] buffer = base.Parse(pos, fs, progress);
            if (null != buffer)
            {
                UInt32 temp = BitConverter.ToUInt32(buffer, 4);
                if (0 != temp)
                {
                    DGBlock dg = new DGBlock();
                    switch (IdExtention)
                    {
                        case 1:
                            dg.IdExtension = 1;
                            break;
                        case 2:
                            dg.IdExtension = 2;
                            break;
                        default:
                            dg.IdExtension = 0;
                            break;
                    }
                    if (null != dg.Parse(temp, fs, progress))
                    {
                        // A comment or program block that fails to parse is only logged and leaves
                        // that field null.
                        temp = BitConverter.ToUInt32(buffer, 8);
                        if (0 != temp)
                        {
                            TXBlock tx = new TXBlock();
                            if (null != tx.Parse(temp, fs, progress))
                                FileComment = tx;
                            else
                                Trace.WriteLine("TXBlock.Parse() fail.");
                        }
                        temp = BitConverter.ToUInt32(buffer, 12);
                        if (0 != temp)
                        {
                            PRBlock pr = new PRBlock();
                            if (null != pr.Parse(temp, fs, progress))
                                ProgramBlock = pr;
                            else
                                Trace.WriteLine("PRBlock.Parse() fail.");
                        }
                        // Fields are read at full fixed width, so zero padding stays in the
                        // strings as '\0' characters.
                        Date = Encoding.ASCII.GetString(buffer, 18, 10);
                        Time = Encoding.ASCII.GetString(buffer, 28, 8);
                        Author = Encoding.ASCII.GetString(buffer, 36, 32);
                        Orgnization = Encoding.ASCII.GetString(buffer, 68, 32);
                        Project = Encoding.ASCII.GetString(buffer, 100, 32);
                        Subject = Encoding.ASCII.GetString(buffer, 132, 32);
                        TimeStamp = BitConverter.ToUInt64(buffer, 164);
                        UTCTimeOffset = BitConverter.ToInt16(buffer, 172);
                        TimeQualityClass = BitConverter.ToUInt16(buffer, 174);
                        TimerIdentification = Encoding.ASCII.GetString(buffer, 176, 32);
                        // Flattens the Next chain built by DGBlock.Parse into DGBlocks, keeping
                        // file order.
                        do
                        {
                            DGBlocks.Add(dg);
                            dg = dg.Next;
                        } while (null != dg);
                    }
                    else
                    {
                        Trace.WriteLine("DGBlock.Parse() fail.");
                    }
                }
                else
                {
                    Trace.WriteLine("DG block is NIL");
                }
            }
            else
            {
                Trace.WriteLine("HD block type invalid.");
            }

            return buffer;
        }
    }
}
