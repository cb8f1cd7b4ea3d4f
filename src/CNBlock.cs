using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// Channel block class
    /// </summary>
    [Serializable]
    public class CNBlock : MDFBlock
    {
        /// <summary>
        /// Channel DataType
        /// </summary>
        public enum SignalDataTypeT : UInt16
        {
            /// <summary>
            /// The type is stored as a 2-byte code at offset 190, and codes outside this list are
            /// kept as raw enum values by Parse.
            /// </summary>
            UINT = 0
            , SINT = 1
            , FLOAT = 2
            , DOUBLE = 3
            , F_FLOAT = 4
            , G_FLOAT = 5
            , D_FLOAT = 6
            , STRING = 7
            , BYTE_ARRAY = 8
            , UINT_MOTOROLA = 9
            , SINT_MOTOROLA = 10
            , FLOAT_MOTOROLA = 11
            , DOUBLE_MOTOROLA = 12
        };

        /// <summary>
        /// Pointer to the next Channel Block(CN)
        /// </summary>
        public CNBlock Next;

        /// <summary>
        /// Pointer to the conversion formula for this signal
        /// </summary>
        public CCBlock Conversion;

        /// <summary>
        /// Pointer to the source-depending extensions for this signal.
        /// </summary>
        public CEBlock SrcDependingExt;

        /// <summary>
        /// Pointer to the dependency block for this signal.
        /// </summary>
        public CDBlock Dependency;

        /// <summary>
        /// Pointer to the TXBlock that contains the signal_comment (text block).
        /// </summary>
        public TXBlock Comment;

        /// <summary>
        /// Channel type
        /// </summary>
        /// <remarks>
        /// 0 = data channel<br/>
        /// 1 = time channel<br/>
        /// 2 = angle dataChannel<br/>
        /// 3 = distance channel<br/>
        /// 4 = index channel<br/>
        /// 5 = data channel with enumeration semantic<br/>
        /// 6 = data channel with string semantic
        /// 7 = Data channel with Boolean semantic
        /// </remarks>
        public UInt16 ChannelType;

        /// <summary>
        /// Signal name
        /// </summary>
        public string SignalName;

        /// <summary>
        /// Signal description 
        /// </summary>
        public string SignalDesc;

        /// <summary>
        /// Start offset in bits (mandotory)
        /// [0..7]: Value is valid only for unpacked storage in records of mandatory (fixed) length.<br/>
        /// [8..1595]: Value = byte offset<br/>
        /// [8..17] and [1472 .. 1595] only usable if no storage of dynamic length.
        /// </summary>
        public UInt16 StartOffsetInBit;

        /// <summary>
        /// Number of bits (mandatory)
        /// </summary>
        public UInt16 NumberOfBits;

        /// <summary>
        /// Signal data type (mandatory)
        /// </summary>
        public SignalDataTypeT SignalDataType;

        /// <summary>
        /// Flag if valueRange for this signal is valid
        /// </summary>
        public UInt16 ValueRangeValid;

        /// <summary>
        /// Min value of this signal
        /// </summary>
        public double MinValue;

        /// <summary>
        /// Max value of this signal 
        /// </summary>
        public double MaxValue;

        /// <summary>
        /// Sample rate of this signal, if any 
        ///  (see description of cn_s_l_sampling_interval)
        /// </summary>
        public double SampleRate;

        /// <summary>
        /// Pointer to the TXBlock that contains the signal_name, if it is longer than 31 characters.
        /// </summary>
        public TXBlock LongSignalName;

        /// <summary>
        /// Pointer to the TXBlock that contains the display name of the signal.
        /// </summary>
        public TXBlock DisplayName;
        
        /// <summary>
        /// This is a 2-byte field at offset 226, the last one in the 228-byte block.
        /// </summary>
        public UInt16 AddtionalByteOffset;

        /// <summary>
        /// Constructor
        /// </summary>
        public CNBlock()
        {
            // 228 is the full fixed size. GetBytes writes fields up to offset 227, and Parse reads
            // the same offsets.
            BlockType = "CN";
            BlockSize = 228;
            Next = null;
            Conversion = null;
            SrcDependingExt = null;
            Dependency = null;
            Comment = null;
            ChannelType = 0;
            SignalName = null;
            SignalDesc = null;
            StartOffsetInBit = 0;
            NumberOfBits = 0;
            SignalDataType = SignalDataTypeT.UINT;
            ValueRangeValid = 0;
            MinValue = 0;
            MaxValue = 0;
            SampleRate = 0;
            LongSignalName = null;
            DisplayName = null;
            AddtionalByteOffset = 0;        // 本当は、byte以下のオフセットを与える。CANだと、ビットオフセットを指定したいが、MDFだとbyte単位で設定する
        }

        /// <summary>
        /// Output CN block and subsequent links
        /// </summary>
        /// <param name="in_accessor">source MDF/MDFG file</param>
        /// <param name="out_fs">output MDF file</param>
        /// <param name="progress">delegate function of progress update</param>
        /// <returns>total size of total block written to out file</returns>
        public override int Write(MemoryMappedViewAccessor in_accessor, FileStream out_fs, MdfProgressCallback progress)
        {
            // The order must match UpdateFilePos: this block, conversion, extension, dependency,
            // comment, long name, then display name. The next CN is not written here; the owning
            // CG writes its channels in list order.
            int nwrite = base.Write(in_accessor, out_fs, progress);
            if (Conversion != null)
            {
                nwrite += Conversion.Write(in_accessor, out_fs, progress);
            }
            if (SrcDependingExt != null)
            {
                nwrite += SrcDependingExt.Write(in_accessor, out_fs, progress);
            }
            if (Dependency != null)
            {
                nwrite += Dependency.Write(in_accessor, out_fs, progress);
            }
            if (Comment != null)
            {
                nwrite += Comment.Write(in_accessor, out_fs, progress);
            }
            if (LongSignalName != null)
            {
                nwrite += LongSignalName.Write(in_accessor, out_fs, progress);
            }
            if (DisplayName != null)
            {
                nwrite += DisplayName.Write(in_accessor, out_fs, progress);
            }
            return nwrite;
        }

        /// <summary>
        /// Update a file position of a block
        /// </summary>
        /// <param name="pos">file offset</param>
        /// <returns>next position</returns>
        public override UInt32 UpdateFilePos(UInt32 pos)
        {
            FilePos = pos;
            // Each present sub-block is placed right after the previous one. For example, pos 500
            // puts this block at 500..727 and a conversion block at 728.
            pos += BlockSize;
            if (Conversion != null)
            {
                pos = Conversion.UpdateFilePos(pos);
            }
            if (SrcDependingExt != null)
            {
                pos = SrcDependingExt.UpdateFilePos(pos);
            }
            if (Dependency != null)
            {
                pos = Dependency.UpdateFilePos(pos);
            }
            if (Comment != null)
            {
                pos = Comment.UpdateFilePos(pos);
            }
            if (LongSignalName != null)
            {
                pos = LongSignalName.UpdateFilePos(pos);
            }
            if (DisplayName != null)
            {
                pos = DisplayName.UpdateFilePos(pos);
            }
            return pos;
        }

        /// <summary>
        /// Export data
        /// </summary>
        /// <returns>byte array</returns>
        public override byte[] GetBytes()
        {
            byte[] data_byte = new byte[BlockSize];
            Array.Clear(data_byte, 0, data_byte.Length);
            Encoding.ASCII.GetBytes(BlockType, 0, 2, data_byte, 0);
            Array.Copy(BitConverter.GetBytes(BlockSize), 0, data_byte, 2, 2);
            // Absent links stay zero, which Parse treats as no block.
            if (Next != null)
            {
                Array.Copy(BitConverter.GetBytes(Next.FilePos), 0, data_byte, 4, 4);
            }
            if (Conversion != null)
            {
                Array.Copy(BitConverter.GetBytes(Conversion.FilePos), 0, data_byte, 8, 4);
            }
            if (SrcDependingExt != null)
            {
                Array.Copy(BitConverter.GetBytes(SrcDependingExt.FilePos), 0, data_byte, 12, 4);
            }
            if (Dependency != null)
            {
                Array.Copy(BitConverter.GetBytes(Dependency.FilePos), 0, data_byte, 16, 4);
            }
            if (Comment != null)
            {
                Array.Copy(BitConverter.GetBytes(Comment.FilePos), 0, data_byte, 20, 4);
            }

            Array.Copy(BitConverter.GetBytes(ChannelType), 0, data_byte, 24, 2);
            // Name and description keep a terminating zero inside their 32 and 128 byte fields
            if (SignalName != null)
                Encoding.ASCII.GetBytes(SignalName, 0, Math.Min(SignalName.Length, 31), data_byte, 26);
            if (SignalDesc != null)
                Encoding.ASCII.GetBytes(SignalDesc, 0, Math.Min(SignalDesc.Length, 127), data_byte, 58);
            // These fields follow the 32-byte name at 26 and the 128-byte description at 58.
            Array.Copy(BitConverter.GetBytes(StartOffsetInBit), 0, data_byte,        186, 2);
            Array.Copy(BitConverter.GetBytes(NumberOfBits), 0, data_byte, 188, 2);
            Array.Copy(BitConverter.GetBytes((UInt16)SignalDataType), 0, data_byte, 190, 2);
            Array.Copy(BitConverter.GetBytes(ValueRangeValid), 0, data_byte, 192, 2);
            Array.Copy(BitConverter.GetBytes(MinValue), 0, data_byte, 194, 8);
            Array.Copy(BitConverter.GetBytes(MaxValue), 0, data_byte, 202, 8);
            Array.Copy(BitConverter.GetBytes(SampleRate), 0, data_byte, 210, 8);

            // The long-name and display-name links sit after the sample rate, at 218 and 222.
            if (LongSignalName != null)
            {
                Array.Copy(BitConverter.GetBytes(LongSignalName.FilePos), 0, data_byte, 218, 4);
            }
            if (DisplayName != null)
            {
                Array.Copy(BitConverter.GetBytes(DisplayName.FilePos), 0, data_byte, 222, 4);
            }
            Array.Copy(BitConverter.GetBytes(AddtionalByteOffset), 0, data_byte, 226, 2);

            return data_byte;
        }

        /// <summary>
        /// CN block parser
        /// </summary>
        /// <param name="pos">block offset</param>
        /// <param name="fs">MemoryMappedViewAccessor of the MDF/MDFG file</param>
        /// <param name="progress">progress update delegate function</param>
        /// <returns>block data, or null if failed</returns>
        public override byte[] Parse(UInt32 pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            byte[] buffer = base.Parse(pos, fs, progress);
            if (buffer != null)
            {
                // A sub-block is kept only if its Parse returns data. Otherwise the reference
                // stays null and GetBytes writes a zero link for it.
                UInt32 sub_block_pos = BitConverter.ToUInt32(buffer, 8);
                if ( sub_block_pos != 0)
                {
                    CCBlock cc = new CCBlock();
                    if (cc.Parse(sub_block_pos, fs, progress) != null)
                    {
                        Conversion = cc;
                    }
                }

                sub_block_pos = BitConverter.ToUInt32(buffer, 12);
                if (sub_block_pos != 0)
                {
                    CEBlock ce = new CEBlock();
                    if (ce.Parse(sub_block_pos, fs, progress) != null)
                    {
                        SrcDependingExt = ce;
                    }
                }
                sub_block_pos = BitConverter.ToUInt32(buffer, 16);
                if (sub_block_pos != 0)
                {
                    CDBlock cd = new CDBlock();
                    if (cd.Parse(sub_block_pos, fs, progress) != null)
                    {
                        Dependency = cd;
                    }
                }

                sub_block_pos = BitConverter.ToUInt32(buffer, 20);
                if (sub_block_pos != 0)
                {
                    TXBlock tx = new TXBlock();
                    if (tx.Parse(sub_block_pos, fs, progress) != null)
                    {
                        Comment = tx;
                    }
                }

                ChannelType = BitConverter.ToUInt16(buffer, 24);
                // Trailing zero padding is trimmed from the fixed 32- and 128-byte fields.
                // GetBytes pads them with zeros again.
                SignalName = Encoding.ASCII.GetString(buffer, 26, 32).TrimEnd('\0');
                SignalDesc = Encoding.ASCII.GetString(buffer, 58, 128).TrimEnd('\0');
                StartOffsetInBit = BitConverter.ToUInt16(buffer, 186);
                NumberOfBits = BitConverter.ToUInt16(buffer, 188);
                // A code missing from SignalDataTypeT is kept as a raw enum value.
                SignalDataType = (SignalDataTypeT)BitConverter.ToUInt16(buffer, 190);
                ValueRangeValid = BitConverter.ToUInt16(buffer, 192);
                MinValue = BitConverter.ToDouble(buffer, 194);
                MaxValue = BitConverter.ToDouble(buffer, 202);
                SampleRate = BitConverter.ToDouble(buffer, 210);

                sub_block_pos = BitConverter.ToUInt32(buffer, 218);
                if (sub_block_pos != 0)
                {
                    TXBlock tx = new TXBlock();
                    if (tx.Parse(sub_block_pos, fs, progress) != null)
                    {
                        LongSignalName = tx;
                    }
                }

                sub_block_pos = BitConverter.ToUInt32(buffer, 222);
                if (sub_block_pos != 0)
                {
                    TXBlock tx = new TXBlock();
                    if (tx.Parse(sub_block_pos, fs, progress) != null)
                    {
                        DisplayName = tx;
                    }
                }

                AddtionalByteOffset = BitConverter.ToUInt16(buffer, 226);

                // The next CN is parsed last and recursively, which CGBlock.Parse relies on to
                // collect the whole chain from the first channel. A failed next block ends the
                // chain here.
                UInt32 link_pos = BitConverter.ToUInt32(buffer, 4);
                if (link_pos > 0)
                {
                    Next = new CNBlock();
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
