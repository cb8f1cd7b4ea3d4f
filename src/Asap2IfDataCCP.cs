/*
 * Holds the CCP settings read from an ASAP1B_CCP block. The constructor zeroes every number, sets
 * LITTLE_ENDIAN and creates both dictionaries. Fields the block lacks keep these values, and
 * callers can read the dictionaries without null checks.
 */
using System;
using System.Collections.Generic;

namespace DalnoBex.StdLib
{
	[System.Serializable]
	public class Asap2IfDataCCP
	{
		public uint CcpVersion;
		public uint BlobVersion;
		public uint CanTxId;
		public uint CanRxId;
		public uint StationAddress;
		public Asap2ByteOrder ByteOrder;
		public uint BAUDRATE;
		public uint SAMPLE_POINT;
		public uint SAMPLE_RATE;
		public uint BTL_CYCLES;
		public uint SJW;
		/// <summary>
		/// Keyed by DAQNumber; the parser keeps the first source per number.
		/// </summary>
		public Dictionary<int, Source> Sources;
		/// <summary>
		/// Keyed by EventNumber; the parser keeps the first raster per number.
		/// </summary>
		public Dictionary<int, Raster> Rasters;

		/// <summary>
		/// SOURCE情報
		/// </summary>
		[System.Serializable]
		public class Source
		{
			public string Name = "";
			public int PeriodUnitCSE;
			public int RepetitionRate;

			/// <summary>
			/// DAQNumber and the fields after it come from the optional QP_BLOB, and they stay 0
			/// without it.
			/// </summary>
			public int DAQNumber;
			public int Length;
			public uint CanId;
			public int FirstPID;
			public int Raster;
			public Source()
			{
			}
		}

		/// <summary>
		/// RASTER情報
		/// </summary>
		[System.Serializable]
		public class Raster
		{
			public string Name = "";
			public string ShortName = "";
			public int EventNumber;
			public int ScaleUnitCSE;
			public int SampleRate;
			public Raster()
			{
			}
		}


		public Asap2IfDataCCP()
		{
			CcpVersion = 0;
			BlobVersion = 0;
			CanTxId = 0;
			CanRxId = 0;
			StationAddress = 0;
			ByteOrder = Asap2ByteOrder.LITTLE_ENDIAN;
			BAUDRATE = 0;
			SAMPLE_POINT = 0;
			SAMPLE_RATE = 0;
			BTL_CYCLES = 0;
			SJW = 0;
			this.Sources = new Dictionary<int, Source>();
			this.Rasters = new Dictionary<int, Raster>();
		}
	}
}
