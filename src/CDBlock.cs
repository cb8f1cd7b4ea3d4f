using System;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// Dependency and SigDependencyBlock
    /// </summary>
    [Serializable]
    public class SigDependency
    {
        /// <summary>
        /// Data group block
        /// </summary>
        public DGBlock DgBlock;

        /// <summary>
        /// Channel group block
        /// </summary>
        public CGBlock CgBlock;

        /// <summary>
        /// Channel block
        /// </summary>
        public CNBlock CnBlock;

        /// <summary>
        /// Constructor
        /// </summary>
        public SigDependency()
        {
            DgBlock = null;
            CgBlock = null;
            CnBlock = null;
        }
    }

    /// <summary>
    /// CD block representation
    /// </summary>
    [Serializable]
    public class CDBlock : MDFBlock
    {
        /// <summary>
        /// Dependency block type
        /// </summary>
        public UInt16 CDType;

        /// <summary>
        /// Dependency block/Signal dependency block array
        /// </summary>
        public SigDependency[] Dep;

        /// <summary>
        /// Constructor
        /// </summary>
        public CDBlock()
        {
            // BlockSize 6 covers only the 4-byte header and CDType. Before GetBytes is called with
            // Dep set, it must be raised to 8 + 12 * Dep.Length.
            BlockType = "CD";
            BlockSize = 6;
            CDType = 0;
            Dep = null;
        }

        /// <summary>
        /// Parse a subsequent CD block
        /// </summary>
        /// <param name="pos">offset of a CD block</param>
        /// <param name="fs">MemoryMappedViewAccessor of the MDF file</param>
        /// <param name="progress">delegate function of progress update</param>
        /// <returns>block data, or null if parsing fails</returns>
        public override byte[] Parse(UInt32 pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            byte[] buffer = base.Parse(pos, fs, progress);
            if (buffer != null)
            {
                // The block needs at least the 4-byte header, CDType and the 2-byte dependency
                // count.
                if (buffer.Length < 8)
                {
                    return null;
                }
                CDType = BitConverter.ToUInt16(buffer, 4);
                UInt16 dep_num = BitConverter.ToUInt16(buffer, 6);
                // Each dependency is three 4-byte links (DG, CG, CN). For example, 2 dependencies
                // need 8 + 24 = 32 bytes. A shorter block is rejected as a whole.
                if (8 + 12 * (long)dep_num > buffer.Length)
                {
                    return null;
                }
                Dep = new SigDependency[dep_num];
                for (UInt32 i = 0; i < dep_num; i++)
                {
                    // All three objects are created for every entry and their parse results are
                    // not checked, so no entry is ever null.
                    Dep[i] = new SigDependency();
                    Dep[i].DgBlock = new DGBlock();
                    Dep[i].CgBlock = new CGBlock();
                    Dep[i].CnBlock = new CNBlock();

                    Dep[i].DgBlock.Parse(BitConverter.ToUInt32(buffer, 8 + 12 * (int)i), fs, progress);
                    Dep[i].CgBlock.Parse(BitConverter.ToUInt32(buffer, 12 + 12 * (int)i), fs, progress);
                    Dep[i].CnBlock.Parse(BitConverter.ToUInt32(buffer, 16 + 12 * (int)i), fs, progress);
                }
            }
            return buffer;
        }

        /// <summary>
        /// Block generation
        /// </summary>
        /// <returns>byte array</returns>
        public override byte[] GetBytes()
        {
            // Links are written from each block's FilePos, so those positions must be assigned
            // before this runs.
            byte[] data_byte = new byte[BlockSize];
            Array.Clear(data_byte, 0, data_byte.Length);
            Encoding.ASCII.GetBytes(BlockType, 0, 2, data_byte, 0);
            Array.Copy(BitConverter.GetBytes(BlockSize), 0, data_byte, 2, 2);
            Array.Copy(BitConverter.GetBytes(CDType), 0, data_byte, 4, 2);
            if (Dep != null)
            {
                Array.Copy(BitConverter.GetBytes((UInt16)Dep.Length), 0, data_byte, 6, 2);
                for (int i = 0; i < Dep.Length; i++)
                {
                    Array.Copy(BitConverter.GetBytes(Dep[i].DgBlock.FilePos), 0, data_byte, 8 + 12 * i, 4);
                    Array.Copy(BitConverter.GetBytes(Dep[i].CgBlock.FilePos), 0, data_byte, 12 + 12 * i, 4);
                    Array.Copy(BitConverter.GetBytes(Dep[i].CnBlock.FilePos), 0, data_byte, 16 + 12 * i, 4);
                }
            }
            return data_byte;
        }
    }
}
