using System;
using System.Xml.Serialization;

namespace DalnoBex.StdLib
{
	/// <summary>
	/// Values are single bits, so token types can be combined into a mask of accepted types.
	/// </summary>
	public enum TokenType : UInt16
	{
		BEGIN    = 0x0001,
		END      = 0x0002,
		KEYWORD  = 0x0004,
		ENUM     = 0x0008,
		IDENT    = 0x0010,
		INT      = 0x0020,
		HEX      = 0x0040,
		FLOAT    = 0x0080,
		STRING   = 0x0100,
		UNKNOWN  = KEYWORD | ENUM,
	}


	#region A2L Enumerations

	/// <summary>
	/// Global enumerated types.
	/// 
	/// 枚举名称必须和A2L中定义的名称保持一致，否则序列化和转型会出错。
	/// Enumeration name must equal with the name define in A2L file，otherwise the serialization and cast will fail.
	/// 
	/// 枚举成员数值到A2L关键字的转换方法下：
	/// Method from Content to Key word in A2L list under:
	/// 
	/// https://de.mathworks.com/help/a2l/language_elements_alphabetical.html
	/// 
	/// 整理方法：
	/// 科学计数法转十进制、十六进制转十进制
	/// 十进制升序排序
	/// </summary>

	/// <summary>
	/// The ADDR_TYPE parameter specifies the address alignment.
	/// It is obsolete at specification version 1.3.
	/// </summary>
	[Serializable]
	public enum Asap2AddrType : byte
	{
		/// <summary>
		/// Members take implicit values from 0 upward in the order listed, so inserting or
		/// reordering members changes the stored numbers.
		/// </summary>
		PBYTE,
		PWORD,
		PLONG,
		DIRECT
	}

	/// <summary>
	/// The AXIS_TYPE parameter defines the type of the axis process,
	/// whether it refers to a curve axis, common axis or a fixed axis.
	/// </summary>
	[Serializable]
	public enum Asap2AxisType : byte
	{
		CURVE_AXIS,
		COM_AXIS,
		FIX_AXIS,
		RES_AXIS,
		STD_AXIS
	}

	/// <summary>
	/// BYTE_ORDER and its parameters
	/// specify the byte ordering (Motorola or Intel).
	/// </summary>
	[Serializable]
	public enum Asap2ByteOrder : byte
	{
		/// <summary>
		/// ByteOrder Type BYTEORDER_MSB_LAST可能不是标准定义
		/// </summary>
		LITTLE_ENDIAN = 0x00,
		/// <summary>
		/// Several spellings share the values 0 and 1, so any name in the file maps to one of two
		/// numbers. Converting a value back to a name gives only one of its aliases.
		/// </summary>
		BIG_ENDIAN = 0x01,
		MSB_LAST = 0x00,
		MSB_FIRST = 0x01,
		/// <summary>
		/// user
		/// </summary>
		BYTEORDER_MSB_LAST = 0x00,
		/// <summary>
		/// MSB_FIRST and LSB_LAST are both 1, and MSB_LAST and LSB_FIRST are both 0.
		/// </summary>
		BYTEORDER_MSB_FIRST = 0x01,
		BYTEORDER_LSB_FIRST = 0x00,
		BYTEORDER_LSB_LAST = 0x01,
		BYTE_ORDER_MSB_LAST = 0x00,
		BYTE_ORDER_MSB_FIRST = 0x01,
		BYTE_ORDER_LSB_FIRST = 0x00,
		BYTE_ORDER_LSB_LAST = 0x01,
		MOTOROLA = 0x01,
		INTEL = 0x00
	}

	/// <summary>
	/// Conversion method
	/// </summary>
	[Serializable]
	public enum Asap2ConvertionType : byte
	{
		/// <summary>
		/// 1:1 Displayed values are unchanged values transmitted by the control unit.
		/// </summary>
		IDENTICAL,

		/// <summary>
		/// It is possible to define e.g., hexadecimal, binary, error code.
		/// </summary>
		FORM,

		/// <summary>
		/// One level linear function
		/// </summary>
		LINEAR,

		/// <summary>
		/// General rational function
		/// </summary>
		RAT_FUNC,

		/// <summary>
		/// Interpolation table from integer to a main value
		/// </summary>
		TAB_INTP,

		/// <summary>
		/// Assignment table form integer to main value
		/// </summary>
		TAB_NOINTP,

		/// <summary>
		/// Assignment table integer to text value
		/// </summary>
		TAB_VERB,

		/// <summary>
		/// 兼容无效。
		/// </summary>
		NO_COMPU_METHOD = 0x00
	}

	/// <summary>
	/// SIZE_ defines the size (in bytes) of a data element containing an address or a value
	/// </summary>
	[Serializable]
	public enum Asap2DataSize : byte
	{
		/// <summary>
		/// 1 Byte
		/// </summary>
		BYTE,

		/// <summary>
		/// 2 Bytes
		/// </summary>
		WORD,

		/// <summary>
		/// 4 Bytes
		/// </summary>
		LONG
	}

	/// <summary>
	/// XmlEnum sets the XML text for each member.
	/// </summary>
	[Serializable]
	public enum Asap2DataType : byte
	{
		/// <summary>
		/// Intel: ub; Motorola: uc
		/// Unsigned 8/16/32-bit value
		/// </summary>
		[XmlEnum(Name = "ub")]
		UBYTE,

		/// <summary>
		/// Intel: sb; Motorola: sc
		/// Signed 8/16/32-bit value
		/// </summary>
		[XmlEnum(Name = "sb")]
		SBYTE,

		/// <summary>
		/// Intel: uw; Motorola: uv
		/// </summary>
		[XmlEnum(Name = "uw")]
		UWORD,

		/// <summary>
		/// Intel: sw; Motorola: sv
		/// </summary>
		[XmlEnum(Name = "sw")]
		SWORD,

		/// <summary>
		/// Intel: ul; Motorola: ul
		/// </summary>
		[XmlEnum(Name = "ul")]
		ULONG,

		/// <summary>
		/// Intel: sl; Motorola: sl
		/// </summary>
		[XmlEnum(Name = "sl")]
		SLONG,

		/// <summary>
		/// Intel: au6; Motorola: du6
		/// Unsigned 64-bit 
		/// </summary>
		[XmlEnum(Name = "au6")]
		A_UINT64,

		/// <summary>
		/// Intel: ai6; Motorola: di6
		/// Signed 64-bit 
		/// </summary>
		[XmlEnum(Name = "ai6")]
		A_INT64,

		/// <summary>
		/// Intel: f3; Motorola: f3
		/// </summary>
		[XmlEnum(Name = "f3")]
		FLOAT32_IEEE,

		/// <summary>
		/// Intel: f6; Motorola: f6
		/// </summary>
		[XmlEnum(Name = "f6")]
		FLOAT64_IEEE,

		/// <summary>
		/// Intel: a; Motorola: a
		/// </summary>
		[XmlEnum(Name = "a")]
		ASCII,

		/// <summary>
		/// Intel: c; Motorola: c
		/// </summary>
		[XmlEnum(Name = "c")]
		CURVE,

		/// <summary>
		/// Intel: m; Motorola: m
		/// </summary>
		[XmlEnum(Name = "m")]
		MAP,

		/// <summary>
		/// Intel: c3; Motorola: c3
		/// </summary>
		[XmlEnum(Name = "c3")]
		CUBOID,

		/// <summary>
		/// Intel: c4; Motorola: c4
		/// </summary>
		[XmlEnum(Name = "c4")]
		CUBE_4,

		/// <summary>
		/// Intel: c5; Motorola: c5
		/// </summary>
		[XmlEnum(Name = "c5")]
		CUBE_5,

		/// <summary>
		/// Intel: vb; Motorola: vb
		/// </summary>
		[XmlEnum(Name = "vb")]
		VAL_BLK,

		/// <summary>
		/// Intel: v; Motorola: v
		/// </summary>
		[XmlEnum(Name = "v")]
		VALUE
	}

	/// <summary>
	/// INDEX_ORDER defines the order of the record layout elements AXIS_PTS_X,
	/// AXIS_PTS_Y, AXIS_PTS_Z, AXIS_PTS_4 and AXIS_PTS_5.
	/// </summary>
	[Serializable]
	public enum Asap2IndexOrder : byte
	{
		/// <summary>
		/// INDEX_INCR is 0 and is the default value of an unset field.
		/// </summary>
		INDEX_INCR,
		INDEX_DECR
	}

	/// <summary>
	/// Unknown is 0, so an unset protocol field reads as Unknown.
	/// </summary>
	[Serializable]
	public enum Asap2ProtocolType : byte
	{
		/// <summary>
		/// 不是标准枚举成员
		/// </summary>
		Unknown = 0x00,
		CCP = 0x01,
		XCP = 0x02,
		CANMonitor = 0x03
	}

	#endregion A2L Enumerations


	/// <summary>
	/// Token kinds for LDF text. Their values follow the order listed, so changing the order
	/// changes the numbers.
	/// </summary>
	enum LdfTokenType
	{
		PROPERTY, UNIT,
		SEMICOLON,
		BRACE_BEGIN, BRACE_END,
		COMMA,
		EQUAL, COLON,

		IDENTIFIER,
		STRING, INT, HEX, FLOAT
	}
}
