/*
 * Stores a conversion block (physical range, unit, conversion type and a parameter payload) and
 * converts it to and from a byte layout. The second constructor packs the caller's parameters into
 * ConvData and grows BlockSize by the payload length. If the parameters do not suit the type, it
 * falls back to an identity conversion with no payload. GetBytes writes a 46-byte fixed part at
 * fixed offsets followed by ConvData, and Parse reads the same offsets back. For GetBytes to fit
 * the payload, BlockSize must be at least 46 plus ConvData's length.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace DalnoBex.StdLib
{
    /// <summary>
    /// Conversion Block class
    /// </summary>
    [Serializable]
    public class CCBlock : MDFBlock
    {
        /// <summary>
        /// Conversion type
        /// </summary>
        public enum ConvsionType : UInt16
        {
            LINEAR = 0
            , TAB_INTERPOLATION = 1
            , TAB = 2
            , POLYNOMIAL = 6
            , EXPONENTIAL = 7
            , LOGARITHMIC = 8
            , RATIONAL = 9
            , TEXT_FORMULA = 10
            , COMPU_VTAB = 11
            , COMPU_VTAB_RANGE = 12
            , DATE = 132
            , TIME = 133
            , IDENTICAL = 0xFFFF
        };

        /// <summary>
        /// Do the physical values fulfil the condition: Min <= value <= Max ?
        /// </summary>
        public UInt16 PhyValueRangeValid;

        /// <summary>
        /// Minimum phsyical value
        /// </summary>
        public double MinPhyValue;

        /// <summary>
        /// Maximum physical value
        /// </summary>
        public double MaxPhyValue;

        /// <summary>
        /// Physical unit
        /// </summary>
        public string Unit;

        /// <summary>
        /// Conversion type
        /// </summary>
        public ConvsionType ConvType;

        /// <summary>
        /// Size information
        /// </summary>
        public UInt16 SizeInfo;

        /// <summary>
        /// Conversion data following the fixed part of the block
        /// </summary>
        public byte[] ConvData;

        /// <summary>
        /// Constructor
        /// </summary>
        public CCBlock()
        {
            BlockType = "CC";
            // 46 bytes is the fixed part as GetBytes lays it out: tag, size, range flag, two
            // doubles, a 20-byte unit, conversion type and size info, ending at offset 46.
            BlockSize = 46;
            PhyValueRangeValid = 0;
            MinPhyValue = 0;
            MaxPhyValue = 0;
            Unit = "";
            ConvType = ConvsionType.IDENTICAL;
            ConvData = null;
            SizeInfo = 0;
        }

        /// <summary>
        /// Constructor #2
        /// </summary>
        /// <param name="type">conversion type</param>
        /// <param name="param">extended params defined by <paramref name="type"/></param>
        /// <param name="unit">physical unit</param>
        public CCBlock(ConvsionType type, object param, string unit)
        {
            BlockType = "CC";
            BlockSize = 46;
            PhyValueRangeValid = 0;
            MinPhyValue = 0;
            MaxPhyValue = 0;
            Unit = unit;
            ConvType = type;
            ConvData = null;

            // Any case whose parameter checks fail leaves this false, and so do IDENTICAL and
            // unknown types, so the block at the end resets to the bare 46-byte form and clears
            // the unit passed in.
            bool param_ok = false;
            switch (type)
            {
                case ConvsionType.LINEAR:
                    {
                        // A param that is not a double[] makes this cast throw, while a null param
                        // casts to null and fails the check below.
                        double[] p = (double[])param;
                        // Linear takes exactly two doubles, stored as two 8-byte values, so 16
                        // bytes are added.
                        if (p != null && p.Length == 2)
                        {
                            param_ok = true;
                            SizeInfo = 2;
                            BlockSize += 16;
                            ConvData = new byte[16];

                            Array.Copy(BitConverter.GetBytes(p[0]), 0, ConvData, 0, 8);
                            Array.Copy(BitConverter.GetBytes(p[1]), 0, ConvData, 8, 8);
                        }
                    }
                    break;

                case ConvsionType.TAB_INTERPOLATION:
                case ConvsionType.TAB:
                    {
                        double[] p = (double[])param;
                        // The table needs an even count of at least two, read as pairs; for
                        // example, 6 values give SizeInfo 3 and a 48-byte payload.
                        if (p != null && p.Length > 1 && (p.Length% 2 == 0))
                        {
                            param_ok = true;
                            SizeInfo = (UInt16)(p.Length / 2);
                            BlockSize += (UInt16)(SizeInfo * 16);
                            ConvData = new byte[SizeInfo*16];
                            for (int i = 0; i < SizeInfo; i++)
                            {
                                // Pair i is written at 16*i and 16*i+8, so pair 1 lands at bytes
                                // 16 and 24.
                                Array.Copy(BitConverter.GetBytes(p[2*i]), 0, ConvData, 16*i, 8);
                                Array.Copy(BitConverter.GetBytes(p[2*i+1]), 0, ConvData, 16*i+8, 8);
                            }
                        }
                    }
                    break;

                case ConvsionType.POLYNOMIAL:
                case ConvsionType.RATIONAL:
                    {
                        double[] p = (double[])param;
                        // Polynomial and rational both take exactly six coefficients, stored in
                        // order as 48 bytes.
                        if (p != null && p.Length == 6)
                        {
                            param_ok = true;
                            SizeInfo = 6;
                            BlockSize += 48;
                            ConvData = new byte[48];

                            Array.Copy(BitConverter.GetBytes(p[0]), 0, ConvData, 0, 8);
                            Array.Copy(BitConverter.GetBytes(p[1]), 0, ConvData, 8, 8);
                            Array.Copy(BitConverter.GetBytes(p[2]), 0, ConvData, 16, 8);
                            Array.Copy(BitConverter.GetBytes(p[3]), 0, ConvData, 24, 8);
                            Array.Copy(BitConverter.GetBytes(p[4]), 0, ConvData, 32, 8);
                            Array.Copy(BitConverter.GetBytes(p[5]), 0, ConvData, 40, 8);
                        }
                    }
                    break;

                case ConvsionType.EXPONENTIAL:
                case ConvsionType.LOGARITHMIC:
                    {
                        double[] p = (double[])param;
                        // Exponential and logarithmic both take exactly seven coefficients, stored
                        // in order as 56 bytes.
                        if (p != null && p.Length == 7)
                        {
                            param_ok = true;
                            SizeInfo = 7;
                            BlockSize += 56;
                            ConvData = new byte[56];

                            Array.Copy(BitConverter.GetBytes(p[0]), 0, ConvData, 0, 8);
                            Array.Copy(BitConverter.GetBytes(p[1]), 0, ConvData, 8, 8);
                            Array.Copy(BitConverter.GetBytes(p[2]), 0, ConvData, 16, 8);
                            Array.Copy(BitConverter.GetBytes(p[3]), 0, ConvData, 24, 8);
                            Array.Copy(BitConverter.GetBytes(p[4]), 0, ConvData, 32, 8);
                            Array.Copy(BitConverter.GetBytes(p[5]), 0, ConvData, 40, 8);
                            Array.Copy(BitConverter.GetBytes(p[6]), 0, ConvData, 48, 8);
                        }
                    }
                    break;

                case ConvsionType.TEXT_FORMULA:
                    {
                        string p = (string)param;
                        if (p != null)
                        {
                            param_ok = true;
                            // ASCII encoding turns non-ASCII characters into '?'. SizeInfo counts
                            // only the text bytes, and one extra zero byte ends the payload, so
                            // "x*2" gives SizeInfo 3 and 4 payload bytes.
                            byte[] p_array = Encoding.ASCII.GetBytes(p);
                            SizeInfo = (UInt16)p_array.Length;
                            BlockSize += (UInt16)(SizeInfo + 1);
                            ConvData = new byte[SizeInfo+ 1];
                            Array.Clear(ConvData, 0, ConvData.Length);
                            Array.Copy(p_array, ConvData, p_array.Length);
                        }
                    }
                    break;

                case ConvsionType.COMPU_VTAB:
                    {
                        // Each entry becomes 40 bytes via CompuTabItem.GetBytes. An empty array
                        // leaves param_ok false and yields an identity block.
                        CompuTabItem[] p = (CompuTabItem[])param;
                        if (p != null && p.Length > 0)
                        {
                            param_ok = true;
                            // A null entry or a null Text throws inside this try; the exception is
                            // traced and the block reverts to identity through the check below.
                            try
                            {
                                SizeInfo = (UInt16)p.Length;
                                BlockSize += (UInt16)(40 * SizeInfo);
                                ConvData = new byte[40 * SizeInfo];
                                for (int i = 0; i < SizeInfo; i++)
                                {
                                    Array.Copy(p[i].GetBytes(), 0, ConvData, i * 40, 40);
                                }
                            }
                            catch (Exception ex)
                            {
                                param_ok = false;
                                Trace.Write(ex.ToString());
                            }
                        }
                    }
                    break;

                case ConvsionType.IDENTICAL:
                // Types with no case of their own, such as COMPU_VTAB_RANGE, DATE and TIME, end up
                // as IDENTICAL with no payload.
                default:
                    {
                        ConvType = ConvsionType.IDENTICAL;
                        ConvData = null;
                    }
                    break;
            }
            // The reset happens after the switch so that every failing path ends in one consistent
            // state: identity type, no payload, size 46 and size info 0.
            if (!param_ok)
            {
                ConvType = ConvsionType.IDENTICAL;
                ConvData = null;
                BlockSize = 46;
                Unit = "";
                SizeInfo = 0;
            }
        }

        /// <summary>
        /// Conversion item used in the text table
        /// </summary>
        public class CompuTabItem
        {
            /// <summary>
            /// Reference value
            /// </summary>
            public double Value;

            /// <summary>
            /// Text for this item
            /// </summary>
            public string Text;

            /// <summary>
            /// Consturctor
            /// </summary>
            /// <param name="value">reference value</param>
            /// <param name="text">text</param>
            public CompuTabItem(double value, string text)
            {
                Value = value;
                Text = text;
            }

            /// <summary>
            /// Convert parameters into a byte buffer
            /// </summary>
            /// <returns>byte buffer</returns>
            public byte[] GetBytes()
            {
                // The layout is the value at offset 0 and text from offset 8. Text is capped at 31
                // bytes so the zeroed 32-byte text field (bytes 8 to 39) always ends in a zero
                // byte.
                byte[] buffer = new byte[40];
                byte[] text_bytes = Encoding.ASCII.GetBytes(Text);
                Array.Clear(buffer, 0, 40);
                Array.Copy(BitConverter.GetBytes(Value), 0, buffer, 0, 8);
                Array.Copy(text_bytes, 0, buffer, 8, text_bytes.Length > 31 ? 31 : text_bytes.Length);
                return buffer;
            }
        }

        /// <summary>
        /// Byte array generation
        /// </summary>
        /// <returns>byte array</returns>
        public override byte[] GetBytes()
        {
            byte[] data_byte = new byte[BlockSize];
            Array.Clear(data_byte, 0, data_byte.Length);
            // The block type must have at least two characters, or this encoding call throws.
            Encoding.ASCII.GetBytes(BlockType, 0, 2, data_byte, 0);
            Array.Copy(BitConverter.GetBytes(BlockSize), 0, data_byte, 2, 2);

            Array.Copy(BitConverter.GetBytes(PhyValueRangeValid), 0, data_byte, 4, 2);
            Array.Copy(BitConverter.GetBytes(MinPhyValue), 0, data_byte, 6, 8);
            Array.Copy(BitConverter.GetBytes(MaxPhyValue), 0, data_byte, 14, 8);
            if (Unit != null)
            {
                // The unit is cut to 19 characters, so its 20-byte field at offsets 22 to 41 keeps
                // at least one trailing zero.
                Encoding.ASCII.GetBytes(Unit, 0, Math.Min(Unit.Length, 19), data_byte, 22);
            }
            else
            {
                // A null unit is replaced with an empty string on the object itself, so GetBytes
                // changes Unit as a side effect.
                Unit = "";
                Encoding.ASCII.GetBytes(Unit, 0, Unit.Length, data_byte, 22);
            }
            // The type is written as its raw 16-bit value, so IDENTICAL is written as 0xFFFF.
            Array.Copy(BitConverter.GetBytes((UInt16)ConvType), 0, data_byte, 42, 2);
            Array.Copy(BitConverter.GetBytes(SizeInfo), 0, data_byte, 44, 2);

            // The payload starts right after the fixed part. This copy throws if BlockSize is
            // smaller than 46 plus ConvData.Length.
            if (ConvData != null && ConvData.Length > 0)
            {
                Array.Copy(ConvData, 0, data_byte, 46, ConvData.Length);
            }
            return data_byte;
        }

        /// <summary>
        /// Parser
        /// </summary>
        /// <param name="pos">parsing position: offset from the beginning of the filestream</param>
        /// <param name="fs">MemoryMappedViewAccessor of the MDF file</param>
        /// <returns>block data, or null if parsing fails</returns>
        public override byte[] Parse(UInt32 pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
        {
            // Fields are filled only when the base parser returns a buffer; a null buffer is
            // passed back unchanged, which callers such as CNBlock treat as failure.
            byte[] buffer = base.Parse(pos, fs, progress);
            if (buffer != null)
            {
                PhyValueRangeValid = BitConverter.ToUInt16(buffer, 4);
                MinPhyValue = BitConverter.ToDouble(buffer, 6);
                MaxPhyValue = BitConverter.ToDouble(buffer, 14);
                // No trimming is applied here, so a unit "V" reads back as "V" followed by 19 zero
                // characters.
                Unit = Encoding.ASCII.GetString(buffer, 22, 20);
                // Unknown stored values are cast as they are, so ConvType may hold a number with
                // no named member.
                ConvType = (ConvsionType)BitConverter.ToUInt16(buffer, 42);
                SizeInfo = BitConverter.ToUInt16(buffer, 44);

                // The payload length comes from BlockSize, not SizeInfo: a 62-byte linear block
                // yields a 16-byte ConvData, and a 46-byte block yields none.
                if (BlockSize > 46)
                {
                    ConvData = new byte[BlockSize - 46];
                    Array.Copy(buffer, 46, ConvData, 0, ConvData.Length);
                }
                else
                {
                    ConvData = null;
                }
            }
            return buffer;
        }
    }
}
