/*
 * Describes one signal of a message payload and decodes it from raw bytes. GetRawValue finds the
 * signal's bits from StartBit and ByteOrder, copies them least significant byte first into an
 * 8-byte buffer, masks and sign-extends them, and converts them with BitConverter; GetPhyValue
 * then scales that value by Factor and Offset. The ValueType setter ties the type to SignalSize
 * and the value table, which AddValueTableItem fills only for integer types. The Mdf properties
 * turn byte order and type into numeric codes and CNBlock.SignalDataTypeT values.
 */
using System;
using System.Collections.Generic;

namespace DalnoBex.StdLib
{
    [Serializable]
    public class DbcSignal
    {
        /// <summary>
        /// The numeric values equal the digit after @ in an SG_ line, which DbcParser casts
        /// directly.
        /// </summary>
        public enum ByteOrderT
        {
            BIG_ENDIAN = 0,
            LITTLE_ENDIAN = 1
        }
        /// <summary>
        /// These numbers are internal; DbcParser maps the SIG_VALTYPE_ codes 1 and 2 onto the float
        /// types by hand.
        /// </summary>
        public enum ValueTypeT
        {
            UNSIGNED_INT = 0,
            SIGNED_INT = 1,
            IEEE_FLOAT = 2,
            IEEE_DOUBLE = 3
        }
        public string Name;
        public int Multiplexer;
        /// <summary>
        /// True for a multiplexed signal (mN), whose index Multiplexer holds, also for m0
        /// </summary>
        public bool IsMultiplexed;
        /// <summary>
        /// Bit number counted as byte * 8 + bit within the byte; GetRawValue reads it as the lowest
        /// bit for LITTLE_ENDIAN and as the most significant bit for BIG_ENDIAN.
        /// </summary>
        public uint StartBit;
        public uint SignalSize;
        public ByteOrderT ByteOrder;
        private ValueTypeT _ValueType;
        public double Factor;
        public double Offset;
        public double Min;
        public double Max;
        public string Unit;
        public string Comment;
        public List<string> Receivers;
        private Dictionary<long, string> _ValueTable;
        public DbcMessage Message;

        /// <summary>
        /// Little-endian start bits pass through unchanged. For big-endian, the byte of StartBit is
        /// kept and the bit within it becomes ((7 - byte) * 8 + bit + 1 - SignalSize) % 8. Example:
        /// StartBit 13, size 4 gives byte 1 and (48 + 5 + 1 - 4) % 8 = 2, so the result is 10, the
        /// lowest of bits 13 to 10.
        /// </summary>
        public uint MdfBitPosition
        {
            get
            {
                uint ret = StartBit;
                if (ByteOrder == ByteOrderT.BIG_ENDIAN)
                {
                    ret = (ret & 0xFFFFFFF8) + (((7 - (ret >> 3)) * 8 + (ret % 8) + 1 - SignalSize) % 8);
                }
                return ret;
            }
        }

        /// <summary>
        /// Big-endian codes are the little-endian ones plus 9: unsigned 0/9, signed 1/10, float
        /// 2/11, double 3/12.
        /// </summary>
        public uint MdfDataType
        {
            get
            {
                uint ret;
                switch (ValueType)
                {
                    case ValueTypeT.IEEE_DOUBLE:
                        if (ByteOrder == ByteOrderT.BIG_ENDIAN)
                        {
                            ret = 12;
                        }
                        else
                        {
                            ret = 3;
                        }
                        break;
                    case ValueTypeT.IEEE_FLOAT:
                        if (ByteOrder == ByteOrderT.BIG_ENDIAN)
                        {
                            ret = 11;
                        }
                        else
                        {
                            ret = 2;
                        }
                        break;
                    case ValueTypeT.SIGNED_INT:
                        if (ByteOrder == ByteOrderT.BIG_ENDIAN)
                        {
                            ret = 10;
                        }
                        else
                        {
                            ret = 1;
                        }
                        break;
                    case ValueTypeT.UNSIGNED_INT:
                    default:
                        if (ByteOrder == ByteOrderT.BIG_ENDIAN)
                        {
                            ret = 9;
                        }
                        else
                        {
                            ret = 0;
                        }
                        break;
                }
                return ret;
            }
        }

        public ValueTypeT ValueType
        {
            get
            {
                return _ValueType;
            }
            // Float and double fix SignalSize at 32 and 64 bits and empty the value table, which
            // holds only integer codes; a value outside the enum stores UNSIGNED_INT. Setting the
            // type after SignalSize overrides the size.
            set
            {
                switch (value)
                {
                    case ValueTypeT.UNSIGNED_INT:
                        _ValueType = ValueTypeT.UNSIGNED_INT;
                        break;
                    case ValueTypeT.SIGNED_INT:
                        _ValueType = ValueTypeT.SIGNED_INT;
                        break;
                    case ValueTypeT.IEEE_FLOAT:
                        _ValueType = ValueTypeT.IEEE_FLOAT;
                        SignalSize = 32;
                        _ValueTable.Clear();
                        break;
                    case ValueTypeT.IEEE_DOUBLE:
                        _ValueType = ValueTypeT.IEEE_DOUBLE;
                        SignalSize = 64;
                        _ValueTable.Clear();
                        break;
                    default:
                        _ValueType = ValueTypeT.UNSIGNED_INT;
                        break;
                }
            }
        }

        /// <summary>
        /// Same mapping as MdfDataType, but to CNBlock.SignalDataTypeT values, using the MOTOROLA
        /// variants for BIG_ENDIAN.
        /// </summary>
        public CNBlock.SignalDataTypeT MdfSigType
        {
            get
            {
                CNBlock.SignalDataTypeT ret = CNBlock.SignalDataTypeT.UINT;
                if (ByteOrder == ByteOrderT.BIG_ENDIAN)
                {
                    switch (ValueType)
                    {
                        case ValueTypeT.UNSIGNED_INT:
                            ret = CNBlock.SignalDataTypeT.UINT_MOTOROLA;
                            break;
                        case ValueTypeT.SIGNED_INT:
                            ret = CNBlock.SignalDataTypeT.SINT_MOTOROLA;
                            break;
                        case ValueTypeT.IEEE_FLOAT:
                            ret = CNBlock.SignalDataTypeT.FLOAT_MOTOROLA;
                            break;
                        case ValueTypeT.IEEE_DOUBLE:
                            ret = CNBlock.SignalDataTypeT.DOUBLE_MOTOROLA;
                            break;
                    }
                }
                else // DbcSignal.ByteOrderT.LITTLE_ENDIAN
                {
                    switch (ValueType)
                    {
                        case ValueTypeT.UNSIGNED_INT:
                            ret = CNBlock.SignalDataTypeT.UINT;
                            break;
                        case ValueTypeT.SIGNED_INT:
                            ret = CNBlock.SignalDataTypeT.SINT;
                            break;
                        case ValueTypeT.IEEE_FLOAT:
                            ret = CNBlock.SignalDataTypeT.FLOAT;
                            break;
                        case ValueTypeT.IEEE_DOUBLE:
                            ret = CNBlock.SignalDataTypeT.DOUBLE;
                            break;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// The backing field is assigned directly, so the setter's changes to size and table do not
        /// run here.
        /// </summary>
        public DbcSignal()
        {
            Name = "";
            Multiplexer = 0;
            IsMultiplexed = false;
            StartBit = 0;
            SignalSize = 0;
            ByteOrder = ByteOrderT.LITTLE_ENDIAN;
            _ValueType = ValueTypeT.UNSIGNED_INT;
            Factor = 1.0;
            Offset = 0.0;
            Min = 0.0;
            Max = 0.0;
            Unit = "";
            Receivers = new List<string>();
            Comment = "";
            _ValueTable = new Dictionary<long, string>();
            Message = null;
        }

        /// <summary>
        /// Returns false and leaves the table unchanged for a float or double signal or for a code
        /// already present, so the first label for a code wins.
        /// </summary>
        public bool AddValueTableItem(long val, string str)
        {
            bool ret = false;
            if ((_ValueType == ValueTypeT.SIGNED_INT) || (_ValueType == ValueTypeT.UNSIGNED_INT))
            {
                if (!_ValueTable.ContainsKey(val))
                {
                    _ValueTable.Add(val, str);
                    ret = true;
                }
            }
            return ret;
        }

        public string ValueTableItem(long val)
        {
            string ret = null;
            if (_ValueTable.ContainsKey(val))
            {
                ret = _ValueTable[val];
            }
            return ret;
        }

        /// <summary>
        /// Reverse lookup: returns the first entry, in dictionary enumeration order, whose label
        /// compares equal under the culture-sensitive string.CompareTo, or 0 when none does.
        /// </summary>
        public long ValueTableItem(string str)
        {
            long ret = 0;
            foreach (KeyValuePair<long,string> kvp in _ValueTable)
            {
                if (kvp.Value.CompareTo(str)==0)
                {
                    ret = kvp.Key;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the live dictionary, so entries added through it skip AddValueTableItem's type
        /// check.
        /// </summary>
        public Dictionary<long, string> ValueTable
        {
            get
            {
                return _ValueTable;
            }
        }

        /// <summary>
        /// Computes raw * Factor + Offset; for example, unsigned raw 200 with factor 0.5 and offset
        /// -40 gives 60. Returns 0 when GetRawValue yields null.
        /// </summary>
        public double GetPhyValue(byte[] data, uint byte_offset = 0)
        {
            double ret = 0;
            object data_value = GetRawValue(data, byte_offset);
            if (data_value != null)
            {
                switch (ValueType)
                {
                    case ValueTypeT.IEEE_DOUBLE:
                        ret = (double)data_value * Factor + Offset;
                        break;
                    case ValueTypeT.IEEE_FLOAT:
                        ret = (float)data_value * Factor + Offset;
                        break;
                    case ValueTypeT.UNSIGNED_INT:
                        ret = (UInt64)data_value * Factor + Offset;
                        break;
                    case ValueTypeT.SIGNED_INT:
                        ret = (Int64)data_value * Factor + Offset;
                        break;
                }
            }
            return ret;
        }

        public object GetRawValue(byte[] data, uint byte_offset = 0)
        {
            // byte_offset shifts the signal by whole bytes; index and bit_pos locate StartBit, so
            // StartBit 12 gives byte 1, bit 4.
            int index = (int)((byte_offset * 8 + StartBit) / 8);
            int bit_pos = (int)((byte_offset * 8 + StartBit) % 8);
            object ret = null;
            // Null data or a size over 64 bits gives null, and so does a float type whose size is
            // not 32 or 64.
            if (data != null && (SignalSize <= 64))
            {
                byte[] mask = new byte[8] { 1, 3, 7, 15, 31, 63, 127, 255 };
                // Holds the value least significant byte first, the layout BitConverter reads on a
                // little-endian machine.
                byte[] data_bytes = new byte[8];
                if (ByteOrder == ByteOrderT.LITTLE_ENDIAN)
                {
                    // Example: StartBit 12, size 8, data[1] 0xAB, data[2] 0xCD gives (0xAB >> 4) |
                    // (0xCD << 4), which cast to byte is 0xDA.
                    for (int i = 0; i < SignalSize; i += 8)
                    {
                        // Each output byte joins the upper bits of one input byte with the lower
                        // bits of the next; the next byte is read only when it lies inside data.
                        data_bytes[i / 8] = (byte)((data[index + i / 8] >> bit_pos) | ((index + i / 8 + 1 < data.Length) ? (data[index + i / 8 + 1] << (8 - bit_pos)) : 0));
                    }
                }
                else
                {
                    // Turns the most significant big-endian bit into the position of the lowest
                    // one, counting from bit 7 down within each byte across rising bytes. StartBit
                    // 13, size 4 gives newIndex 8 + 7 - 5 + 3 = 13, so index 1 and bit_pos 7 - 5 =
                    // 2, covering bits 13 to 10.
                    int newIndex = (int)(8 * index + 7 - bit_pos + SignalSize - 1);
                    index = newIndex / 8;
                    bit_pos = 7 - (newIndex % 8);
                    // Walks toward lower byte indices, because more significant big-endian bytes
                    // sit earlier in data; the earlier byte is merged only when it exists.
                    for (int i = 0; i < SignalSize; i += 8)
                    {
                        data_bytes[i / 8] = (byte)((data[index - i / 8] >> bit_pos) | ((index - i / 8 - 1 >= 0) ? (data[index - i / 8 - 1] << (8 - bit_pos)) : 0));
                    }
                }
                // Clears the bits above SignalSize in the top byte; size 4 uses mask[3] = 15.
                data_bytes[(SignalSize - 1) / 8] &= mask[(SignalSize - 1) % 8];
                // For types other than unsigned, a set top bit turns the rest of that byte and all
                // higher bytes into ones: size 4 with bits 1110 gives 0xFE followed by 0xFF bytes,
                // which ToInt64 reads as -2. For 32- and 64-bit floats the mask is 255, so no byte
                // the converter reads changes.
                if (((data_bytes[(SignalSize - 1) / 8] & (1 << ((int)((SignalSize - 1) % 8)))) != 0) && (ValueType != ValueTypeT.UNSIGNED_INT))
                {
                    data_bytes[(SignalSize - 1) / 8] |= (byte)~(mask[(SignalSize - 1) % 8]);
                    for (int i = (int)((SignalSize - 1) / 8) + 1; i < data_bytes.Length; i++)
                    {
                        data_bytes[i] = 0xFF;
                    }
                }
                switch (ValueType)
                {
                    case ValueTypeT.UNSIGNED_INT:
                        ret = BitConverter.ToUInt64(data_bytes,0);
                        break;
                    case ValueTypeT.SIGNED_INT:
                        ret = BitConverter.ToInt64(data_bytes,0);
                        break;
                    case ValueTypeT.IEEE_FLOAT:
                        if (SignalSize == 32)
                        {
                            ret = BitConverter.ToSingle(data_bytes,0);
                        }
                        break;
                    case ValueTypeT.IEEE_DOUBLE:
                        if (SignalSize == 64)
                        {
                            ret = BitConverter.ToDouble(data_bytes,0);
                        }
                        break;
                }
            }
            return ret;
        }

    }
}
