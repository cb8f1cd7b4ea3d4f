using System;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// CE block representation
    /// </summary>
    [Serializable]
    public class CEBlock : MDFBlock
    {
        /// <summary>
        /// Extension type
        /// </summary>
        public UInt16 ExtType;

        /// <summary>
        /// Extension data: immediately follows after ExtType
        /// </summary>
        public byte[] CEData;

        /// <summary>
        /// Constructor
        /// </summary>
        public CEBlock()
        {
            BlockType = "CE";
            BlockSize = 6;
            ExtType = 0;
            CEData = null;
        }

        /// <summary>
        /// Filling information as a CAN Vector CE block
        /// </summary>
        /// <param name="can_id">ID</param>
        /// <param name="ch">channel</param>
        /// <param name="msg_name">message name</param>
        /// <param name="sender_name">sender name</param>
        public void SetVectorCANBlock(UInt32 can_id, UInt32 ch, string msg_name, string sender_name)
        {
            // This is a fixed 128-byte block with 122 data bytes: CAN id at 0..3, channel at 4..7,
            // message name from 8 and sender name from 44. Each name is cut to 35 characters so a
            // zero byte ends it, and unused bytes stay zero. A null name throws.
            ExtType = 0x13;
            BlockSize = 128;
            CEData = new byte[BlockSize - 6];
            Array.Clear(CEData, 0, CEData.Length);
            Array.Copy(BitConverter.GetBytes(can_id), 0, CEData, 0, 4);
            Array.Copy(BitConverter.GetBytes(ch), 0, CEData, 4, 4);
            Array.Copy(Encoding.ASCII.GetBytes(msg_name), 0, CEData, 8, msg_name.Length > 35 ? 35 : msg_name.Length);
            Array.Copy(Encoding.ASCII.GetBytes(sender_name), 0, CEData, 44, sender_name.Length > 35 ? 35 : sender_name.Length);
        }

        /// <summary>
        /// Filling information as a diagnostic identifier mapping (DIM) block
        /// </summary>
        /// <param name="module_num">module number</param>
        /// <param name="address">address</param>
        /// <param name="desc">description</param>
        /// <param name="ecu_id">ECU(control unit)'s identifier string</param>
        public void SetDIMBlock(UInt16 module_num, UInt32 address, string desc, string ecu_id)
        {
            // Same 128-byte size: module number at 0..1 and address at 2..5. The description
            // starts at 6, with up to 79 characters in an 80-byte field. The ECU id starts at 86,
            // with up to 31 characters in a 32-byte field.
            ExtType = 0x2;
            BlockSize = 128;
            CEData = new byte[BlockSize - 6];
            Array.Clear(CEData, 0, CEData.Length);
            Array.Copy(BitConverter.GetBytes(module_num), 0, CEData, 0, 2);
            Array.Copy(BitConverter.GetBytes(address), 0, CEData, 2, 4);
            Array.Copy(Encoding.ASCII.GetBytes(desc), 0, CEData, 6, desc.Length > 79 ? 79 : desc.Length);
            Array.Copy(Encoding.ASCII.GetBytes(ecu_id), 0, CEData, 86, ecu_id.Length > 31 ? 31 : ecu_id.Length);
        }

        /// <summary>
        /// Block generation
        /// </summary>
        /// <returns>byte array</returns>
        public override byte[] GetBytes()
        {
            // BlockSize must be at least 6 + CEData.Length, which both setters keep.
            byte[] data_byte = new byte[BlockSize];
            Array.Clear(data_byte, 0, data_byte.Length);
            Encoding.ASCII.GetBytes(BlockType, 0, 2, data_byte, 0);
            Array.Copy(BitConverter.GetBytes(BlockSize), 0, data_byte, 2, 2);
            Array.Copy(BitConverter.GetBytes(ExtType), 0, data_byte, 4, 2);
            if (CEData != null)
            {
                Array.Copy(CEData, 0, data_byte, 6, CEData.Length);
            }
            return data_byte;
        }

        /// <summary>
        /// Parse a subsequent CE block
        /// </summary>
        /// <param name="pos">Offset of a CE block</param>
        /// <param name="fs">MemoryMappedViewAccessor of the MDF file</param>
        /// <param name="progress">progress update delegate function</param>
        /// <returns>block data, or null if the function fails</returns>
        public override byte[] Parse(UInt32 pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            byte[] buffer = base.Parse(pos, fs, progress);
            if (buffer != null)
            {
                ExtType = BitConverter.ToUInt16(buffer, 4);

                // BlockSize must be at least 6. Everything after ExtType is kept raw, whatever
                // ExtType says.
                CEData = new byte[BlockSize - 6];
                Array.Copy(buffer, 6, CEData, 0, CEData.Length);
            }
            return buffer;
        }
    }
}
