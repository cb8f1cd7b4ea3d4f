using System;

namespace DalnoBex.StdLib
{
	/// <summary>
	/// Settings from an ASAP1B_DIAGNOSTIC_SERVICES block; SessionName and SessionCode are parallel
	/// and stay null when no SESSION exists.
	/// </summary>
	[System.Serializable]
	public class Asap2IfDataUDS
	{
		public uint BlobVersion;
		public string KwpVersion;
		public Asap2ByteOrder ByteOrder;
		public string[] SessionName;
		public uint[] SessionCode;

		//--- for CAN --------------------------
		public uint CAN_Baud;
		public uint CAN_RespId;//TesterResponse  Diagnostic Identifier = CAN_RESPONSE ID or CAN_ID_TESTER_RESPONSE
		public uint CAN_ReqId;//TesterResponse  Diagnostic Identifier = CAN_REQUEST ID  or CAN_ID_TESTER_REQUEST

		public Asap2IfDataUDS()
		{
			BlobVersion = 0;
			KwpVersion = "";
			ByteOrder = Asap2ByteOrder.LITTLE_ENDIAN;
			SessionName = null;
			SessionCode = null;
			CAN_Baud = 0;
			CAN_RespId = 0;
			CAN_ReqId = 0;
		}
	}
}
