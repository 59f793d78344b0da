/*
 * Tests TestConfig on the Example.xml script copied next to the test binaries, checking steps,
 * actions, data fields and packets. It also checks that malformed scripts are refused and that the
 * static helpers convert between strings, objects and bytes by type name. The remaining tests
 * cover condition judging, avg/max/min aggregation, step iteration with result clearing, and a
 * variable set from one parameter being read by another. LoadExample gives each test its own
 * freshly loaded instance.
 */
using TestConfigration;
using Xunit;
using static TestConfigration.TestConfig;

namespace EscLink.Tests
{
    public class TestConfigTests
    {
        static TestConfig LoadExample()
        {
            var config = new TestConfig();
            Assert.True(config.ReadConfig(Path.Combine(AppContext.BaseDirectory, "Example.xml")));
            return config;
        }

        [Fact]
        public void ExampleScriptLoads()
        {
            var config = LoadExample();
            Assert.Equal("ESC 示例", config.ConfigList.ProjectName);
            Assert.True(config.IsSave);
            Assert.EndsWith("Example.xml", config.ScriptPath);
            // Steps must come back in file order.
            Assert.Equal(new[] { "Version", "Spin", "END" }, config.ConfigList.Steps.Select(s => s.Name));

            Assert.All(config.ConfigList.Steps, s => Assert.NotEmpty(s.Actions[0].Datas));
            // Every action that carries data fields must also wait for a response.
            Assert.All(config.ConfigList.Steps.SelectMany(s => s.Actions).Where(a => a.Datas.Count > 0), a => Assert.True(a.WaitResponse));
            var stop = config.ConfigList.Steps[2].Actions[1];
            Assert.Equal(("SetPPM", "1000"), (stop.Cmd, stop.Params[0].Value));

            var spin = config.ConfigList.Steps[1];
            // Spin's Index of 1 matches its zero-based position in the list, as the packet at
            // Packets[1] also does below.
            Assert.Equal((1, 3, "PPM,Voltage"), (spin.Index, spin.Repeat, spin.Title));
            Assert.Equal(new[] { ActionType.Read, ActionType.Ctrl }, spin.Actions.Select(a => a.Type));
            var status = spin.Actions[0];
            Assert.Equal(("0x01", "0x10", true, 100, 3), (status.Addr, status.Cmd, status.WaitResponse, status.Timeout, status.Retry));
            var voltage = status.Datas[1];
            // Voltage starts at byte offset 9, spans 2 bytes as uint16, is averaged and must fall
            // between 1000 and 6000.
            Assert.Equal(("Voltage", 9, 2, "uint16", "avg", "range", "1000", "6000"),
                (voltage.Name, voltage.Offset, voltage.Length, voltage.Type, voltage.Function, voltage.ConditionString, voltage.Min, voltage.Max));
            var start = config.ConfigList.Steps[0].Actions[1];
            Assert.Equal(("ppm", "ushort", "1200"), (start.Params[0].Name, start.Params[0].Type, start.Params[0].Value));
            Assert.True(config.ConfigList.Steps[2].Ignore);

            Assert.Equal(new[] { "读取版本", "写入PI" }, config.ConfigList.Packets.Select(p => p.Name));
            var pi = config.ConfigList.Packets[1];
            Assert.Equal((1, "0xE4", 3), (pi.Index, pi.Cmd, pi.Params.Count));
            Assert.Equal(16, config.ConfigList.Packets[0].Datas[0].Length);
        }

        [Fact]
        public void BrokenScriptIsRefused()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<Script><Step Name=\"a\" Repeat=\"x\"/></Script>");
            // A non-numeric Repeat attribute makes ReadConfig return false.
            Assert.False(new TestConfig().ReadConfig(path));
            File.WriteAllText(path, "<Script><Step");
            // Truncated XML is refused the same way.
            Assert.False(new TestConfig().ReadConfig(path));
        }

        [Fact]
        public void ValuesConvertToAndFromBytes()
        {
            var bytes = new List<byte>();
            Assert.True(StringToBytes("-2", "int24", ref bytes));
            // int24 is three bytes little-endian in two's complement: -2 is 0xFFFFFE, stored as FE
            // FF FF.
            Assert.Equal(new byte[] { 0xFE, 0xFF, 0xFF }, bytes);
            object value = null;
            // Offset 1 skips the leading 9 so only the three int24 bytes are read.
            Assert.True(ArrayToObject(new byte[] { 9, 0xFE, 0xFF, 0xFF }, 1, 3, "int24", ref value));
            Assert.Equal(-2, value);

            Assert.True(StringToBytes("1.5", "iq24", ref bytes));
            // iq24 scales by 2^24: 1.5 × 16777216 = 25165824 = 0x01800000, stored little-endian as
            // 00 00 80 01. The list now holds 4 bytes, not 7, so each call replaces its contents.
            Assert.Equal(new byte[] { 0, 0, 0x80, 0x01 }, bytes);
            Assert.True(ArrayToObject(bytes.ToArray(), 0, 4, "iq24", ref value));
            Assert.Equal(1.5, value);

            Assert.True(StringToBytes("ESC", "string", ref bytes));
            Assert.Equal("ESC"u8.ToArray(), bytes);
            // Reading 4 bytes as a string stops at the first zero byte, giving "ES".
            Assert.True(ArrayToObject(new byte[] { (byte)'E', (byte)'S', 0, 0 }, 0, 4, "string", ref value));
            Assert.Equal("ES", value);

            Assert.True(ObjectToBytes(1200, "ushort", ref bytes));
            // 1200 is 0x04B0, stored low byte first as B0 04.
            Assert.Equal(new byte[] { 0xB0, 0x04 }, bytes);
            // A 0x prefix is parsed as hexadecimal.
            Assert.True(StringToObject("0x1F", "byte", ref value));
            Assert.Equal((byte)0x1F, value);

            // Each call below must fail: a non-number, 300 over the byte maximum, 0x1000000 (2^24)
            // too wide for 24 bits, 4 bytes asked from a 2-byte array, and an unknown type name.
            Assert.False(StringToBytes("abc", "int32", ref bytes));
            Assert.False(StringToBytes("300", "byte", ref bytes));
            Assert.False(StringToBytes("0x1000000", "int24", ref bytes));
            Assert.False(ArrayToObject(new byte[] { 1, 2 }, 0, 4, "int32", ref value));
            Assert.False(StringToBytes("1", "quad", ref bytes));
        }

        [Fact]
        public void DataJudgeByCondition()
        {
            var config = new TestConfig();
            // Builds a Data holding only the fields DataJudge reads.
            bool Judge(object test, string condition, string value = "", string min = "", string max = "") =>
                config.DataJudge(new Data { TestValue = test, ConditionString = condition, Value = value, Min = min, Max = max });

            // An empty condition passes even with no value, while any real condition fails on
            // null.
            Assert.True(Judge(null, ""));
            Assert.False(Judge(null, "=="));
            Assert.True(Judge((ushort)5, "==", "5"));
            Assert.False(Judge((ushort)5, "==", "6"));
            // The expected value may be hex: 0x06 is 6, which differs from 5.
            Assert.True(Judge(5, "!=", "0x06"));
            Assert.True(Judge(2.5, ">", "2"));
            // ">" and "<" are strict, so equal values fail; ">=" and "<=" accept them.
            Assert.False(Judge(2.0, ">", "2"));
            Assert.True(Judge(2.0, ">=", "2"));
            Assert.True(Judge(-1, "<", "0"));
            Assert.False(Judge(0, "<", "0"));
            Assert.True(Judge(0, "<=", "0"));
            Assert.True(Judge(3000, "range", min: "1000", max: "6000"));
            Assert.False(Judge(6001, "range", min: "1000", max: "6000"));
            // Strings are compared as text.
            Assert.True(Judge("ESC-40A", "==", "ESC-40A"));
            // An unknown operator fails.
            Assert.False(Judge(1, "~", "1"));
        }

        [Fact]
        public void DataFunctionTakesAvgMaxMinIntoTestValue()
        {
            var config = new TestConfig();
            var data = new Data { TestValue = (ushort)3, TestValues = { (ushort)1, (ushort)2, (ushort)6 } };
            Assert.True(config.DataFunction(ref data));
            // With no Function set, TestValue keeps its ushort 3.
            Assert.Equal((ushort)3, data.TestValue);
            data.Function = "avg";
            Assert.True(config.DataFunction(ref data));
            // avg of 1, 2 and 6 is 9 / 3 = 3.0; the result is a double, which tells it apart from
            // the ushort 3 left before.
            Assert.Equal(3.0, data.TestValue);
            data.Function = "max";
            Assert.True(config.DataFunction(ref data));
            Assert.Equal(6.0, data.TestValue);
            data.Function = "min";
            Assert.True(config.DataFunction(ref data));
            Assert.Equal(1.0, data.TestValue);
            data.TestValues.Clear();
            // An empty TestValues list makes any function fail.
            Assert.False(config.DataFunction(ref data));
        }

        [Fact]
        public void StepsRunInFileOrderAndStopGoesToEnd()
        {
            var config = LoadExample();
            var step = new Step();
            var order = new List<string>();
            // Starting from an empty Step yields the first step; each call replaces step through
            // ref, and false ends the loop after END.
            while (config.GetNextStep(step, ref step))
                order.Add(step.Name);
            Assert.Equal(new[] { "Version", "Spin", "END" }, order);
            // FindStepByName returns the same instance held in the list, or null when no step has
            // that name.
            Assert.Same(config.ConfigList.Steps[2], config.FindStepByName("END"));
            Assert.Null(config.FindStepByName("nothing"));

            config.ConfigList.Steps[0].Result = true;
            config.ConfigList.Steps[1].Actions[0].Datas[0].TestValues.Add(1);
            // ClearResults resets Result to null and empties the collected TestValues.
            config.ClearResults();
            Assert.Null(config.ConfigList.Steps[0].Result);
            Assert.Empty(config.ConfigList.Steps[1].Actions[0].Datas[0].TestValues);
        }

        [Fact]
        public void VariableSetByOneActionIsReadByTheNext()
        {
            var config = LoadExample();
            var pi = config.ConfigList.Packets[1];
            object kp = null;
            Assert.True(config.GetParamValue(pi.Params[1], ref kp));
            // Stores the resolved value under the parameter's name so the next parameter can read
            // it.
            Assert.True(config.Variables.Set(pi.Params[1].Name, pi.Params[1].Type, pi.Params[1].Value));

            object ki = null;
            Assert.True(config.GetParamValue(pi.Params[2], ref ki));
            // The third parameter resolves to the value just stored by the second.
            Assert.Equal(kp, ki);
            var v = new Variable();
            Assert.True(config.Variables.Get("kp", ref v));
            var bytes = new List<byte>();
            // The stored variable converts back to bytes through its own recorded type.
            Assert.True(ObjectToBytes(v.Value, v.Type, ref bytes));
            Assert.Equal(new byte[] { 0, 0, 0x80, 0x00 }, bytes);

            object missing = null;
            // A value naming an unset variable cannot be resolved.
            Assert.False(config.GetParamValue(new Param { Value = "$none", Type = "byte" }, ref missing));
            // "x" is not a valid byte, so Set refuses it.
            Assert.False(config.Variables.Set("bad", "byte", "x"));
        }
    }
}
