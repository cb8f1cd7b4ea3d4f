/*
 * Holds KWP2000 settings. K_LINE stays null until the parser finds a usable line layout. Its three
 * arrays are parallel, with one slot per DIAG_BAUD entry.
 */
using System;

namespace DalnoBex.StdLib
{
	[System.Serializable]
	public class Asap2IfDataKWP2000
	{
		public uint BlobVersion;
		public string KwpVersion;
		public Asap2ByteOrder ByteOrder;
		public KlineParam K_LINE;

		/// <summary>
		/// LIN DIAGNOSTIC COMMADN
		/// </summary>
		[System.Serializable]
		public class KlineParam
		{
			public string StimulationMode;
			public uint EcuAddress;
			public uint TesterAddress;
			public uint[] Baud;
			public uint[] DiagMode;
			public uint[] BdPara;
			public KlineParam()
			{
				StimulationMode = "";
				EcuAddress = 0;
				TesterAddress = 0;
				Baud = null;
				DiagMode = null;
				BdPara = null;
			}
		}


		public Asap2IfDataKWP2000()
		{
			BlobVersion = 0;
			KwpVersion = "";
			ByteOrder = Asap2ByteOrder.LITTLE_ENDIAN;
			K_LINE = null;
		}
	}
}
