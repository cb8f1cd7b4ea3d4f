/*
 * Checks DbcParser on the engine.dbc sample. ParseFile gives messages with their signals,
 * comments, receivers and value tables, WriteFile writes them so that a second parse gives the
 * same fields, and DbcSignal turns frame bytes into raw and physical values. WithCulture runs one
 * step under another current culture and restores the old culture even when that step throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DalnoBex.StdLib;
using Xunit;

namespace CANCfgLib.Tests
{
    public class DbcTests
    {
        private static T WithCulture<T>(string name, Func<T> run)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(name);
            try
            {
                return run();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ParsesMessagesAndSignals()
        {
            // A parser that read numbers with the current culture would misread 0.25 and 16383.75
            // under de-DE, where the dot groups digits.
            DbcMessage[] msgs = WithCulture("de-DE", () => DbcParser.ParseFile("Data/engine.dbc"));

            Assert.Equal(2, msgs.Length);
            DbcMessage engine = msgs[0];
            Assert.Equal(291u, engine.Id);
            Assert.Equal("EngineData", engine.Name);
            Assert.Equal(8, engine.Length);
            Assert.Equal("Engine", engine.Transmitter);
            Assert.Equal("Engine values", engine.Comment);
            DbcSignal speed = engine.SignalDict["EngineSpeed"];
            Assert.Equal(new[] { "Gateway", "Dash", "Logger" }, speed.Receivers);
            Assert.Equal("Crank speed", speed.Comment);
            Assert.Equal(0.25, speed.Factor);
            Assert.Equal(16383.75, speed.Max);
            Assert.Equal("rpm", speed.Unit);
            Assert.Equal(DbcSignal.ValueTypeT.SIGNED_INT, engine.SignalDict["Temp"].ValueType);
            Assert.Equal(-40, engine.SignalDict["Temp"].Offset);
            Assert.Equal(DbcSignal.ValueTypeT.IEEE_FLOAT, engine.SignalDict["Ratio"].ValueType);

            // GetMessageDict keys messages by Id as stored; 0x80001100 keeps bit 31, the DBC mark
            // of an extended id, which IsExtId also reports in ChecksIds.
            DbcMessage ext = DbcParser.GetMessageDict(msgs)[0x80001100];
            Assert.Equal("ExtStatus", ext.Name);
            Assert.Equal(-1, ext.SignalDict["Mode"].Multiplexer);
            // Multiplexer alone does not tell whether a signal is multiplexed: Level has 0 yet
            // IsMultiplexed is true, so both are checked.
            Assert.Equal(1, ext.SignalDict["Value"].Multiplexer);
            DbcSignal level = ext.SignalDict["Level"];
            Assert.Equal((0, true, 1.0, 255.0), (level.Multiplexer, level.IsMultiplexed, level.Factor, level.Max));
            Assert.False(engine.SignalDict["Temp"].IsMultiplexed);
            Assert.Equal(DbcSignal.ByteOrderT.BIG_ENDIAN, ext.SignalDict["Value"].ByteOrder);
            Assert.Equal(new Dictionary<long, string> { { 0, "Off" }, { 1, "Run" }, { 2, "Fault" } }, ext.SignalDict["Mode"].ValueTable);
        }

        [Fact]
        public void WriteFileThenParseFileGivesSameMessages()
        {
            DbcMessage[] msgs = DbcParser.ParseFile("Data/engine.dbc");
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out.dbc");

            // The file is written under de-DE and read back under the test's own culture, so the
            // writer must format numbers without the current culture.
            Assert.True(WithCulture("de-DE", () => DbcParser.WriteFile(file, msgs)));
            DbcMessage[] back = DbcParser.ParseFile(file);

            Assert.Equal(msgs.Select(m => (m.Id, m.Name, m.Length, m.Transmitter, m.Comment)),
                back.Select(m => (m.Id, m.Name, m.Length, m.Transmitter, m.Comment)));
            // describe joins every signal field into one string, so a failed comparison shows
            // which signal and field differ.
            Func<DbcSignal, string> describe = s => string.Join("|", s.Name, s.Multiplexer, s.IsMultiplexed, s.StartBit, s.SignalSize, s.ByteOrder, s.ValueType,
                s.Factor, s.Offset, s.Min, s.Max, s.Unit, s.Comment, string.Join(",", s.Receivers), string.Join(",", s.ValueTable));
            Assert.Equal(msgs.SelectMany(m => m.Signals).Select(describe), back.SelectMany(m => m.Signals).Select(describe));

            // A signal with no receivers is written with the DBC placeholder receiver name, which
            // parses back as that single receiver.
            msgs[0].SignalDict["Ratio"].Receivers.Clear();
            Assert.True(DbcParser.WriteFile(file, msgs));
            Assert.Equal(new[] { "Vector__XXX" }, DbcParser.ParseFile(file)[0].SignalDict["Ratio"].Receivers);
        }

        [Fact]
        public void DecodesSignalsFromFrameBytes()
        {
            DbcMessage[] msgs = DbcParser.ParseFile("Data/engine.dbc");
            DbcMessage engine = msgs[0];
            DbcMessage ext = msgs[1];
            // Traced: EngineSpeed is bytes 0x10 0x27 read little-endian, 0x2710 = 10000, and times
            // 0.25 that is 2500; Temp is byte 0xF6 as signed 8 bits, -10, and plus the offset -40
            // that is -50.
            byte[] frame = new byte[] { 0x10, 0x27, 0xF6, 0, 0, 0, 0, 0xAB };

            Assert.Equal(10000ul, engine.SignalDict["EngineSpeed"].GetRawValue(frame));
            Assert.Equal(2500, engine.SignalDict["EngineSpeed"].GetPhyValue(frame));
            Assert.Equal(-10L, engine.SignalDict["Temp"].GetRawValue(frame));
            Assert.Equal(-50, engine.SignalDict["Temp"].GetPhyValue(frame));

            byte[] float_frame = new byte[8];
            // The float fills bytes 4 to 7 in the byte order BitConverter uses on the host.
            Array.Copy(BitConverter.GetBytes(-1.5f), 0, float_frame, 4, 4);
            Assert.Equal(-1.5, engine.SignalDict["Ratio"].GetPhyValue(float_frame));

            DbcSignal value = ext.SignalDict["Value"];
            // Value is big-endian over bytes 1 and 2, raw 0x1234 = 4660, and 466 is a tenth of
            // that; the precision 6 absorbs rounding.
            Assert.Equal(0x1234ul, value.GetRawValue(new byte[] { 0, 0x12, 0x34, 0, 0, 0, 0, 0 }));
            Assert.Equal(466.0, value.GetPhyValue(new byte[] { 0, 0x12, 0x34, 0, 0, 0, 0, 0 }), 6);
            // For MDF the Motorola signal is placed at bit 8, where byte 1 begins.
            Assert.Equal(8u, value.MdfBitPosition);
            Assert.Equal(9u, value.MdfDataType);
            Assert.Equal(CNBlock.SignalDataTypeT.UINT_MOTOROLA, value.MdfSigType);
            Assert.Equal(2u, engine.SignalDict["Ratio"].MdfDataType);
            Assert.Equal(CNBlock.SignalDataTypeT.FLOAT, engine.SignalDict["Ratio"].MdfSigType);

            // A new signal reads in Intel order, so StartBit 56 with size 8 takes the last byte,
            // 0xAB; in big-endian order StartBit 7 is the top bit of byte 0, which gives 0x10.
            DbcSignal last = new DbcSignal();
            last.StartBit = 56;
            last.SignalSize = 8;
            Assert.Equal(0xABul, last.GetRawValue(frame));
            DbcSignal first = new DbcSignal();
            first.StartBit = 7;
            first.SignalSize = 8;
            first.ByteOrder = DbcSignal.ByteOrderT.BIG_ENDIAN;
            Assert.Equal(0x10ul, first.GetRawValue(frame));

            DbcSignal mode = ext.SignalDict["Mode"];
            // A number missing from the value table gives null, and the text overload maps a name
            // back to its number.
            Assert.Equal("Run", mode.ValueTableItem(1));
            Assert.Null(mode.ValueTableItem(7));
            Assert.Equal(2L, mode.ValueTableItem("Fault"));
        }

        [Fact]
        public void ChecksIds()
        {
            DbcMessage[] msgs = DbcParser.ParseFile("Data/engine.dbc");
            DbcMessage invalid = new DbcMessage();
            invalid.Id = 0x800;

            Assert.True(msgs[0].IsValidId);
            Assert.False(msgs[0].IsExtId);
            Assert.True(msgs[1].IsValidId);
            Assert.True(msgs[1].IsExtId);
            // 0x800 exceeds 0x7FF, the largest 11-bit id, and lacks the extended flag, so it is
            // invalid.
            Assert.False(invalid.IsValidId);
            Assert.False(new DbcMessage().IsValidId);
            Assert.False(msgs[0].IsRemote);
        }
    }
}
