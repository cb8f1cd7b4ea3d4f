/*
 * Checks the ASAP2 reader against the engine.a2l sample. Asap2DataModel builds a project whose
 * module links compu methods, measurements, characteristics, functions and axis points by name.
 * Asap2Parser gives the raw tree of /begin and /end blocks, which the path and keyword searches
 * walk. Each IF_DATA block is read into protocol settings by a reader that gives null for a block
 * of another protocol. ParseEngine asserts that the file parses and returns the first module, so a
 * parse failure stops every test that uses it at that point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DalnoBex.StdLib;
using Xunit;

namespace CANCfgLib.Tests
{
    public class A2lTests
    {
        private static Asap2Module ParseEngine()
        {
            Asap2DataModel model = new Asap2DataModel();
            Assert.True(model.ParseFile("Data/engine.a2l"));
            return model.Project.Modules[0];
        }

        [Fact]
        public void ModelJoinsTablesMethodsAndMeasurements()
        {
            Asap2DataModel model = new Asap2DataModel();
            Assert.True(model.ParseFile("Data/engine.a2l"));

            // The version is read as its two numbers, major then minor, as in the "ASAP2_VERSION 1
            // 61" line used further down.
            Assert.Equal(new[] { 1, 61 }, model.ASAP2_VERSION);
            Assert.Equal("Engine test project", model.Project.LongIdentifier);
            Assert.Equal("Header comment", model.Project.Header.Comment);
            Assert.Equal("V1.2", model.Project.Header.VERSION);
            Assert.Equal("P42", model.Project.Header.PROJECT_NO);

            Asap2Module module = Assert.Single(model.Project.Modules);
            Assert.Equal(Asap2ByteOrder.MSB_FIRST, module.ModCommon.BYTE_ORDER);
            // These counts hold for the sample file as a whole, so adding or removing a block
            // there breaks them; the four measurements include Orphan, whose conversion method
            // does not exist.
            Assert.Equal(4, module.Measurements.Count);
            Assert.Single(module.Characteristics);
            Assert.Equal(5, module.CompuMethods.Count);
            Assert.Single(module.AxisPts);
            Assert.Single(module.RecordLayout);
            Assert.Equal(6, module.IFData.Count);

            // COEFFS_LINEAR keeps a and b of phys = a * raw + b, so with 0.25 and 0 a raw 100
            // gives 25.
            Assert.Equal(new[] { 0.25, 0 }, module.CompuMethods["CM_Linear"].COEFFS_LINEAR);
            // CompuTable is typed by the kind of table: numeric pairs, value-to-text pairs or
            // ranges-to-text, and Assert.IsType fails if the wrong kind is built.
            Asap2CompuTab tab = Assert.IsType<Asap2CompuTab>(module.CompuMethods["CM_Tab"].CompuTable);
            Assert.Equal(new double[] { 0, 255 }, tab.InVal);
            Assert.Equal(new double[] { -40, 215 }, tab.OutVal);
            Assert.Equal(-50, tab.DEFAULT_VALUE_NUMERIC);
            Asap2CompuVTab vtab = Assert.IsType<Asap2CompuVTab>(module.CompuMethods["CM_Gear"].CompuTable);
            Assert.Equal(new[] { "Neutral", "First", "Second" }, vtab.OutVal);
            Assert.Equal("Invalid", vtab.DEFAULT_VALUE);
            Asap2CompuVTabRange range = Assert.IsType<Asap2CompuVTabRange>(module.CompuMethods["CM_Level"].CompuTable);
            // InValMin, InValMax and OutVal line up by index: raw 0 to 9 maps to Low and 10 to 255
            // to High.
            Assert.Equal(new double[] { 0, 10 }, range.InValMin);
            Assert.Equal(new double[] { 9, 255 }, range.InValMax);
            Assert.Equal(new[] { "Low", "High" }, range.OutVal);

            Asap2Measurement speed = module.Measurements["EngineSpeed"];
            // Assert.Same proves the conversion is resolved by name to the object held in
            // CompuMethods, not to a copy.
            Assert.Same(module.CompuMethods["CM_Linear"], speed.Conversion);
            Assert.Equal(Asap2DataType.UWORD, speed.Datatype);
            Assert.Equal(4, speed.BitOffset);
            Assert.Equal(8, speed.BitLength);
            Assert.Equal(0x20001000u, speed.ECU_ADDRESS);
            Assert.Equal(2u, speed.ECU_ADDRESS_EXTENSION);
            Assert.Equal(Asap2ByteOrder.MSB_FIRST, speed.BYTE_ORDER);
            // Gear's byte order differs from the module-wide MSB_FIRST, so a measurement keeps its
            // own BYTE_ORDER rather than taking the module's.
            Assert.Equal(Asap2ByteOrder.MSB_LAST, module.Measurements["Gear"].BYTE_ORDER);
            Assert.Equal(6, module.Measurements["Temps"].ARRAY_SIZE);
            Assert.Equal(48, module.Measurements["Temps"].BitLength);

            Asap2Characteristic curve = module.Characteristics["IdleCurve"];
            // ReadOnly comes from the READ_ONLY entry, which also stays in the characteristic's
            // raw Data that AxisDescrOfCharacteristic searches.
            Assert.True(curve.ReadOnly);
            Assert.Equal(Asap2DataType.CURVE, curve.Type);
            Assert.Equal(0x8000u, curve.Address);

            Asap2Function function = module.Functions["Idle"];
            // Function references stay as name strings rather than links to measurement or
            // characteristic objects.
            Assert.Equal(new[] { "IdleCurve" }, function.DefCharacteristic);
            Assert.Equal(new[] { "EngineSpeed", "Temps" }, function.InMeasurement);
            Assert.Equal(new[] { "Gear" }, function.OutMeasurement);
            Assert.Equal("Idle control", function.Desc);
            Assert.Equal("temperature axis", module.AxisPts["AP_Temp"].LongIdentifier);
            Assert.Equal(0x9000u, module.AxisPts["AP_Temp"].Address);

            // Both XCP and CCP blocks are present; FindProtocolType answers XCP, which is also the
            // first entry of ProtocolTypeList.
            Assert.Equal(Asap2ProtocolType.XCP, module.FindProtocolType());
            Assert.Equal(new[] { Asap2ProtocolType.XCP, Asap2ProtocolType.CCP }, module.ProtocolTypeList());

            XmlSerializer xml = new XmlSerializer(typeof(Asap2DataType));
            StringWriter writer = new StringWriter();
            xml.Serialize(writer, Asap2DataType.CUBOID);
            Assert.Equal(Asap2DataType.CUBOID, xml.Deserialize(new StringReader(writer.ToString())));
        }

        [Fact]
        public void ModelReadsDecimalPointsWhateverTheCulture()
        {
            // Under de-DE the comma is the decimal separator and the dot groups digits, so a
            // parser using the current culture would read a number such as 0.25 as 25 or fail; the
            // finally block restores the old culture even when the assert throws.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(new[] { 0.25, 0 }, ParseEngine().CompuMethods["CM_Linear"].COEFFS_LINEAR);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ModelKeepsModuleWithUnknownMethodAndRefusesTextWithoutProject()
        {
            // Orphan names CM_Missing, which is not among the compu methods; the measurement is
            // still kept, with ConversionName as written and a Conversion whose Name is empty
            // instead of null, and the module's one function is still read.
            Asap2Module module = ParseEngine();
            Asap2Measurement orphan = module.Measurements["Orphan"];
            Assert.Equal("CM_Missing", orphan.ConversionName);
            Assert.Equal("", orphan.Conversion.Name);
            Assert.Single(module.Functions);

            Asap2DataModel model = new Asap2DataModel();
            // Text with a MODULE but no PROJECT makes ParseString return false and leaves Project
            // null, while Data still holds the raw tree.
            Assert.False(model.ParseString("ASAP2_VERSION 1 61\n/begin MODULE M \"no project\" /end MODULE\n"));
            Assert.Null(model.Project);
            Assert.NotNull(model.Data);
        }

        [Fact]
        public void AxisDescrOfCharacteristic()
        {
            List<Asap2Data> data = ParseEngine().Characteristics["IdleCurve"].Data;
            Asap2AxisDescr axis = new Asap2AxisDescr();

            // TryParse fills the reader from one raw AXIS_DESCR entry; the conversion stays a
            // name, and the limits -40 and 215 equal the outputs of CM_Tab.
            Assert.True(axis.TryParse(data.Single(d => d.Name == "AXIS_DESCR")));
            Assert.Equal(Asap2AxisType.STD_AXIS, axis.Attribute);
            Assert.Equal("Temps", axis.InputQuantity);
            Assert.Equal("CM_Tab", axis.Conversion);
            Assert.Equal(4u, axis.MaxAxisPoints);
            Assert.Equal(-40, axis.LowerLimit);
            Assert.Equal(215, axis.UpperLimit);
            // A reader refuses an entry of another keyword: the axis description rejects
            // READ_ONLY, and Asap2AxisPts rejects AXIS_DESCR.
            Assert.False(axis.TryParse(data.Single(d => d.Name == "READ_ONLY")));
            Assert.False(new Asap2AxisPts().TryParse(data.Single(d => d.Name == "AXIS_DESCR")));
        }

        [Fact]
        public void RawTreeOfText()
        {
            // The block comment and the // comment each hide a /begin MODULE, and each doubled
            // quote inside the project's string stands for one quote, so only M1 and M2 may be
            // read.
            string text = "/* block comment /begin MODULE X \"x\" /end MODULE */\n"
                + "/begin PROJECT P \"say \"\"hi\"\"\" // line comment /begin MODULE Y\n"
                + "  /begin MODULE M1 \"first\" /end MODULE\n"
                + "  /begin MODULE M2 \"second\" ECU_ADDRESS 0x10 /end MODULE\n"
                + "/end PROJECT\n";
            Asap2Data root = new Asap2Parser().ParseString(text);

            // The root holds only PROJECT, whose two values are its name and the unescaped long
            // identifier.
            Asap2Data project = Assert.Single(root.Data);
            Assert.Equal(2, project.Values.Count);
            Assert.Equal("say \"hi\"", project.Values[1].ToString());
            // A path is keywords joined by slashes, followed down from the given block; a path
            // that matches nothing gives an empty list, not null.
            Assert.Equal(2, root.GetDataList("PROJECT/MODULE").Count);
            Assert.Empty(root.GetDataList("HEADER/MODULE"));
            // GetDataDict keys each block by its first value, the name.
            Dictionary<string, Asap2Data> modules = root.GetDataDict("PROJECT/MODULE");
            Assert.Equal(new[] { "M1", "M2" }, modules.Keys);
            // Dump writes /begin and the keyword, then each value and each child on its own
            // tab-indented line, with a keyword's values on the same line as the keyword, and
            // every line ended by CRLF.
            Assert.Equal("/begin MODULE\r\n\tM2\r\n\t\"second\"\r\n\tECU_ADDRESS 0x10\r\n/end MODULE\r\n", modules["M2"].Dump());

            Asap2DataModel model = new Asap2DataModel();
            // Given an index and a text, FindAsapData finds the block whose value at that index
            // equals the text and returns the tree's own object; the two-argument form finds
            // ECU_ADDRESS two levels below root and keeps its value as the text 0x10, or gives
            // null for a keyword that is absent.
            Assert.Same(modules["M2"], model.FindAsapData("MODULE", 0, "M2", root));
            Assert.Equal("0x10", model.FindAsapData("ECU_ADDRESS", root).Values[0].Value);
            Assert.Null(model.FindAsapData("HEADER", root));
        }

        [Fact]
        public void ReadsCcp()
        {
            // Sources and rasters come back as lists; source 1 points at raster 1 through Raster,
            // and that raster's ShortName equals the source's Name.
            Asap2IfDataCCP ccp = ParseEngine().IFData["ASAP1B_CCP"].GetIfDataCCP();

            Assert.Equal(0x201u, ccp.CcpVersion);
            Assert.Equal(0x202u, ccp.BlobVersion);
            Assert.Equal(0x200u, ccp.CanTxId);
            Assert.Equal(0x201u, ccp.CanRxId);
            Assert.Equal(1u, ccp.StationAddress);
            // The CCP and XCP readers give the BYTE_ORDER_ members of Asap2ByteOrder, while
            // MOD_COMMON, measurements and the diagnostic services reader give MSB_FIRST or
            // MSB_LAST.
            Assert.Equal(Asap2ByteOrder.BYTE_ORDER_MSB_FIRST, ccp.ByteOrder);
            Assert.Equal(500000u, ccp.BAUDRATE);
            Assert.Equal(75u, ccp.SAMPLE_POINT);
            Assert.Equal(8u, ccp.BTL_CYCLES);
            Assert.Equal(2, ccp.Sources.Count);
            Asap2IfDataCCP.Source source = ccp.Sources[1];
            Assert.Equal("100ms", source.Name);
            Assert.Equal(5, source.PeriodUnitCSE);
            Assert.Equal(4, source.Length);
            Assert.Equal(0x211u, source.CanId);
            Assert.Equal(8, source.FirstPID);
            Assert.Equal(1, source.Raster);
            Assert.Equal(2, ccp.Rasters.Count);
            Assert.Equal("100ms raster", ccp.Rasters[1].Name);
            Assert.Equal("100ms", ccp.Rasters[1].ShortName);
            Assert.Equal(5, ccp.Rasters[1].ScaleUnitCSE);
        }

        [Fact]
        public void ReadsXcp()
        {
            Asap2IfDataXCP xcp = ParseEngine().IFData["XCP"].GetIfDataXCP();

            Assert.Equal(new[] { "GET_COMM_MODE_INFO", "SET_MTA" }, xcp.protocolLayer.OptionalCmd);
            Assert.Equal(0, xcp.DAQ.DaqMode);
            Assert.Equal(12u, xcp.DAQ.MaxDAQ);
            Assert.Equal(2u, xcp.DAQ.MaxEventChannel);
            Asap2IfDataXCP.XcpOnCANParam can = xcp.XCP_ON_CAN;
            Assert.Equal(0x100u, can.Version);
            Assert.Equal(0x100u, can.CAN_ID_BROADCAST);
            Assert.Equal(0x200u, can.CAN_ID_MASTER);
            Assert.Equal(0x300u, can.CAN_ID_SLAVE);
            Assert.False(can.NO_CAN_ID);
            Assert.Equal(500000u, can.BAUDRATE);
            Assert.Equal("SINGLE", can.SAMPLE_RATE);
            Assert.Equal(Asap2ByteOrder.BYTE_ORDER_MSB_LAST, can.ByteOrder);
            Assert.Equal(2, can.EVENT.Count);
            Assert.Equal("100ms", can.EVENT[1].Name);
            Assert.Equal("DAQ", can.EVENT[1].EventType);
            Assert.Equal(100u, can.EVENT[1].TimeCycle);
            Assert.Equal(1u, can.EVENT[1].Priority);
            Assert.Equal(new Dictionary<uint, uint> { { 0, 0x310 }, { 1, 0x311 } }, can.DAQ_LIST_CAN_ID);
            Assert.Equal(2, can.DAQ_LIST.Count);
            Assert.Equal(3u, can.DAQ_LIST[1].MAX_ODT);
            Assert.Equal(5u, can.DAQ_LIST[1].FIRST_PID);
            Assert.Equal(1u, can.DAQ_LIST[1].EVENT_FIXED);

            // In this inline text, DAQ DYNAMIC gives DaqMode 1 against 0 for the sample, MaxDAQ
            // 0x10 reads as 16, and an XCP_ON_CAN block without CAN_ID entries sets NO_CAN_ID.
            Asap2DataModel model = new Asap2DataModel();
            model.ParseString("/begin PROJECT P \"\" /begin MODULE M \"\" /begin IF_DATA XCP /begin DAQ DYNAMIC 0x10 0x01 0x00 /end DAQ"
                + " /begin XCP_ON_CAN 0x0100 BAUDRATE 500000 /end XCP_ON_CAN /end IF_DATA /end MODULE /end PROJECT");
            Asap2IfDataXCP dynamic = model.Project.Modules[0].IFData["XCP"].GetIfDataXCP();
            Assert.Equal(1, dynamic.DAQ.DaqMode);
            Assert.Equal(16u, dynamic.DAQ.MaxDAQ);
            Assert.True(dynamic.XCP_ON_CAN.NO_CAN_ID);
        }

        [Fact]
        public void ReadsKwp2000()
        {
            Asap2IfDataKWP2000 kwp = ParseEngine().IFData["ASAP1B_KWP2000"].GetIfDataKWP2000();

            Assert.Equal(0x00020103u, kwp.BlobVersion);
            Assert.Equal("KWP2000_V1.0", kwp.KwpVersion);
            Assert.Equal((Asap2ByteOrder)1, kwp.ByteOrder);
            Assert.Equal("PWM", kwp.K_LINE.StimulationMode);
            Assert.Equal(0x10u, kwp.K_LINE.EcuAddress);
            Assert.Equal(0xF1u, kwp.K_LINE.TesterAddress);
            Assert.Equal(new uint[] { 10400, 9600 }, kwp.K_LINE.Baud);
            Assert.Equal(new uint[] { 1, 2 }, kwp.K_LINE.DiagMode);
            Assert.Equal(new uint[] { 5, 0 }, kwp.K_LINE.BdPara);
        }

        [Fact]
        public void ReadsDiagnosticServices()
        {
            Asap2IfDataUDS uds = ParseEngine().IFData["ASAP1B_DIAGNOSTIC_SERVICES"].GetIfDataUDS();

            Assert.Equal(0x100u, uds.BlobVersion);
            Assert.Equal("UDS", uds.KwpVersion);
            Assert.Equal(Asap2ByteOrder.MSB_LAST, uds.ByteOrder);
            // SessionName and SessionCode line up by index: Default is 1 and Extended is 3.
            Assert.Equal(new[] { "Default", "Extended" }, uds.SessionName);
            Assert.Equal(new uint[] { 1, 3 }, uds.SessionCode);
            Assert.Equal(500000u, uds.CAN_Baud);
            Assert.Equal(0x7DEu, uds.CAN_RespId);
            Assert.Equal(0x7D6u, uds.CAN_ReqId);
        }

        [Fact]
        public void ReadsVisionAndMcmess()
        {
            Asap2Module module = ParseEngine();
            Asap2IfDataVISION vision = module.IFData["VISION"].GetIfDataVISION();
            Assert.Equal("500", Assert.Single(vision.DEVICE_SETTING, s => s.Key == "CLOCK_PERIOD").Value);

            Asap2IfDataMCMESS mcmess = module.IFData["ASAP1B_MCMESS"].GetIfDataMCMESS();
            Assert.Equal(0x00010101u, mcmess.BlobVersion);
            Assert.Equal(1u, mcmess.KOMKEN);
            Assert.Equal(0x11u, mcmess.MCTGT);
            Assert.Equal("mc.ini", mcmess.MCINI);
            Assert.Equal(2u, mcmess.WFSIDLE0);
            Assert.Equal(3u, mcmess.WFSIDLE1);
            Assert.Equal(4u, mcmess.WFS5B);
            Assert.Equal((Asap2ByteOrder)0, mcmess.BYTE_ORDER);
        }

        [Fact]
        public void ReadersReturnNullForAnotherProtocol()
        {
            Asap2Module module = ParseEngine();
            Asap2IfData xcp = module.IFData["XCP"];
            Asap2IfData ccp = module.IFData["ASAP1B_CCP"];

            // A typed reader gives null for a block of another protocol instead of throwing.
            Assert.Null(xcp.GetIfDataCCP());
            Assert.Null(xcp.GetIfDataKWP2000());
            Assert.Null(xcp.GetIfDataUDS());
            Assert.Null(xcp.GetIfDataVISION());
            Assert.Null(xcp.GetIfDataMCMESS());
            Assert.Null(ccp.GetIfDataXCP());

            Type type;
            // GetIfData picks the reader for the block and reports the chosen type through its out
            // parameter.
            Assert.IsType<Asap2IfDataCCP>(ccp.GetIfData(out type));
            Assert.Equal(typeof(Asap2IfDataCCP), type);
            Assert.IsType<Asap2IfDataUDS>(module.IFData["ASAP1B_DIAGNOSTIC_SERVICES"].GetIfData(out type));
            Assert.Equal(typeof(Asap2IfDataUDS), type);

            Asap2DataModel model = new Asap2DataModel();
            // A block named XCPplus is still read by the XCP reader.
            model.ParseString("/begin PROJECT P \"\" /begin MODULE M \"\" /begin IF_DATA XCPplus"
                + " /begin XCP_ON_CAN 0x0100 BAUDRATE 500000 /end XCP_ON_CAN /end IF_DATA /end MODULE /end PROJECT");
            Assert.Equal(500000u, Assert.IsType<Asap2IfDataXCP>(model.Project.Modules[0].IFData["XCPplus"].GetIfData(out type)).XCP_ON_CAN.BAUDRATE);
            Assert.Equal(typeof(Asap2IfDataXCP), type);
        }
    }
}
