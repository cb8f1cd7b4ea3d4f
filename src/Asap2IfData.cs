/*
 * Turns one parsed IF_DATA block into a typed settings object for the interface the block names.
 * TryParse must run first: it keeps the block and takes the interface name from the block's first
 * child. Until it succeeds, Name stays empty, so every converter returns null without touching the
 * null Data. Each converter checks Name, creates its result object, fills it from the block's
 * entries and returns null unless the entries it treats as required were found. GetIfData picks
 * the converter from Name and also reports the result type.
 */
using System;
using System.Collections.Generic;

namespace DalnoBex.StdLib
{
	[System.Serializable]
	public class Asap2IfData
	{
		/// <summary>
		/// Interface name taken from the first child of the IF_DATA block. Each converter compares
		/// it with its own name using an exact, case-sensitive match.
		/// </summary>
		public string Name;
		/// <summary>
		/// The whole IF_DATA block kept by TryParse. The converters run their name lookups on it,
		/// and it is null until TryParse succeeds.
		/// </summary>
		public Asap2Data Data;
		public Asap2IfData()
		{
			this.Name = "";
			this.Data = null;
		}

		/// <summary>
		/// Accepts only a non-null block named IF_DATA with at least one child. On false, both
		/// fields keep their earlier values, so a failed call leaves a previous parse in place.
		/// </summary>
		public bool TryParse(Asap2Data data)
		{
			bool ret = false;
			if (data != null && data.Name.Equals("IF_DATA") && data.Data.Count > 0) {
				ret = true;
				this.Name = data.Data[0].Name;
				this.Data = data;
			}
			return ret;
		}


		/// <summary>
		/// IF_DATAセクションをCCP用の型に変換
		/// </summary>
		/// <returns></returns>
		public Asap2IfDataCCP GetIfDataCCP()
		{
			Asap2IfDataCCP ifDataCCP = new Asap2IfDataCCP();
			// result depends only on TP_BLOB. SOURCE and RASTER entries are read either way, but
			// they are dropped with the object when TP_BLOB is missing or has the wrong shape.
			bool result = false;
			if (this.Name.Equals("ASAP1B_CCP")) {
				List<Asap2Data> list = this.Data.GetDataList("TP_BLOB");
				// Needs exactly one TP_BLOB with exactly six values. These are read into
				// CcpVersion, BlobVersion, CanTxId, CanRxId, StationAddress and ByteOrder, in that
				// order.
				if (list.Count == 1 && list[0].Values.Count == 6) {
					result = true;
					ifDataCCP.CcpVersion = list[0].Values[0].ToUInt32();
					ifDataCCP.BlobVersion = list[0].Values[1].ToUInt32();
					ifDataCCP.CanTxId = list[0].Values[2].ToUInt32();
					ifDataCCP.CanRxId = list[0].Values[3].ToUInt32();
					ifDataCCP.StationAddress = list[0].Values[4].ToUInt32();
					// The byte order may be a number or a member name. An INT, HEX or FLOAT token
					// is cut to a byte and cast, so 1 and 0x101 both become the member whose value
					// is 1. Any other token goes through Enum.Parse, which throws on a name that
					// is not a member.
					if (list[0].Values[5].Type == TokenType.INT || list[0].Values[5].Type == TokenType.HEX || list[0].Values[5].Type == TokenType.FLOAT) {
						ifDataCCP.ByteOrder = (Asap2ByteOrder)((byte)list[0].Values[5].ToUInt32());
					} else {
						ifDataCCP.ByteOrder = (Asap2ByteOrder)Enum.Parse(typeof(Asap2ByteOrder), list[0].Values[5].ToString());
					}
					// Each optional timing child gives its first value. A repeated name overwrites
					// the earlier value, and unknown names are skipped.
					foreach (Asap2Data data in list[0].Data) {
						if (data.Name.Equals("BAUDRATE")) {
							ifDataCCP.BAUDRATE = data.Values[0].ToUInt32();
						} else if (data.Name.Equals("SAMPLE_POINT")) {
							ifDataCCP.SAMPLE_POINT = data.Values[0].ToUInt32();
						} else if (data.Name.Equals("SAMPLE_RATE")) {
							ifDataCCP.SAMPLE_RATE = data.Values[0].ToUInt32();
						} else if (data.Name.Equals("BTL_CYCLES")) {
							ifDataCCP.BTL_CYCLES = data.Values[0].ToUInt32();
						} else if (data.Name.Equals("SJW")) {
							ifDataCCP.SJW = data.Values[0].ToUInt32();
						}
					}
				}

				// SOURCE entries are looked up on the whole block, not inside TP_BLOB.
				list = this.Data.GetDataList("SOURCE");
				foreach (var data in list) {
					// Only SOURCE entries with three values are used; others are skipped silently.
					if (data.Values.Count == 3) {
						Asap2IfDataCCP.Source source = new Asap2IfDataCCP.Source();
						source.Name = data.Values[0].ToString();
						source.PeriodUnitCSE = data.Values[1].ToInt32();
						source.RepetitionRate = data.Values[2].ToInt32();
						List<Asap2Data> list1 = data.GetDataList("QP_BLOB");
						// Without exactly one QP_BLOB, DAQNumber and the other QP_BLOB fields stay
						// 0. DAQNumber is read only when the QP_BLOB has a single value.
						if (list1.Count == 1) {
							if (list1[0].Values.Count == 1) {
								source.DAQNumber = list1[0].Values[0].ToInt32();
							}
							foreach (var data1 in list1[0].Data) {
								if (data1.Name.Equals("LENGTH")) {
									source.Length = data1.Values[0].ToInt32();
								} else if (data1.Name.Equals("CAN_ID_FIXED")) {
									source.CanId = data1.Values[0].ToUInt32();
								} else if (data1.Name.Equals("FIRST_PID")) {
									source.FirstPID = data1.Values[0].ToInt32();
								} else if (data1.Name.Equals("RASTER")) {
									source.Raster = data1.Values[0].ToInt32();
								}
							}
						}
						// Sources are keyed by DAQNumber, and the first one wins. For example, two
						// SOURCE entries that both lack a QP_BLOB both get DAQNumber 0, so only
						// the first is kept.
						if (!ifDataCCP.Sources.ContainsKey(source.DAQNumber)) {
							ifDataCCP.Sources.Add(source.DAQNumber, source);
						}
					}
				}

				list = this.Data.GetDataList("RASTER");
				foreach (var data in list) {
					// Only RASTER entries with five values are used.
					if (data.Values.Count == 5) {
						Asap2IfDataCCP.Raster raster = new Asap2IfDataCCP.Raster();
						raster.Name = data.Values[0].ToString();
						raster.ShortName = data.Values[1].ToString();
						raster.EventNumber = data.Values[2].ToInt32();
						raster.ScaleUnitCSE = data.Values[3].ToInt32();
						raster.SampleRate = data.Values[4].ToInt32();
						// Dictionary.Add throws on a repeated event number. Catching it keeps the
						// first raster, writes the exception to the trace output and lets the loop
						// go on with the next entry.
						try {
							ifDataCCP.Rasters.Add(raster.EventNumber, raster);
						} catch (Exception ex) {
							System.Diagnostics.Trace.WriteLine(ex.ToString());
						}
					}
				}
			}

			if (!result) {
				ifDataCCP = null;
			}
			return ifDataCCP;
		}

		/// <summary>
		/// IF_DATAセクションをKWP2000用の型に変換
		/// </summary>
		/// <returns></returns>
		public Asap2IfDataKWP2000 GetIfDataKWP2000()
		{
			Asap2IfDataKWP2000 ifDataKWP2000 = new Asap2IfDataKWP2000();
			// bFind is set only once some DIAG_BAUD entry with exactly two values has been read.
			// Both block layouts below need that.
			bool bFind = false;
			if (this.Name.Equals("ASAP1B_KWP2000")) {
				List<Asap2Data> list1 = this.Data.GetDataList("TP_BLOB");
				/*0x00020103 KWP2000_V1.0 MOTOROLA 
				 /begin K_LINE E7 F1 
				 /end K_LINE 
				 */
				//バージョン：V1.7以降
				/*
				   /begin TP_BLOB
					BLOB_VERSION   DP_BLOB_VERSION: 0x00020103
					KWP_VERSION    FW_KWP_VERSION: KWP2000_V1.0

					BYTE_ORDER     FW_BYTE_ORDER : MOTOROLA
					$kp_block "KWP2000" "Target ECU on the LIN bus"
					/begin K_LINE $PARAM.LINSimuMode  $PARAM.LINECUadrress
						 /begin DIAG_BAUD  $PARAM.LINBaudRate "RUN"
										
						 /end DIAG_BAUD
						 /begin DIAG_BAUD 4800 "INIT" 
						/begin BD_PARA $PARAM.LINSetupClock 
						/end BD_PARA
						/end DIAG_BAUD
					 /end K_LINE
				   /end TP_BLOB
				 */
				if (list1.Count == 1) {
					// The TP_BLOB value count picks the layout. Three values mean the line
					// settings sit in a nested K_LINE; six values mean they sit directly in
					// TP_BLOB.
					if (list1[0].Values.Count == 3) {
						ifDataKWP2000.BlobVersion = list1[0].Values[0].ToUInt32();
						ifDataKWP2000.KwpVersion = list1[0].Values[1].ToString();
						// Enum.Parse throws when the token is not an Asap2ByteOrder member name,
						// so the conversion ends with an exception.
						ifDataKWP2000.ByteOrder = (Asap2ByteOrder)Enum.Parse(typeof(Asap2ByteOrder), list1[0].Values[2].ToString());

						//complex dataType value 
						List<Asap2Data> list2 = list1[0].GetDataList("K_LINE");
						if (list2.Count == 1) {
							// K_LINE needs exactly three values: stimulation mode, ECU address and
							// tester address. Otherwise bFind stays false and null is returned.
							if (list2[0].Values.Count == 3) {
								ifDataKWP2000.K_LINE = new Asap2IfDataKWP2000.KlineParam();
								ifDataKWP2000.K_LINE.StimulationMode = list2[0].Values[0].ToString();
								ifDataKWP2000.K_LINE.EcuAddress = list2[0].Values[1].ToUInt32();
								ifDataKWP2000.K_LINE.TesterAddress = list2[0].Values[2].ToUInt32();
								list2 = list2[0].GetDataList("DIAG_BAUD");
								if (list2.Count > 0) {
									// Baud, DiagMode and BdPara are parallel arrays sized to the
									// DIAG_BAUD count, so index i refers to the same entry in all
									// three. An entry without exactly two values leaves zeros at
									// its index.
									ifDataKWP2000.K_LINE.Baud = new uint[list2.Count];
									ifDataKWP2000.K_LINE.DiagMode = new uint[list2.Count];
									ifDataKWP2000.K_LINE.BdPara = new uint[list2.Count];
									for (int i = 0; i < list2.Count; i++) {
										if (list2[i].Values.Count == 2) {
											bFind = true;
											ifDataKWP2000.K_LINE.Baud[i] = list2[i].Values[0].ToUInt32();
											ifDataKWP2000.K_LINE.DiagMode[i] = list2[i].Values[1].ToUInt32();
											// BdPara is taken only when the entry has exactly one
											// BD_PARA child; otherwise it stays 0.
											if (list2[i].GetDataList("BD_PARA").Count == 1) {
												ifDataKWP2000.K_LINE.BdPara[i] = list2[i].GetDataList("BD_PARA")[0].Values[0].ToUInt32();
											}
										}

									}
								}
							}
						}
					} else if (list1[0].Values.Count == 6) {
						//バージョン：V1.6
						/*
						   /begin TP_BLOB
						  0              LDF_VERSION      
						  0xFE           ECU_ADR          target ECU address
						  0xFD           TESTER_ADR       tester address
						  PWM            STIM_MODE        on which mode the target ECU wake up
						  MOTOROLA       BYTE_ORDERO      
						  NO_CHECKSUM_BYTE  PROTOCOL_TYPE    
		
						  /begin DIAG_BAUD 7200 FULL      
						  /end DIAG_BAUD
		
						  /end TP_BLOB
						 */
						ifDataKWP2000.K_LINE = new Asap2IfDataKWP2000.KlineParam();
						// In this layout the sixth value is not read, and KwpVersion stays empty.
						ifDataKWP2000.BlobVersion = list1[0].Values[0].ToUInt32();
						ifDataKWP2000.K_LINE.EcuAddress = list1[0].Values[1].ToUInt32();
						ifDataKWP2000.K_LINE.TesterAddress = list1[0].Values[2].ToUInt32();
						ifDataKWP2000.K_LINE.StimulationMode = list1[0].Values[3].ToString();
						ifDataKWP2000.ByteOrder = (Asap2ByteOrder)Enum.Parse(typeof(Asap2ByteOrder), list1[0].Values[4].ToString());

						// list1 is reused for the DIAG_BAUD children of the single TP_BLOB. The
						// loop follows the same rules as the nested layout above.
						list1 = list1[0].GetDataList("DIAG_BAUD");
						if (list1.Count > 0) {
							ifDataKWP2000.K_LINE.Baud = new uint[list1.Count];
							ifDataKWP2000.K_LINE.DiagMode = new uint[list1.Count];
							ifDataKWP2000.K_LINE.BdPara = new uint[list1.Count];
							for (int i = 0; i < list1.Count; i++) {
								if (list1[i].Values.Count == 2) {
									bFind = true;
									ifDataKWP2000.K_LINE.Baud[i] = list1[i].Values[0].ToUInt32();
									ifDataKWP2000.K_LINE.DiagMode[i] = list1[i].Values[1].ToUInt32();
									if (list1[i].GetDataList("BD_PARA").Count == 1) {
										ifDataKWP2000.K_LINE.BdPara[i] = list1[i].GetDataList("BD_PARA")[0].Values[0].ToUInt32();
									}
								}
							}
						}
					}
				}
			}
			if (!bFind) {
				ifDataKWP2000 = null;
			}
			return ifDataKWP2000;
		}

		/// <summary>
		///IF_DATAセクションをUDS用の型に変換
		/// </summary>
		/// <returns></returns>
		public Asap2IfDataUDS GetIfDataUDS()
		{
			Asap2IfDataUDS ifDataUDS = new Asap2IfDataUDS();
			// bFind is set only when an ADDRESS pair is found. Versions and sessions alone do not
			// make a result.
			bool bFind = false;
			if (this.Name.Equals("ASAP1B_DIAGNOSTIC_SERVICES")) {
				List<Asap2Data> list1 = this.Data.GetDataList("TP_BLOB");
				//バージョン：V1.6
				if (list1.Count == 1) {
					// The three TP_BLOB values give BlobVersion, KwpVersion and ByteOrder.
					// Enum.Parse throws on an unknown byte order name.
					if (list1[0].Values.Count == 3) {
						ifDataUDS.BlobVersion = list1[0].Values[0].ToUInt32();
						ifDataUDS.KwpVersion = list1[0].Values[1].ToString();
						ifDataUDS.ByteOrder = (Asap2ByteOrder)Enum.Parse(typeof(Asap2ByteOrder), list1[0].Values[2].ToString());

						// Each SESSION child of TP_BLOB adds a name and a code at the same index
						// in two parallel arrays. Both arrays stay null when there are no
						// sessions.
						list1 = list1[0].GetDataList("SESSION");
						if (list1.Count > 0) {
							ifDataUDS.SessionName = new string[list1.Count];
							ifDataUDS.SessionCode = new uint[list1.Count];
							for (int i = 0; i < list1.Count; i++) {
								ifDataUDS.SessionName[i] = list1[i].Values[0].ToString();
								ifDataUDS.SessionCode[i] = list1[i].Values[1].ToUInt32();
							}
						}

						/*
						   /begin TP_BLOB/CAN
						  500000         BAUDRATE         
								/begin ADDRESS
								   0x7DE  27B          "CAN_RESPONSE ID" = 7DE(TesterResponse Diagnostic Identifier)
								   0x27B  27B          "CAN_REQUEST ID" = 27B(TesterResponse Diagnostic Identifier)
								/end ADDRESS

						   /end TP_BLOB/CAN
						 */
						list1 = this.Data.GetDataList("TP_BLOB/CAN");
						// TP_BLOB/CAN is looked up on the whole block, because list1 no longer
						// holds TP_BLOB. It must have exactly one value, which becomes CAN_Baud.
						if (list1.Count == 1 && list1[0].Values.Count == 1) {
							ifDataUDS.CAN_Baud = list1[0].Values[0].ToUInt32();
							foreach (Asap2Data data1 in list1[0].Data) {
								// Every two-value ADDRESS child overwrites the ids, so the last
								// one wins. Its first value is the response id and its second is
								// the request id.
								if (data1.Name.Equals("ADDRESS") && data1.Values.Count == 2) {
									bFind = true;
									ifDataUDS.CAN_RespId = data1.Values[0].ToUInt32();
									ifDataUDS.CAN_ReqId = data1.Values[1].ToUInt32();
								}
							}
						}

					}
				}

			}

			if (!bFind) {
				ifDataUDS = null;
			}
			return ifDataUDS;
		}

		/// <summary>
		///IF_DATAセクションをVISION用の型に変換
		/// </summary>
		/// <returns></returns>
		public Asap2IfDataVISION GetIfDataVISION()
		{
			/*
			   /begin IF_DATA VISION   
				/begin DEVICE_SETTING 
						CLOCK_PERIOD = 500
				/end DEVICE_SETTING
			   /end IF_DATA
			 */
			Asap2IfDataVISION ifDataVISION = new Asap2IfDataVISION();
			bool bFind = false;
			// Any block named VISION counts as a result. One with no DEVICE_SETTING gives an empty
			// dictionary.
			if (this.Name.Equals("VISION")) {
				bFind = true;
				foreach (Asap2Data data1 in this.Data.GetDataList("DEVICE_SETTING")) {
					// Only the first value of each DEVICE_SETTING is split on '='. For example,
					// CLOCK_PERIOD=500 gives key CLOCK_PERIOD and value 500. A value with no '='
					// or with more than one is skipped, and parts are stored untrimmed.
					string[] key_value = data1.Values[0].ToString().Split('=');
					if (key_value.Length == 2) {
						ifDataVISION.DEVICE_SETTING.Add(key_value[0], key_value[1]);
					}
				}
			}

			if (!bFind) {
				ifDataVISION = null;
			}
			return ifDataVISION;
		}

		/// <summary>
		/// IF_DATAセクションをXCP用の型に変換
		/// </summary>
		/// <returns></returns>
		public Asap2IfDataXCP GetIfDataXCP()
		{
			Asap2IfDataXCP ifDataXCP = new Asap2IfDataXCP();
			// bFind comes only from XCP_ON_CAN. A block whose protocol layer and DAQ entries were
			// read but which has no usable XCP_ON_CAN still returns null.
			bool bFind = false;
			if (this.Name.Equals("XCP") || this.Name.Equals("XCPplus")) {
				List<Asap2Data> list_protocollayer = this.Data.GetDataList("PROTOCOL_LAYER");

				if (list_protocollayer != null && list_protocollayer.Count > 0) {
					ifDataXCP.protocolLayer = new Asap2IfDataXCP.ProtocolLayer();
					// When several PROTOCOL_LAYER entries exist, only the last one is used. Each
					// OPTIONAL_CMD child adds the raw Value text of its first token.
					foreach (Asap2Data d in list_protocollayer[list_protocollayer.Count - 1].Data) {
						if (d.Name.Equals("OPTIONAL_CMD")) {
							ifDataXCP.protocolLayer.OptionalCmd.Add(d.Values[0].Value);
						}
					}
				}

				List<Asap2Data> list_daq = this.Data.GetDataList("DAQ");
				if (list_daq != null && list_daq.Count > 0) {
					uint MinDAQ = 0;
					uint MaxDAQ = 0;
					uint MaxEventChannel = 0;
					byte daqMode = 0x00;
					// Again the last DAQ entry is used. Its first four values are read as mode,
					// MaxDAQ, MaxEventChannel and MinDAQ, in that order, so it needs at least four
					// values.
					var d = list_daq[list_daq.Count - 1];
					// DaqMode is 1 only when the first token is exactly DYNAMIC; anything else
					// gives 0.
					if (d.Values[0].Value.Equals("DYNAMIC")) {
						daqMode = 0x01;
					}
					MaxDAQ = d.Values[1].ToUInt32();
					MaxEventChannel = d.Values[2].ToUInt32();
					MinDAQ = d.Values[3].ToUInt32();

					ifDataXCP.DAQ = new Asap2IfDataXCP.Daq();
					ifDataXCP.DAQ.MinDAQ = MinDAQ;
					ifDataXCP.DAQ.MaxDAQ = MaxDAQ;
					ifDataXCP.DAQ.DaqMode = daqMode;
					ifDataXCP.DAQ.MaxEventChannel = MaxEventChannel;
				}

				List<Asap2Data> list1 = this.Data.GetDataList("XCP_ON_CAN");
				if (list1.Count >= 1) {
					ifDataXCP.XCP_ON_CAN = new Asap2IfDataXCP.XcpOnCANParam();
					// The last XCP_ON_CAN must have exactly one value, the version. Otherwise
					// XCP_ON_CAN stays a default object and the method returns null.
					if (list1[list1.Count - 1].Values.Count == 1) {
						bFind = true;

						ifDataXCP.XCP_ON_CAN.Version = list1[list1.Count - 1].Values[0].ToUInt32();
						// BAUDRATE is required. It is read outside any try block, so when it is
						// missing the exception reaches the caller.
						ifDataXCP.XCP_ON_CAN.BAUDRATE = list1[list1.Count - 1].GetDataList("BAUDRATE")[0].Values[0].ToUInt32();
						// The remaining children are optional. When one is missing, its try block
						// leaves the constructor default in place.
						try {
							// A missing master or slave id sets NO_CAN_ID and leaves that id at 0.
							ifDataXCP.XCP_ON_CAN.CAN_ID_MASTER = list1[list1.Count - 1].GetDataList("CAN_ID_MASTER")[0].Values[0].ToUInt32();
						} catch {
							//NG
							ifDataXCP.XCP_ON_CAN.NO_CAN_ID = true;
						}
						try {
							ifDataXCP.XCP_ON_CAN.CAN_ID_SLAVE = list1[list1.Count - 1].GetDataList("CAN_ID_SLAVE")[0].Values[0].ToUInt32();
						} catch {
							//NG
							ifDataXCP.XCP_ON_CAN.NO_CAN_ID = true;
						}
						try {
							ifDataXCP.XCP_ON_CAN.CAN_ID_BROADCAST = list1[list1.Count - 1].GetDataList("CAN_ID_BROADCAST")[0].Values[0].ToUInt32();
						} catch {
						}
						try {
							ifDataXCP.XCP_ON_CAN.SAMPLE_POINT = list1[list1.Count - 1].GetDataList("SAMPLE_POINT")[0].Values[0].ToUInt32();
						} catch {
						}
						try {
							ifDataXCP.XCP_ON_CAN.SAMPLE_RATE = list1[list1.Count - 1].GetDataList("SAMPLE_RATE")[0].Values[0].ToString();
						} catch {
						}
						try {
							ifDataXCP.XCP_ON_CAN.BTL_CYCLES = list1[list1.Count - 1].GetDataList("BTL_CYCLES")[0].Values[0].ToUInt32();
						} catch {
						}
						try {
							ifDataXCP.XCP_ON_CAN.SJW = list1[list1.Count - 1].GetDataList("SJW")[0].Values[0].ToUInt32();
						} catch {
						}
						try {
							ifDataXCP.XCP_ON_CAN.SYNC_EDGE = list1[list1.Count - 1].GetDataList("SYNC_EDGE")[0].Values[0].ToString();
						} catch {
						}

						// The byte order comes from the eleventh value of the first
						// PROTOCOL_LAYER. One inside XCP_ON_CAN is preferred over the block-level
						// one, and with neither it stays LITTLE_ENDIAN.
						List<Asap2Data> list2 = list1[list1.Count - 1].GetDataList("PROTOCOL_LAYER");
						if (list2.Count == 0) {
							list2 = this.Data.GetDataList("PROTOCOL_LAYER");
						}
						if (list2.Count > 0) {
							ifDataXCP.XCP_ON_CAN.ByteOrder = (Asap2ByteOrder)Enum.Parse(typeof(Asap2ByteOrder), list2[0].Values[10].ToString());
						}
						// Events are read from inside XCP_ON_CAN, or else from the whole block.
						// Only entries with eight values count, and each is keyed by its channel
						// number.
						list2 = list1[list1.Count - 1].GetDataList("DAQ/EVENT");
						if (list2.Count == 0) {
							list2 = this.Data.GetDataList("DAQ/EVENT");
						}
						foreach (Asap2Data d in list2) {
							if (d.Values.Count == 8) {
								Asap2IfDataXCP.XcpOnCANParam.EventParam param = new Asap2IfDataXCP.XcpOnCANParam.EventParam();
								param.Name = d.Values[0].ToString();
								param.ShortName = d.Values[1].ToString();
								param.EventChannelNumber = d.Values[2].ToUInt32();
								param.EventType = d.Values[3].ToString();
								param.MaxDaqList = d.Values[4].ToUInt32();
								param.TimeCycle = d.Values[5].ToUInt32();
								param.TimeUnit = d.Values[6].ToUInt32();
								param.Priority = d.Values[7].ToUInt32();
								ifDataXCP.XCP_ON_CAN.EVENT.Add(param.EventChannelNumber, param);
							}
						}

						// CAN id lists are searched in this order: XCP_ON_CAN's DAQ_LIST_CAN_ID,
						// then the block's DAQ_LIST_CAN_ID, then XCP_ON_CAN's EVENT_CAN_ID_LIST.
						list2 = list1[list1.Count - 1].GetDataList("DAQ_LIST_CAN_ID");
						if (list2.Count == 0) {
							list2 = this.Data.GetDataList("DAQ_LIST_CAN_ID");
							if (list2.Count == 0) {
								list2 = list1[list1.Count - 1].GetDataList("EVENT_CAN_ID_LIST");
							}
						}
						if (list2.Count > 0) {
							foreach (Asap2Data d in list2) {
								if (d.Values.Count == 1) {
									uint daqIndex = d.Values[0].ToUInt32();
									// Each one-value entry maps its DAQ list index to the first
									// value of its FIXED child, which must be present.
									uint canId = d.GetDataList("FIXED")[0].Values[0].ToUInt32();
									ifDataXCP.XCP_ON_CAN.DAQ_LIST_CAN_ID.Add(daqIndex, canId);
								}
							}
						} else {
							// With no id list, indices 0 to EVENT.Count - 1 each map to the slave
							// id. For example, three events give keys 0, 1 and 2, all mapped to
							// CAN_ID_SLAVE, which is 0 when NO_CAN_ID is set.
							for (int i = 0; i < ifDataXCP.XCP_ON_CAN.EVENT.Count; i++) {
								ifDataXCP.XCP_ON_CAN.DAQ_LIST_CAN_ID.Add((uint)i, ifDataXCP.XCP_ON_CAN.CAN_ID_SLAVE);
							}
						}

						// DAQ lists are read from inside XCP_ON_CAN, or else from the whole block.
						// Each entry's first value is its number, and fields whose child is
						// missing stay 0.
						list2 = list1[list1.Count - 1].GetDataList("DAQ/DAQ_LIST");
						if (list2.Count == 0) {
							list2 = this.Data.GetDataList("DAQ/DAQ_LIST");
						}
						if (list2.Count > 0) {
							foreach (Asap2Data d in list2) {
								Asap2IfDataXCP.XcpOnCANParam.DaqParam param = new Asap2IfDataXCP.XcpOnCANParam.DaqParam();
								param.DaqListNumber = d.Values[0].ToUInt32();
								foreach (Asap2Data d1 in d.Data) {
									if (d1.Name.Equals("MAX_ODT")) {
										param.MAX_ODT = d1.Values[0].ToUInt32();
									} else if (d1.Name.Equals("MAX_ODT_ENTRIES")) {
										param.MAX_ODT_ENTRIES = d1.Values[0].ToUInt32();
									} else if (d1.Name.Equals("FIRST_PID")) {
										param.FIRST_PID = d1.Values[0].ToUInt32();
									} else if (d1.Name.Equals("EVENT_FIXED")) {
										param.EVENT_FIXED = d1.Values[0].ToUInt32();
									}
								}
								ifDataXCP.XCP_ON_CAN.DAQ_LIST.Add(param.DaqListNumber, param);
							}
						} else {
							// Without DAQ lists, one default list is made per event, in the
							// dictionary's enumeration order and numbered from 0. For example, if
							// enumeration yields channels 2 then 5, list 0 is fixed to event 2 and
							// list 1 to event 5, each with MAX_ODT 256 and MAX_ODT_ENTRIES 7.
							int i = 0;
							foreach (Asap2IfDataXCP.XcpOnCANParam.EventParam param in ifDataXCP.XCP_ON_CAN.EVENT.Values) {
								Asap2IfDataXCP.XcpOnCANParam.DaqParam param1 = new Asap2IfDataXCP.XcpOnCANParam.DaqParam();
								param1.DaqListNumber = (uint)i;
								param1.MAX_ODT = 0x100;
								param1.MAX_ODT_ENTRIES = 0x7;
								param1.FIRST_PID = 0;
								param1.EVENT_FIXED = param.EventChannelNumber;
								ifDataXCP.XCP_ON_CAN.DAQ_LIST.Add(param1.DaqListNumber, param1);
								i++;
							}
						}
					}
				}
			}

			if (!bFind) {
				ifDataXCP = null;
			}
			return ifDataXCP;
		}



		/// <summary>
		/// IF_DATAセクションをMCMESS用の型に変換
		/// </summary>
		/// <returns></returns>
		public Asap2IfDataMCMESS GetIfDataMCMESS()
		{
			/*
			/begin IF_DATA ASAP1B_MCMESS 
				/begin TP_BLOB               
					0x00010101              BLOB_VERSION     "A1L"「バージョン番号A１L」
					/begin PARAM             
						0x00000000              KOMKEN           
						0x00000011              MCTGT            // MCshell target number V1L.17
						""  MCINI            // no ini file
						0x00000000              WFSIDLE0         
						0x00000000              WFSIDLE1         
						0x00000000              WFS5B            
						MOTOROLA                BYTE_ORDER       "IBM PC, XCP on SxI"
					/end PARAM
				/end TP_BLOB
			/end IF_DATA
			*/
			Asap2IfDataMCMESS ifDataMCMESS = new Asap2IfDataMCMESS();
			// find needs exactly one TP_BLOB with exactly one value, the blob version. The named
			// settings are optional, and absent ones keep the constructor defaults, such as MCTGT
			// 17.
			bool find = false;
			if (this.Name.Equals("ASAP1B_MCMESS")) {
				List<Asap2Data> list1 = this.Data.GetDataList("TP_BLOB");
				if (list1.Count == 1) {
					if (list1[0].Values.Count == 1) {
						find = true;
						ifDataMCMESS.BlobVersion = list1[0].Values[0].ToUInt32();
						// Settings are matched by exact name among TP_BLOB's direct children, and
						// a repeated name overwrites the earlier value. An unknown BYTE_ORDER name
						// makes Enum.Parse throw.
						foreach (Asap2Data data1 in list1[0].Data) {
							if (data1.Name.Equals("KOMKEN")) {
								ifDataMCMESS.KOMKEN = data1.Values[0].ToUInt32();
							} else if (data1.Name.Equals("MCTGT")) {
								ifDataMCMESS.MCTGT = data1.Values[0].ToUInt32();
							} else if (data1.Name.Equals("MCINI")) {
								ifDataMCMESS.MCINI = data1.Values[0].ToString();
							} else if (data1.Name.Equals("WFSIDLE0")) {
								ifDataMCMESS.WFSIDLE0 = data1.Values[0].ToUInt32();
							} else if (data1.Name.Equals("WFSIDLE1")) {
								ifDataMCMESS.WFSIDLE1 = data1.Values[0].ToUInt32();
							} else if (data1.Name.Equals("WFS5B")) {
								ifDataMCMESS.WFS5B = data1.Values[0].ToUInt32();
							} else if (data1.Name.Equals("BYTE_ORDER")) {
								ifDataMCMESS.BYTE_ORDER = (Asap2ByteOrder)Enum.Parse(typeof(Asap2ByteOrder), data1.Values[0].ToString());
							}
						}
					}
				}
			}

			if (!find) {
				ifDataMCMESS = null;
			}
			return ifDataMCMESS;
		}

		/// <summary>
		/// Maps the interface name to its result type; "XCPplus" is read as XCP, as GetIfDataXCP
		/// accepts it. Unknown names give a null type and data.
		/// </summary>
		public object GetIfData(out Type if_type)
		{
			// if_type is chosen from Name alone. It can therefore be non-null while the returned
			// data is null, when the converter rejects the block.
			object data;
			if (this.Name.Equals("ASAP1B_CCP")) {
				if_type = typeof(Asap2IfDataCCP);
				data = GetIfDataCCP();
			} else if (this.Name.Equals("ASAP1B_KWP2000")) {
				if_type = typeof(Asap2IfDataKWP2000);
				data = GetIfDataKWP2000();
			} else if (this.Name.Equals("ASAP1B_DIAGNOSTIC_SERVICES")) {
				if_type = typeof(Asap2IfDataUDS);
				data = GetIfDataUDS();
			} else if (this.Name.Equals("XCP") || this.Name.Equals("XCPplus")) {
				if_type = typeof(Asap2IfDataXCP);
				data = GetIfDataXCP();
			} else if (this.Name.Equals("VISION")) {
				if_type = typeof(Asap2IfDataVISION);
				data = GetIfDataVISION();
			} else if (this.Name.Equals("ASAP1B_MCMESS")) {
				if_type = typeof(Asap2IfDataMCMESS);
				data = GetIfDataMCMESS();
			} else {
				if_type = null;
				data = null;
			}
			return data;
		}
	}
}
