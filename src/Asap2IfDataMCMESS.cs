/*
 * Holds MCMESS settings. The constructor's defaults remain for any setting the parsed block does
 * not name.
 */
using System;

namespace DalnoBex.StdLib
{
	[System.Serializable]
	public class Asap2IfDataMCMESS
	{
		public uint BlobVersion;
		public uint KOMKEN;
		public uint MCTGT;
		public string MCINI;
		public uint WFSIDLE0;
		public uint WFSIDLE1;
		public uint WFS5B;
		public Asap2ByteOrder BYTE_ORDER;


		public Asap2IfDataMCMESS()
		{
			//バージョン番号
			BlobVersion = 0;
			//システムメッセージ定数
			KOMKEN = 0;
			//MCshellターゲット番号
			MCTGT = 17;
			//MCshell initialize file
			MCINI = "";
			//待受状態０
			WFSIDLE0 = 0;
			//待受状態１
			WFSIDLE1 = 0;
			//5B
			WFS5B = 0;

			BYTE_ORDER = Asap2ByteOrder.LITTLE_ENDIAN;
		}

	}
}
