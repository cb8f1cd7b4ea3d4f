/*
 * Reads a MOD_COMMON block into byte order, alignment, data size and deposit settings. TryParse
 * resets every field to the constructor's defaults before reading, so an object reused for a
 * second block carries nothing over from the first. Children it does not recognize are skipped.
 */
using System;

namespace DalnoBex.StdLib
{
	[System.Serializable]
	public class Asap2ModCommon
	{
		public string Comment;
		public Asap2ByteOrder BYTE_ORDER;//Format of data  storage and alignment
		public int ALIGNMENT_BYTE;	//alignment of “BYTE”→1，“WORD”→2，“LONG”→ 4byte
		public int ALIGNMENT_LONG;	//alignment of “LONG”→ 4byte
		public int ALIGNMENT_FLOAT32_IEEE;//alignment of “FLOAT32_IEEE [4]
		public int ALIGNMENT_FLOAT64_IEEE;//alignment of “FLOAT64_IEEE”→4
		public int ALIGNMENT_INT64;	//alignment of “INT64”→8
		public int ALIGNMENT_WORD;	//alignment of “WORD”→2
		public int DATA_SIZE;//size of the data address∈[2][4]
		public Mode DEPOSIT;

		public Asap2ModCommon()
		{
			this.Comment = "";
			BYTE_ORDER = Asap2ByteOrder.LITTLE_ENDIAN;
			ALIGNMENT_BYTE = 1;
			ALIGNMENT_LONG = 4;
			ALIGNMENT_FLOAT32_IEEE = 4;
			ALIGNMENT_FLOAT64_IEEE = 4;
			ALIGNMENT_INT64 = 8;
			ALIGNMENT_WORD = 2;
			DATA_SIZE = 0;
			DEPOSIT = Mode.ABSOLUTE;
		}
		public bool TryParse(Asap2Data data)
		{
			bool ret = false;
			// A null or differently named block returns false and leaves the fields untouched.
			if (data != null && data.Name.Equals("MOD_COMMON")) {
				this.Comment = "";
				BYTE_ORDER = Asap2ByteOrder.LITTLE_ENDIAN;
				ALIGNMENT_BYTE = 1;
				ALIGNMENT_LONG = 4;
				ALIGNMENT_FLOAT32_IEEE = 4;
				ALIGNMENT_FLOAT64_IEEE = 4;
				ALIGNMENT_INT64 = 8;
				ALIGNMENT_WORD = 2;
				DATA_SIZE = 0;
				DEPOSIT = Mode.ABSOLUTE;

				// The block must have at least one value; the first becomes the comment text.
				this.Comment = data.Values[0].ToString();
				foreach (var d in data.Data) {
					if (d.Name.Equals("BYTE_ORDER")) {
						// On a name that is not a member, Enum.TryParse sets the field to the
						// enum's zero value, and the false result is ignored. Matching is
						// case-sensitive, and a numeric string is also accepted.
						Enum.TryParse<Asap2ByteOrder>(d.Values[0].ToString(), out this.BYTE_ORDER);
					} else if (d.Name.Equals("ALIGNMENT_BYTE")) {
						this.ALIGNMENT_BYTE = d.Values[0].ToInt32();
					} else if (d.Name.Equals("ALIGNMENT_LONG")) {
						this.ALIGNMENT_LONG = d.Values[0].ToInt32();
					} else if (d.Name.Equals("ALIGNMENT_FLOAT32_IEEE")) {
						this.ALIGNMENT_FLOAT32_IEEE = d.Values[0].ToInt32();
					} else if (d.Name.Equals("ALIGNMENT_FLOAT64_IEEE")) {
						this.ALIGNMENT_FLOAT64_IEEE = d.Values[0].ToInt32();
					} else if (d.Name.Equals("ALIGNMENT_INT64")) {
						this.ALIGNMENT_INT64 = d.Values[0].ToInt32();
					} else if (d.Name.Equals("ALIGNMENT_WORD")) {
						this.ALIGNMENT_WORD = d.Values[0].ToInt32();
					} else if (d.Name.Equals("DATA_SIZE")) {
						this.DATA_SIZE = d.Values[0].ToInt32();
					} else if (d.Name.Equals("DEPOSIT")) {
						// Same rule: an unknown name gives ABSOLUTE, the zero member, and the
						// string 1 gives DIFFERENCE.
						Enum.TryParse<Mode>(d.Values[0].ToString(), out this.DEPOSIT);
					}
				}
				ret = true;
			}

			return ret;
		}
		public enum Mode
		{
			ABSOLUTE,
			DIFFERENCE
		}

	}
}
