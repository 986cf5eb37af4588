using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Seal.Modbus;
using Seal.Schema;
using Xunit;

namespace Seal.Tests
{
    public class SchemaTests
    {
        /// <summary>
        /// The test model is read from the folder the tests run from.
        /// </summary>
        static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test_model.xml");

        // the model, and what loading it logged
        static SchemaModel load(out string log, string file = null)
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try { return new SchemaModel(file ?? path); }
            finally { Console.SetOut(console); log = captured.ToString(); }
        }

        // the tag's text written to its request, as the device would read it back
        static string roundTrip(SchemaModel model, string name, string text)
        {
            SchemaRtuTag tag = model.GetTag(name);
            tag.ParseValue(text);
            int[] registers = tag.GetRequest().GetWriteBuffer();
            tag.GetRequest().SetReadBuffer(ref registers);
            return tag.GetValue();
        }

        [Fact]
        public void ModelLoadsAndLogsWhatItLeavesOut()
        {
            string log;
            SchemaModel model = load(out log);
            // Bad parts are left out and logged, yet the rest still loads as legal.
            Assert.True(model.IsLegal);
            Assert.Contains("Debug None RtuModel: Duplicate Tag T.U16", log);
            Assert.Contains("RtuModel: TYPEDEF NULL Definition Error", log);
            Assert.Contains("RtuModel: TYPEDEF U16 Duplicate Error", log);
            Assert.True(model.GetPointDataType("U16").IsUnsigned);  // the first
            Assert.Contains("Error None S32: Code 2 != Key S16", log);
            Assert.Contains("Error None Type Conversion Error U16 --> F64", log);
            Assert.Contains("RtuModel: Duplicate Symbol DEV.MODE.A", log);
            Assert.Contains("RtuModel: CLASS DEV Duplicate Error", log);
            Assert.Contains("RtuModel: CLASS NULL Definition Error", log);
            // A tag without a mode is dropped.
            Assert.Null(model.GetTag("T.NOMODE"));
            Assert.Equal(12, model.GetTagRequestAddress("T.U16"));
            Assert.Equal("Device", model.GetClass("DEV").Label);

            // A missing file gives a model that is not legal, and only an error is logged.
            Assert.False(load(out log, path + ".none").IsLegal);
            Assert.StartsWith("Error None ", log);
        }

        [Fact]
        public void HeaderReadsAndWritesItsAttributes()
        {
            string log;
            SchemaModelHeader header = load(out log).Header;
            Assert.True(header.IsLegal);
            Assert.Equal("rtu_3600_0201_0100_3.xml", header.FileName);
            Assert.Equal("Test 2.1.0", header.RevisionLabel);
            Assert.Equal("Test 2.1.0 Model 1.0:3 " + SchemaHelper.ConvertEpochToDatetime(1700000000), header.Description);
            // 0 means the options match: the header's options and the code's are both 3.
            Assert.Equal(0, header.CompareOptions(new SchemaInfoCode(0x0802, 3600, 201, 30005, 100, 3)));

            XmlDocument xdoc = new XmlDocument();
            XmlElement node = xdoc.CreateElement("MODEL");
            header.WriteAttributesToXml(node);
            // Attribute values in order: Target, Label, Code, Revision, Model, options.
            Assert.Equal("TEST|Test|360.0|2.1|1.0|3", string.Join("|", node.Attributes.Cast<XmlAttribute>().Select(a => a.Value)));

            xdoc.LoadXml("<MODEL MachineId=\"0x0802\" Code=\"360.0\" Revision=\"2.1\" Model=\"1.0\" Label=\"Test\"/>");
            header = new SchemaModelHeader(xdoc.DocumentElement);
            // Without Target the header is not legal, its options are -1, and comparing them gives
            // -6.
            Assert.False(header.IsLegal);
            Assert.Equal("UNDEF", header.RevisionLabel);
            Assert.Equal(-1, header.Info.OPTIONS);
            Assert.Equal(-6, header.CompareOptions(new SchemaInfoCode()));

            xdoc.LoadXml("<MODEL MachineId=\"0x0802\" Code=\"360.0\" Revision=\"2.1\" Model=\"1.0\" Target=\"TEST\" Label=\"Test\"/>");
            Assert.Equal("Test 2.1.0 Model 1.0", new SchemaModelHeader(xdoc.DocumentElement).Description);  // no time
        }

        [Fact]
        public void ClassObjectAndFieldLookups()
        {
            string log;
            SchemaModel model = load(out log);
            SchemaClass cls = model.GetClass("DEV");
            SchemaObject obj = cls.Objects.Single();
            Assert.Equal("T.U16", obj.GetFieldTagName("U16"));
            Assert.Equal("T.STRUCT.B", obj.GetFieldTagName("STRUCT", "B"));
            Assert.Equal("T.STRUCT.A", obj.GetFieldTagName("STRUCT", 0));
            Assert.Equal("T.STRUCT.A", obj.GetFieldTagName("STRUCT", 0, 1));
            Assert.Null(obj.GetFieldTagName("NONE"));
            Assert.True(obj.ExistsTag("STRUCT", "A"));
            Assert.False(obj.ExistsTag("STRUCT", "C"));
            Assert.True(obj.ExistsPoint("P1"));
            Assert.Same(model.GetPointDataType("U16"), obj.Points[0].DataType);
            Assert.True(obj.ExistsCondition("LOW"));
            Assert.Equal("Device 1 Low", obj.Conditions[0].Label);
            Assert.Equal(5u, cls.Conditions.Single().Code);
            Assert.Equal("Alarm ALARM", cls.Conditions.Single().Label);  // a class condition has no object
            // The class action's code is 0x10000.
            Assert.Equal(0x10000u, cls.Actions.Single().GetCode());

            SchemaFunction function = cls.Functions.Single();
            Assert.Equal(3, function.GetInterfaceIndex("SENSOR"));
            Assert.Equal(-1, function.GetInterfaceIndex("ACTUATOR"));
            Assert.Equal(FunctionInSignatureType.Range, function.InSignature);
            Assert.Equal(FunctionOutSignatureType.P2, function.OutSignature);
            Assert.Equal(FunctionReturnSignatureType.State, function.ReturnSignature);
            Assert.True(function.IsMultiplexable);

            // Remove sets the class's lists to null.
            model.Remove();
            Assert.Null(cls.Conditions);
            Assert.Null(cls.Bitfields);
            Assert.Null(cls.Enumerations);
        }

        [Fact]
        public void SymbolsOptionsActionsAndTypes()
        {
            string log;
            SchemaModel model = load(out log);
            SchemaClass cls = model.GetClass("DEV");
            SchemaObject obj = cls.Objects[0];
            Assert.Equal(2u, model.GetSymbolValue("DEV.MODE.B"));
            Assert.Equal(1u, obj.GetSymbolValue("DEV.MODE.A"));  // the first of two
            // An unknown symbol gives 0, so ExistsSymbolValue is needed to tell it from a real 0.
            Assert.Equal(0u, model.GetSymbolValue("DEV.NONE"));
            Assert.False(model.ExistsSymbolValue("DEV.NONE"));

            Assert.True(obj.IsOptionDefined("DEV.OPT.ON"));
            Assert.False(obj.IsOptionDefined("DEV.OPT.OFF"));
            Assert.Equal(4u, obj.GetOptionValue("DEV.OPT.ON"));
            Assert.True(obj.ExistsOption("DEV.OPT.OFF"));
            Assert.True(obj.ExistsOption("DEV.STATE.RUN"));
            Assert.False(obj.ExistsOption("DEV.NONE"));

            Assert.Equal(0x20001u, obj.GetActionCode("START"));
            Assert.Equal(0u, obj.GetActionCode("SEL8"));  // not a CODE action
            // The action's code sits above 16 argument bits. One byte argument goes in the high
            // byte (5 gives 0x30500), a U16 fills both bytes (0x41234), and two bytes go high then
            // low (0x50203). A wrong number of arguments gives 0.
            Assert.Equal(0x30500u, obj.Actions[1].GetCode(5));
            Assert.Equal(0x41234u, obj.Actions[2].GetCode(0x1234));
            Assert.Equal(0x50203u, obj.Actions[3].GetCode(2, 3));
            Assert.Equal(0u, obj.Actions[1].GetCode(2, 3));

            SchemaBitfield mode = cls.GetBitfield("MODE");
            // B has the value 2: 1 | 2 = 3. Clearing A, which has the value 1, from 3 leaves 2.
            Assert.Equal(3u, mode.SetFlag("B", 1));
            Assert.Equal(2u, mode.ClearFlag("A", 3));
            Assert.Equal(2u, cls.GetEnumeration("STATE").GetItemValue("RUN"));

            // Widening is convertible, narrowing is not.
            Assert.True(model.GetPointDataType("U16").IsConvertibleTo(model.GetPointDataType("U32")));
            Assert.False(model.GetPointDataType("U32").IsConvertibleTo(model.GetPointDataType("U16")));
            Assert.Null(model.GetPointDataType("F64"));
            SchemaPointDataType flag = model.GetPointDataType("BOOL");
            Assert.Equal("0 1 0", flag.MinValue + " " + flag.MaxValue + " " + flag.MaxDecimalPlaces);
        }

        [Fact]
        public void TagAddresses()
        {
            string log;
            SchemaModel model = load(out log);
            Assert.Equal(100, model.GetTagRequestAddress("T.ID"));
            // Modicon number = address + 40001: 100 gives 40101. Input registers start at 30001.
            Assert.Equal(40101, model.GetTagModiconEntityNumber("T.ID"));
            Assert.Equal(101, model.GetTagRequestAddress("T.MODICON"));
            Assert.Equal(30101, model.GetTagModiconEntityNumber("T.INPUT"));
            Assert.True(model.GetModbusRequest("T.INPUT").IsReadOnly);
            Assert.Equal(70, model.GetTagRequestAddress("T.STRUCT"));
            // A lookup by table and address returns the same request object as the lookup by name.
            Assert.Same(model.GetModbusRequest("T.STRUCT.ALL"), model.GetModbusRequest(ModbusEntityTable.HoldingRegister, 72));
            Assert.Equal(2, model.GetModbusRequest("T.WHOLE").RequestQuantity);  // not the shorter request at its address
            Assert.Equal(-1, model.GetTagRequestAddress("T.NONE"));
        }

        [Fact]
        public void TagValuesPerType()
        {
            string log;
            SchemaModel model = load(out log);
            Assert.Equal("0x01 0x02", roundTrip(model, "T.U8", "0x01 2"));
            Assert.Equal("0x12", roundTrip(model, "T.U8.LSB", "18"));
            Assert.Equal("0x34", roundTrip(model, "T.U8.MSB", "0x34"));
            // LSB and MSB share one register: 0x34 high, 0x12 low.
            Assert.Equal(new[] { 0x3412 }, model.GetModbusRequest("T.U8.LSB").GetWriteBuffer());
            Assert.Equal("255", roundTrip(model, "T.U16", "0x00FF"));
            Assert.Equal("0x00A5", roundTrip(model, "T.HEX", "165"));
            Assert.Equal("-5", roundTrip(model, "T.S16", "-5"));
            Assert.Equal("4000000000", roundTrip(model, "T.U32", "4000000000"));
            // 4000000000 = 0xEE6B2800, low word first.
            Assert.Equal(new[] { 0x2800, 0xEE6B }, model.GetModbusRequest("T.U32").GetWriteBuffer());
            Assert.Equal("0x12345678", roundTrip(model, "T.FLAGS", "0x12345678"));
            Assert.Equal("-2", roundTrip(model, "T.S32", "-2"));
            Assert.Equal(1.5f.ToString(), roundTrip(model, "T.F32", 1.5f.ToString()));
            Assert.Equal("192.168.1.20", roundTrip(model, "T.IP", "192.168.1.20"));
            // An IP address is also accepted as a hex number: 0xC0A80115 is 192.168.1.21.
            Assert.Equal("192.168.1.21", roundTrip(model, "T.IP", "0xC0A80115"));
            DateTime time = new DateTime(2026, 1, 2, 3, 4, 5);
            Assert.Equal(time.ToString(), roundTrip(model, "T.TIME", time.ToString()));
            // A bare number counts seconds after the epoch zero.
            Assert.Equal(SchemaHelper.EpochZeroDateTime.AddSeconds(60).ToString(), roundTrip(model, "T.TIME", "60"));
            Assert.Equal(2.25.ToString(), roundTrip(model, "T.F64", 2.25.ToString()));
            Assert.Equal("hello", roundTrip(model, "T.TEXT", "\"hello\""));
            Assert.Equal("1 2 3", roundTrip(model, "T.ARRAY", "1 2 3"));
            // A BLOB tag always shows UNDEF.
            Assert.Equal("UNDEF", roundTrip(model, "T.BLOB", "1"));

            uint u32; int s32; float f32; string text;
            Assert.True(model.TryGetTagValueU32("T.U8.MSB", out u32) && u32 == 0x34);
            Assert.True(model.TryGetTagValueU32("T.U32", out u32) && u32 == 4000000000);
            Assert.False(model.TryGetTagValueU32("T.ARRAY", out u32));
            Assert.True(model.TryGetTagValueS32("T.S32", out s32) && s32 == -2);
            Assert.True(model.TryGetTagValueS32("T.S16", out s32) && s32 == -5);
            Assert.False(model.TryGetTagValueS32("T.U32", out s32));
            Assert.True(model.TryGetTagValueF32("T.F32", out f32) && f32 == 1.5f);
            Assert.True(model.TryGetTagValueIpAddress("T.IP", out text) && text == "192.168.1.21");
            Assert.True(model.TryGetTagValueLString("T.TEXT", out text) && text == "hello");
            Assert.Equal("h\u00E9llo", roundTrip(model, "T.TEXT", "h\u00E9llo"));
            // "<NULL>" writes a null string, which reads back as null.
            Assert.Equal("<NULL>", roundTrip(model, "T.TEXT", "<NULL>"));
            Assert.True(model.TryGetTagValueLString("T.TEXT", out text) && text == null);

            model.SetTagValue("T.U16", "1234");
            // A null name gives "NULL" and an unknown name gives "UNDEF".
            Assert.Equal("NULL", model.GetTagValue(null));
            Assert.Equal("UNDEF", model.GetTagValue("T.NONE"));
        }

        [Fact]
        public void TagsSharingOneRequestKeepTheirOwnValues()
        {
            string log;
            SchemaModel model = load(out log);
            // A and B share T.STRUCT.ALL's registers, yet each keeps its own: 70000 = 0x00011170,
            // low word first, and -3 is 0xFFFD.
            model.GetTag("T.STRUCT.A").ParseValue("70000");
            Assert.Equal("-3", roundTrip(model, "T.STRUCT.B", "-3"));
            Assert.Equal("70000", model.GetTagValue("T.STRUCT.A"));
            Assert.Equal("0x1170 0x0001 0xFFFD 0x0000", model.GetTagValue("T.STRUCT.ALL"));

            Queue<IModbusQueueItem> queue = new Queue<IModbusQueueItem>();
            model.GetTag("T.STRUCT").EnqueueRequests(queue);
            // The struct enqueues one 4-register request, not one per member.
            Assert.Equal(4, queue.Single().RequestQuantity);
        }

        [Fact]
        public void ValuesToCsv()
        {
            string log;
            SchemaModel model = load(out log);
            roundTrip(model, "T.ARRAY", "1 2 3");
            roundTrip(model, "T.ID", "7");
            StringWriter csv = new StringWriter();
            foreach (string name in new[] { "T.STRUCT", "T.BLOB", "T.ARRAY", "T.ID" })
            {
                model.GetTag(name).WriteValuesToCSV(csv);
            }
            // A struct writes only its name line, a BLOB writes UNDEF!!!, and T.ID, read-only at
            // 100, writes nothing.
            Assert.Equal("#;T.STRUCT\n#;T.BLOB;UNDEF!!!\n#;T.ARRAY;1 2 3\n", csv.ToString().Replace("\r", ""));
        }

        [Fact]
        public void ConfigAndMonitorRequests()
        {
            string log;
            SchemaModel model = load(out log);
            // No tag has been set yet, so there are no config requests.
            Assert.Empty(model.GetConfigRequests());
            model.SetTagValue("T.U16", "1");
            model.SetTagValue("T.ID", "1");
            // Only the writable tag that was set counts; read-only T.ID is left out.
            Assert.Same(model.GetModbusRequest("T.U16"), model.GetConfigRequests().Single());

            Queue<IModbusQueueItem> queue = new Queue<IModbusQueueItem>();
            model.EnqueueMonitorRequests(queue);
            Dictionary<int, int> blocks = queue.Where(r => r.RequestEntity == ModbusEntityTable.HoldingRegister).ToDictionary(r => r.RequestAddress, r => r.RequestQuantity);
            Assert.Equal(5, blocks[10]);    // 10..14 adjacent
            Assert.Equal(24, blocks[20]);   // 20..43 after a gap
            Assert.Equal(2, blocks[100]);   // read-only 100..101
            Assert.Equal(100, blocks[1000]);
            Assert.Equal(100, blocks[1100]);  // past MAX_WRITE_QTY together

            ModbusTagCombineRequest block = (ModbusTagCombineRequest)queue.First(r => r.RequestAddress == 10);
            Assert.False(block.OwnAddress(ModbusEntityTable.HoldingRegister, 8, 2));  // ends where the block starts
            Assert.True(block.OwnAddress(ModbusEntityTable.HoldingRegister, 8, 3));
            // Offsets 8..9 are 40009..40010, which end before the block starts.
            Assert.False(block.OwnModiconEntityNumber(40009, 2));
            // A single tag's request owns only its own address: 11 is not T.U16's 12.
            Assert.False(model.GetModbusRequest("T.U16").OwnAddress(ModbusEntityTable.HoldingRegister, 11, 1));
        }

        [Fact]
        public void InfoCodeComparisonsAndLabels()
        {
            // Options 0x0201: firmware option 1 in the low byte, kit option 2 in the high byte.
            SchemaInfoCode info = new SchemaInfoCode(0x0802, 3600, 201, 30005, 100, 0x0201);
            // The first mismatch decides the result: machine gives -5, code -4, model -3, firmware
            // option -2, version -1. The machine revision, build and omitted options do not count.
            Assert.Equal(0, info.CompareOptions(new SchemaInfoCode(0x0803, 3600, 201, 30007, 100, 1)));
            Assert.Equal(-5, info.CompareOptions(new SchemaInfoCode(0x0902, 3600, 201, 30005, 100, 1)));
            Assert.Equal(-4, info.CompareOptions(new SchemaInfoCode(0x0802, 3601, 201, 30005, 100, 1)));
            Assert.Equal(-3, info.CompareOptions(new SchemaInfoCode(0x0802, 3600, 201, 30005, 101, 1)));
            Assert.Equal(-2, info.CompareOptions(new SchemaInfoCode(0x0802, 3600, 201, 30005, 100, 2)));
            Assert.Equal(0, info.CompareOptions(new SchemaInfoCode(0x0802, 3600, 201, 30005, 100)));
            Assert.Equal(-1, info.CompareOptions(new SchemaInfoCode(0x0802, 3600, 200, 30005, 100, 1)));
            Assert.Equal(1, info.CompareVersion(new SchemaInfoCode(0x0802, 3600, 201, 30105, 101)));
            Assert.Equal(1, info.CompareBuildRevision(new SchemaInfoCode(0x0802, 3600, 201, 30007, 100)));
            Assert.True(info.IsVersionNewerThan(new SchemaInfoCode(0x0802, 3600, 200, 30005, 100)));
            Assert.True(info.IsModelOlderThan(new SchemaInfoCode(0x0802, 3600, 201, 30005, 101)));
            Assert.False(info.IsEqualTo(new SchemaInfoCode(0x0802, 3600, 201, 30105, 100)));
            Assert.Equal(1, info.FW_OPTION);
            Assert.Equal(2, info.KIT_OPTION);
            SchemaInfoCode option0 = new SchemaInfoCode(0x0802, 3600, 201, 30005, 100, 0);
            option0.KIT_OPTION = 3;
            // The kit option sits in the high byte: 3 gives 0x0300.
            Assert.Equal(0x0300, option0.OPTIONS);
            option0.FW_OPTION = 1;
            option0.MACHINE_ID = 0x09;
            Assert.Equal(0x0301, option0.OPTIONS);  // the kit option kept
            Assert.Equal(0x0902, option0.HW_CODE);  // the machine revision kept
            Assert.Equal("RTU_0802_3600", info.GetRtuCode());

            var sb = new System.Text.StringBuilder();
            info.AppendMachineLabel(sb);
            info.AppendModelLabel(sb);
            // The build's ten-thousands digit picks the label: 4 fix, 3 v, 2 GA, 1 Beta, 0 Alpha.
            // So 40105 shows fix2.1.1 and 30005 shows v2.1.0.5.
            foreach (int build in new[] { 40105, 30005, 20003, 10002, 5 })
            {
                new SchemaInfoCode(0x0802, 3600, 201, build, 100).AppendFullReleaseLabel(sb);
            }
            new SchemaInfoCode().AppendReleaseLabel(sb);
            Assert.Equal("0x0802 360.0 1.0:1 fix2.1.1 v2.1.0.5 GA 2.1.0.3 Beta 2.1.0.2 Alpha 2.1.0.5 UNDEF", sb.ToString());
        }

        [Fact]
        public void HelperParsers()
        {
            // major * 100 + minor: "2.1" gives 201. Unparsable input gives 0.
            Assert.Equal(201, SchemaHelper.ParseVersion("2.1"));
            Assert.Equal(7, SchemaHelper.ParseVersion("7"));
            Assert.Equal(0, SchemaHelper.ParseVersion("2.x"));
            // The code is kept in tenths: "360.0" gives 3600.
            Assert.Equal(3600, SchemaHelper.ParseCode("360.0"));
            Assert.Equal("2.1", SchemaHelper.StringVersion(201));
            Assert.Equal("360.0", SchemaHelper.StringCode(3600));
            Assert.Equal("192.168.1.20", SchemaHelper.ParseIpAddress("0xC0A80114"));
            Assert.Equal(SchemaHelper.IP_NULL, SchemaHelper.ParseIpAddress("192.168.1.x"));
            Assert.Equal(0xC0A80114u, SchemaHelper.ParseIpAddressToU32("192.168.1.20"));
            Assert.Equal(16, SchemaHelper.ParseTimestamp("0x10"));
            Assert.Equal(60, SchemaHelper.ParseTimestamp(SchemaHelper.EpochZeroDateTime.AddMinutes(1).ToString()));
            Assert.Equal(90, SchemaHelper.ParseTimeMinutes("01:30"));
            // 25 hours is capped at 1440 minutes. A dot also separates hours from minutes, but
            // digits without a separator give 0.
            Assert.Equal(1440, SchemaHelper.ParseTimeMinutes("25.00"));
            Assert.Equal(0, SchemaHelper.ParseTimeMinutes("0130"));
            Assert.Equal(31u, SchemaHelper.ParseU32("0x1F"));
            Assert.Equal(-7, SchemaHelper.ParseS32("-7"));
            Assert.Equal(0, SchemaHelper.ParseS32("seven"));
            Assert.Equal(60, SchemaHelper.ConvertDatetimeToEpoch(SchemaHelper.ConvertEpochToDatetime(60)));
            // An unknown key falls back to U16.
            Assert.Equal(PointDataTypeKey.U16, SchemaHelper.ParsePointDataTypeKey("X"));
            Assert.Equal(ActionCodeFormat.U8U8, SchemaHelper.ParseActionCodeFormat("U8U8"));
        }

        [Fact]
        public void ModbusEntityNumbers()
        {
            Assert.Equal(40006, ModbusHelper.GetModiconEntityNumber(ModbusEntityTable.HoldingRegister, 5));
            // Extended numbers use six digits: input offset 5 gives 300006. Six-digit numbers are
            // read back as well.
            Assert.Equal(300006, ModbusHelper.GetExtendedEntityNumber(ModbusEntityTable.InputRegister, 5));
            Assert.Equal(10001, ModbusHelper.GetModiconEntityNumber(ModbusEntityTable.DiscreteInput, 0));
            Assert.Equal(5, ModbusHelper.GetRequestAddressFromModiconEntityNumber(ModbusEntityTable.HoldingRegister, 400006));
            Assert.Equal(5, ModbusHelper.GetRequestAddressFromModiconEntityNumber(ModbusEntityTable.Coil, 6));
            Assert.Equal(ModbusEntityTable.InputRegister, ModbusHelper.ParseModbusEntityTable("InputRegister"));
            // Only the full table name parses.
            Assert.Equal(ModbusEntityTable.Undefined, ModbusHelper.ParseModbusEntityTable("Holding"));
            // Order goes by table first, so holding 0xFFFF sorts before input 0.
            Assert.True(ModbusHelper.GetSortOrder(ModbusEntityTable.HoldingRegister, 0xFFFF) < ModbusHelper.GetSortOrder(ModbusEntityTable.InputRegister, 0));
        }
    }
}
