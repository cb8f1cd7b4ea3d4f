using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Collections.Generic;
using System.Text;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// CG block representation
    /// </summary>
    [Serializable]
    public class CGBlock : MDFBlock
    {
        /// <summary>
        /// Pointer of the next CG block
        /// </summary>
        public CGBlock Next;

        /// <summary>
        /// Collection of CN blocks inside this CG block
        /// </summary>
        public List<CNBlock> CnBlocks;

        /// <summary>
        /// Comment of this CG block
        /// </summary>
        public TXBlock Comment;

        /// <summary>
        /// Record ID
        /// </summary>
        public UInt16 RecordId;

        /// <summary>
        /// Data size of a record except record id
        /// </summary>
        public UInt16 RecordDataSize;

        /// <summary>
        /// Record number
        /// </summary>
        public UInt32 RecordNumber;

        /// <summary>
        /// Collection of subsequent SR blocks
        /// </summary>
        public List<SRBlock> SrBlocks;

        /// <summary>
        /// A collection of file positions of records
        /// </summary>
        public List<UInt32> DataPos;

        /// <summary>
        /// Constructor
        /// </summary>
        public CGBlock()
        {
            // BlockSize 30 ends right after the last field GetBytes writes, the first-SR link at
            // 26..29.
            BlockType = "CG";
            BlockSize = 30;
            Next = null;
            CnBlocks = new List<CNBlock>();
            SrBlocks = new List<SRBlock>();
            DataPos = new List<UInt32>();
            Comment = null;
            RecordId = 0;
            RecordDataSize = 0;
            RecordNumber = 0;
        }

        /// <summary>
        /// Add a CN block into a CG block
        /// </summary>
        /// <param name="cn">A block to add</param>
        /// <returns>total number of CN blocks inside</returns>
        public int AddCNBlock(CNBlock cn)
        {
            cn.Next = null;             // 接続は再設定するので、Nullにする
            // The list order is also the file chain. The previous last block now links to cn, and
            // cn, with Next cleared, ends the chain.
            CnBlocks.Add(cn);
            int total = CnBlocks.Count;
            if (total > 1)
            {
                CnBlocks[total - 2].Next = cn;
            }
            return total;
        }

        /// <summary>
        /// Add an SR block into a CG block
        /// </summary>
        /// <param name="sr">A block to add</param>
        /// <returns>total SR numbers in the CG block</returns>
        public int AddSRBlock(SRBlock sr)
        {
            sr.Next = null;             // 接続は再設定するので、Nullにする
            // Same chaining as AddCNBlock, for the SR list.
            SrBlocks.Add(sr);
            int total = SrBlocks.Count;
            if (total > 1)
            {
                SrBlocks[total - 2].Next = sr;
            }
            return total;
        }

        /// <summary>
        /// A CG block and subsequent links output
        /// </summary>
        /// <param name="in_accessor">view some MDFG file read from</param>
        /// <param name="out_fs">output MDF file</param>
        /// <param name="progress">delegate function used to progress update</param>
        /// <returns>total written size in bytes</returns>
        public override int Write(MemoryMappedViewAccessor in_accessor, FileStream out_fs, MdfProgressCallback progress)
        {
            // This writes in the same order in which UpdateFilePos assigns positions: this block,
            // the comment, the channels with their sub-blocks, then the SR blocks. Changing one
            // order without the other makes the written links point at wrong offsets. The next CG
            // is not written here.
            int nwrite = base.Write(in_accessor, out_fs, progress);
            if (Comment != null)
            {
                nwrite += Comment.Write(in_accessor, out_fs, progress);
            }
            foreach (CNBlock cn in CnBlocks)
            {
                nwrite += cn.Write(in_accessor, out_fs, progress);
            }
            foreach (SRBlock sr in SrBlocks)
            {
                nwrite += sr.Write(in_accessor, out_fs, progress);
            }
            return nwrite;
        }

        /// <summary>
        /// file positions update of subsequent links
        /// </summary>
        /// <param name="pos">new file position</param>
        /// <returns>next file position</returns>
        public override UInt32 UpdateFilePos(UInt32 pos)
        {
            // Positions are handed out back to back. For example, pos 1000 puts this block at
            // 1000..1029 and the comment at 1030.
            FilePos = pos;
            pos += BlockSize;
            if (Comment != null)
            {
                pos = Comment.UpdateFilePos(pos);
            }
            foreach (CNBlock cn in CnBlocks)
            {
                pos = cn.UpdateFilePos(pos);
            }
            foreach (SRBlock sr in SrBlocks)
            {
                pos = sr.UpdateFilePos(pos);
            }
            return pos;
        }

        /// <summary>
        /// Transfer Block data and subsequent links to byte array
        /// </summary>
        /// <returns>Data byte array</returns>
        public override byte[] GetBytes()
        {
            byte[] data_byte = new byte[BlockSize];
            Array.Clear(data_byte, 0, data_byte.Length);
            Encoding.ASCII.GetBytes(BlockType, 0, 2, data_byte, 0);
            Array.Copy(BitConverter.GetBytes(BlockSize), 0, data_byte, 2, 2);
            if (Next != null)
            {
                Array.Copy(BitConverter.GetBytes(Next.FilePos), 0, data_byte, 4, 4);
            }
            // Links that are not set stay zero, which Parse reads as no block.
            if (CnBlocks.Count > 0)
            {
                Array.Copy(BitConverter.GetBytes(CnBlocks[0].FilePos), 0, data_byte, 8, 4);
            }
            if (Comment != null)
            {
                Array.Copy(BitConverter.GetBytes(Comment.FilePos), 0, data_byte, 12, 4);
            }

            Array.Copy(BitConverter.GetBytes(RecordId), 0, data_byte, 16, 2);
            // The channel count comes from the list, so it always matches the chain that is
            // written.
            Array.Copy(BitConverter.GetBytes((UInt16)CnBlocks.Count), 0, data_byte, 18, 2);
            Array.Copy(BitConverter.GetBytes(RecordDataSize), 0, data_byte, 20, 2);
            Array.Copy(BitConverter.GetBytes(RecordNumber), 0, data_byte, 22, 4);
            if (SrBlocks.Count > 0)
            {
                Array.Copy(BitConverter.GetBytes(SrBlocks[0].FilePos), 0, data_byte, 26, 4);
            }

            return data_byte;
        }

        /// <summary>
        /// Parser routine
        /// </summary>
        /// <param name="pos">parsing position</param>
        /// <param name="fs">MDFG file view</param>
        /// <param name="progress">delegate function used for progress update</param>
        /// <returns>block data, or null if this function fails to parse</returns>
        public override byte[] Parse(UInt32 pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            byte[] buffer = base.Parse(pos, fs, progress);
            if (buffer != null)
            {
                // CNツリー
                UInt32 cn_pos = BitConverter.ToUInt32(buffer, 8);
                // Only the first CN is parsed here. Its own Parse follows the Next links, and this
                // loop collects the resulting chain. If the first CN fails, no channels are added.
                if (cn_pos != 0)
                {
                    CNBlock cn = new CNBlock();
                    if (cn.Parse(cn_pos, fs, progress) != null)
                    {
                        do
                        {
                            CnBlocks.Add(cn);
                            cn = cn.Next;
                        } while (cn != null);
                    }
                }

                // Comment
                UInt32 com_pos = BitConverter.ToUInt32(buffer, 12);
                if (com_pos != 0)
                {
                    TXBlock tx = new TXBlock();
                    if (tx.Parse(com_pos, fs, progress) != null)
                    {
                        Comment = tx;
                    }
                }

                // Record ID
                RecordId = BitConverter.ToUInt16(buffer, 16);

                // Number of channel
                // 省略

                // Record数据大小
                RecordDataSize = BitConverter.ToUInt16(buffer, 20);

                // 记录数
                RecordNumber = BitConverter.ToUInt32(buffer, 22);

                //  SRブロックチェイン
                com_pos = BitConverter.ToUInt32(buffer, 26);
                if (com_pos != 0)
                {
                    SRBlock sr = new SRBlock();
                    if (sr.Parse(com_pos, fs, progress) != null)
                    {
                        do
                        {
                            // Blocks are appended to the existing lists without clearing them
                            // first.
                            SrBlocks.Add(sr);
                            sr = sr.Next;
                        } while (sr != null);
                    }
                }

                // The next CG is parsed last and recursively. If it fails, the chain ends here,
                // but this block's data is still returned.
                UInt32 link_pos = BitConverter.ToUInt32(buffer, 4);
                if (link_pos > 0)
                {
                    Next = new CGBlock();
                    if (Next.Parse(link_pos, fs, progress) == null)
                    {
                        Next = null;
                    }
                }
            }
            return buffer;
        }
    }
}
