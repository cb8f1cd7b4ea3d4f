/*
 * Holds XCP settings in three parts: protocol layer options, DAQ limits and CAN transport
 * parameters. Each part stays null until the parser fills it. XcpOnCANParam creates its
 * dictionaries empty and sets its string fields to empty text.
 */
using System;
using System.Collections.Generic;

namespace DalnoBex.StdLib
{
	[System.Serializable]
	public class Asap2IfDataXCP
	{
		public Asap2IfDataXCP.ProtocolLayer protocolLayer;
		public Asap2IfDataXCP.Daq DAQ;
		public XcpOnCANParam XCP_ON_CAN;

		public Asap2IfDataXCP()
		{
			this.XCP_ON_CAN = null;
		}

		[System.Serializable]
		public class ProtocolLayer
		{
			public List<string> OptionalCmd;
			public ProtocolLayer()
			{
				this.OptionalCmd = new List<string>();
			}
		}

		[System.Serializable]
		public class Daq
		{
			/// <summary>
			/// 1 for a DYNAMIC DAQ entry, 0 for any other mode.
			/// </summary>
			public byte DaqMode;
			public uint MinDAQ;
			public uint MaxDAQ;
			public uint MaxEventChannel;
		}

		/// <summary>
		/// CAN XCP parameters
		/// </summary>
		[System.Serializable]
		public class XcpOnCANParam
		{
			public uint Version;
			public uint CAN_ID_BROADCAST;
			public uint CAN_ID_MASTER;
			public uint CAN_ID_SLAVE;
			public uint BAUDRATE;
			public uint SAMPLE_POINT;
			/// <summary>
			/// Kept as the token text rather than as a number, like SYNC_EDGE.
			/// </summary>
			public string SAMPLE_RATE;
			public uint BTL_CYCLES;
			public uint SJW;
			public string SYNC_EDGE;
			public Asap2ByteOrder ByteOrder;
			/// <summary>
			/// Maps a DAQ list number to its CAN id. When the block lists no ids, each event index
			/// maps to CAN_ID_SLAVE.
			/// </summary>
			public Dictionary<uint, uint> DAQ_LIST_CAN_ID;
			public Dictionary<uint, DaqParam> DAQ_LIST;
			/// <summary>
			/// Keyed by event channel number.
			/// </summary>
			public Dictionary<uint, EventParam> EVENT;
			/// <summary>
			/// True when the master or slave id was missing; that id then stays 0.
			/// </summary>
			public bool NO_CAN_ID;

			/// <summary>
			/// DAQ LIST parameters
			/// </summary>
			[System.Serializable]
			public class DaqParam
			{
				public uint DaqListNumber;
				public uint MAX_ODT;
				public uint MAX_ODT_ENTRIES;
				public uint FIRST_PID;
				public uint EVENT_FIXED;
			}

			/// <summary>
			/// EVENT parameters
			/// </summary>
			[System.Serializable]
			public class EventParam
			{
				public string Name = "";
				public string ShortName = "";
				public uint EventChannelNumber;
				public string EventType = "";
				public uint MaxDaqList;
				public uint TimeCycle;
				public uint TimeUnit;
				public uint Priority;
			}

			public XcpOnCANParam()
			{
				this.Version = 0;
				this.CAN_ID_MASTER = 0;
				this.CAN_ID_SLAVE = 0;
				this.BAUDRATE = 0;
				this.SAMPLE_POINT = 0;
				this.SAMPLE_RATE = "";
				this.BTL_CYCLES = 0;
				this.SJW = 0;
				this.SYNC_EDGE = "";
				ByteOrder = Asap2ByteOrder.LITTLE_ENDIAN;
				this.DAQ_LIST_CAN_ID = new Dictionary<uint, uint>();
				this.DAQ_LIST = new Dictionary<uint, DaqParam>();
				this.EVENT = new Dictionary<uint, EventParam>();
				this.NO_CAN_ID = false;
			}
		}
	}
}
