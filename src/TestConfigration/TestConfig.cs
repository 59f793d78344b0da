/*
 * Loads an XML test script into steps, actions, parameters and expected data, plus standalone
 * packet definitions, and holds the values and verdicts produced while it runs. Static helpers
 * convert between text, typed values and byte arrays for one shared set of type names, so script
 * parameters can be encoded into packets and reply bytes decoded back. Parameters may refer to
 * named values kept in Variables. Once a reply is decoded into TestValue or TestValues,
 * DataFunction can reduce the samples and DataJudge checks the result against the condition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using LinkUtils;

namespace TestConfigration
{
    /// <summary>
    /// XML 测试脚本: 步骤(Step) -> 动作(Action) -> 参数(Param)/数据(Data), 以及脚本按钮(Packet)
    /// </summary>
    public class TestConfig
    {
        public enum ActionType
        {
            Send,
            Read,
            Ctrl
        }

        public class Param
        {
            public string Name;
            public string Type;
            public string Value = "";
            public int StringLength;
        }

        public class Data
        {
            public string Name;
            public int Offset;
            public int Length;
            public string Type;
            public string Format;
            public string Function;
            public bool Show;
            public bool Save;
            public string ConditionString = "";
            public string Min = "";
            public string Max = "";
            public string Value = "";
            /// <summary>
            /// TestValue holds the single value that is judged; DataFunction reduces the TestValues
            /// samples into it.
            /// </summary>
            public object TestValue;
            public List<object> TestValues = new List<object>();
            /// <summary>
            /// Null until judged; ClearResults resets it along with the action and step results.
            /// </summary>
            public bool? Result;
        }

        public class Action
        {
            public string Name;
            public ActionType Type;
            public string Addr;
            public string Cmd;
            public bool WaitResponse;
            public int Timeout;
            public int Retry;
            public List<Param> Params = new List<Param>();
            public List<Data> Datas = new List<Data>();
            public bool? Result;
        }

        public class Step
        {
            public int Index;
            public string Name;
            public string Title;
            public int Repeat = 1;
            public bool Skip;
            public bool Ignore;
            public List<Action> Actions = new List<Action>();
            public bool? Result;
        }

        public class Packet
        {
            public int Index;
            public string Name;
            public string Addr;
            public string Cmd;
            public bool WaitResponse;
            public int Retry;
            public int Timeout;
            public List<Param> Params = new List<Param>();
            public List<Data> Datas = new List<Data>();
        }

        public class Config
        {
            public string ProjectName = "";
            public List<Step> Steps = new List<Step>();
            public List<Packet> Packets = new List<Packet>();
        }

        public class Variable
        {
            public string Name;
            public string Type;
            public object Value;
        }

        public class VariableList
        {
            /// <summary>
            /// Keyed by exact, case-sensitive name; setting an existing name replaces it.
            /// </summary>
            private readonly Dictionary<string, Variable> items = new Dictionary<string, Variable>();

            public bool Get(string name, ref Variable variable)
            {
                // On a miss, variable becomes null and false is returned.
                return items.TryGetValue(name, out variable);
            }

            public bool Set(string name, string type, object value)
            {
                object converted = null;
                // Strings are parsed as text of the given type and other values are converted; a
                // failure leaves any existing entry untouched. Set("n", "uint16", "0x10") stores
                // 16 as a ushort.
                if (value is string text ? !StringToObject(text, type, ref converted) : !ConvertObject(value, type, ref converted))
                {
                    return false;
                }
                items[name] = new Variable() { Name = name, Type = type, Value = converted };
                return true;
            }
        }

        public string ScriptPath { get; private set; } = "";
        public bool IsSave { get; private set; }
        public Config ConfigList { get; private set; } = new Config();
        public VariableList Variables { get; } = new VariableList();

        public bool ReadConfig(string path)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                XmlElement root = doc.DocumentElement;
                // The root's element name is not checked; only its ProjectName and IsSave
                // attributes and its Step and Packet children are read.
                var config = new Config() { ProjectName = Attr(root, "ProjectName") };
                foreach (XmlElement node in root.ChildNodes.OfType<XmlElement>())
                {
                    if (node.Name == "Step")
                    {
                        // A missing Index defaults to the step's position in the file; a bad
                        // number or boolean throws and fails the whole load.
                        var step = new Step()
                        {
                            Index = Int(node, "Index", config.Steps.Count),
                            Name = Attr(node, "Name"),
                            Title = Attr(node, "Title"),
                            Repeat = Int(node, "Repeat", 1),
                            Skip = Bool(node, "Skip"),
                            Ignore = Bool(node, "Ignore"),
                        };
                        // GetElementsByTagName searches all descendants, so nested Action elements
                        // are collected too.
                        foreach (XmlElement a in node.GetElementsByTagName("Action"))
                        {
                            // Type matches Send, Read or Ctrl ignoring case, and a missing or
                            // unknown value throws, failing the load; Timeout defaults to 100 and
                            // Retry to 0.
                            var action = new Action()
                            {
                                Name = Attr(a, "Name"),
                                Type = (ActionType)Enum.Parse(typeof(ActionType), Attr(a, "Type"), true),
                                Addr = Attr(a, "Addr"),
                                Cmd = Attr(a, "Cmd"),
                                WaitResponse = Bool(a, "WaitResponse"),
                                Timeout = Int(a, "Timeout", 100),
                                Retry = Int(a, "Retry", 0),
                            };
                            ReadParamsAndDatas(a, action.Params, action.Datas);
                            step.Actions.Add(action);
                        }
                        config.Steps.Add(step);
                    }
                    else if (node.Name == "Packet")
                    {
                        // A packet's Index is its position among Packet elements.
                        var packet = new Packet()
                        {
                            Index = config.Packets.Count,
                            Name = Attr(node, "Name"),
                            Addr = Attr(node, "Addr"),
                            Cmd = Attr(node, "Cmd"),
                            WaitResponse = Bool(node, "WaitResponse"),
                            Retry = Int(node, "Retry", 0),
                            Timeout = Int(node, "Timeout", 100),
                        };
                        ReadParamsAndDatas(node, packet.Params, packet.Datas);
                        config.Packets.Add(packet);
                    }
                }
                // Assigned only after the whole file parsed, so a failed load keeps the previous
                // script, path and IsSave.
                ConfigList = config;
                IsSave = Bool(root, "IsSave");
                ScriptPath = path;
                return true;
            }
            catch (Exception)
            {
                // Any error, from file access, XML syntax or attribute parsing, is reported only
                // as false.
                return false;
            }
        }

        private static void ReadParamsAndDatas(XmlElement node, List<Param> paramList, List<Data> dataList)
        {
            // Parameters and data are both gathered from every descendant of node.
            foreach (XmlElement p in node.GetElementsByTagName("Param"))
            {
                paramList.Add(new Param()
                {
                    Name = Attr(p, "Name"),
                    Type = Attr(p, "Type"),
                    Value = Attr(p, "Value"),
                    StringLength = Int(p, "StringLength", 0),
                });
            }
            foreach (XmlElement d in node.GetElementsByTagName("Data"))
            {
                dataList.Add(new Data()
                {
                    Name = Attr(d, "Name"),
                    Offset = Int(d, "Offset", 0),
                    Length = Int(d, "Length", 0),
                    Type = Attr(d, "Type"),
                    Format = Attr(d, "Format"),
                    Function = Attr(d, "Function"),
                    Show = Bool(d, "Show"),
                    Save = Bool(d, "Save"),
                    ConditionString = Attr(d, "Condition"),
                    Min = Attr(d, "Min"),
                    Max = Attr(d, "Max"),
                    Value = Attr(d, "Value"),
                });
            }
        }

        private static string Attr(XmlElement node, string name)
        {
            return node.GetAttribute(name);
        }

        private static int Int(XmlElement node, string name, int defaultValue)
        {
            string text = node.GetAttribute(name);
            // A missing or empty attribute gives the default; other text must be an
            // invariant-culture integer, so "0x10" throws.
            return string.IsNullOrEmpty(text) ? defaultValue : int.Parse(text, CultureInfo.InvariantCulture);
        }

        private static bool Bool(XmlElement node, string name)
        {
            string text = node.GetAttribute(name);
            // Missing means false; otherwise bool.Parse accepts only true or false, ignoring case,
            // and throws on text such as "1".
            return !string.IsNullOrEmpty(text) && bool.Parse(text);
        }

        /// <summary>
        /// 清除所有测试结果
        /// </summary>
        public void ClearResults()
        {
            // Resets only results and measured values; the parsed script stays as loaded.
            foreach (Step step in ConfigList.Steps)
            {
                step.Result = null;
                foreach (Action action in step.Actions)
                {
                    action.Result = null;
                    foreach (Data data in action.Datas)
                    {
                        data.Result = null;
                        data.TestValue = null;
                        data.TestValues.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// 按文件顺序取下一步骤, 当前步骤无名称时取第一步
        /// </summary>
        public bool GetNextStep(Step current, ref Step next)
        {
            int index = -1;
            // A null or unnamed current starts from -1, so the first step is returned.
            if (current != null && !string.IsNullOrEmpty(current.Name))
            {
                // Matches by reference first, then falls back to the first step with the same
                // name.
                index = ConfigList.Steps.IndexOf(current);
                if (index < 0)
                {
                    index = ConfigList.Steps.FindIndex(s => s.Name == current.Name);
                }
                if (index < 0)
                {
                    return false;
                }
            }
            // With three steps and current at index 1, next is Steps[2]; from index 2, or on an
            // empty list, false is returned and next is left unchanged.
            if (index + 1 >= ConfigList.Steps.Count)
            {
                return false;
            }
            next = ConfigList.Steps[index + 1];
            return true;
        }

        public Step FindStepByName(string name)
        {
            return ConfigList.Steps.FirstOrDefault(s => s.Name == name);
        }

        /// <summary>
        /// 参数值, "$name" 读取变量
        /// </summary>
        public bool GetParamValue(Param param, ref object value)
        {
            // "$speed" returns variable speed as stored, without converting it to param.Type; an
            // unknown name gives false.
            if (param.Value.StartsWith("$"))
            {
                Variable v = null;
                if (!Variables.Get(param.Value.Substring(1), ref v))
                {
                    return false;
                }
                value = v.Value;
                return true;
            }
            return StringToObject(param.Value, param.Type, ref value);
        }

        /// <summary>
        /// 数据处理函数(avg, max, min), 结果存入 TestValue
        /// </summary>
        public bool DataFunction(ref Data data)
        {
            // Without a function, TestValue is left as it is and the call succeeds.
            if (string.IsNullOrEmpty(data.Function))
            {
                return true;
            }
            if (data.TestValues.Count == 0)
            {
                return false;
            }
            List<double> values;
            try
            {
                // Every sample must convert to double, or the whole call returns false.
                values = data.TestValues.Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList();
            }
            catch (Exception)
            {
                return false;
            }
            // Function names match ignoring case; unknown names return false.
            switch (data.Function.ToLowerInvariant())
            {
                case "avg":
                    // Samples 1, 2 and 6 give avg 3, max 6 and min 1, each stored as a double.
                    data.TestValue = values.Average();
                    return true;
                case "max":
                    data.TestValue = values.Max();
                    return true;
                case "min":
                    data.TestValue = values.Min();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 判定测试值: 无条件, ==, !=, >, >=, <, <=, range(Min..Max)
        /// </summary>
        public bool DataJudge(Data data)
        {
            // Surrounding spaces are ignored, and a blank condition always passes.
            string condition = data.ConditionString?.Trim() ?? "";
            if (condition == "")
            {
                return true;
            }
            // Any condition fails when there is no measured value.
            if (data.TestValue == null)
            {
                return false;
            }
            // Inclusive range: with Min "10" and Max "0x14", values 10 through 20 pass; if any
            // side is not numeric the check fails.
            if (condition == "range")
            {
                return TryNumber(data.TestValue, out double v) && TryNumber(data.Min, out double min) && TryNumber(data.Max, out double max)
                    && v >= min && v <= max;
            }
            int compare;
            // When both sides parse as numbers they compare numerically, so TestValue 10 equals
            // Value "0x0A"; otherwise the texts compare ordinally, as "abc" < "abd".
            if (TryNumber(data.TestValue, out double value) && TryNumber(data.Value, out double expected))
            {
                compare = value.CompareTo(expected);
            }
            else
            {
                compare = string.CompareOrdinal(Convert.ToString(data.TestValue, CultureInfo.InvariantCulture), data.Value);
            }
            switch (condition)
            {
                case "==": return compare == 0;
                case "!=": return compare != 0;
                case ">": return compare > 0;
                case ">=": return compare >= 0;
                case "<": return compare < 0;
                case "<=": return compare <= 0;
                // Unrecognised operators fail.
                default: return false;
            }
        }

        private static bool TryNumber(object value, out double number)
        {
            number = 0;
            // Text is tried first as a decimal or 0x-hex integer, then as an invariant-culture
            // floating number.
            if (value is string text)
            {
                if (TryParseInteger(text, out long integer))
                {
                    number = integer;
                    return true;
                }
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }
            // Other convertible values, booleans excepted, are widened to double.
            if (value is IConvertible && !(value is bool))
            {
                number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }

        private static bool TryParseInteger(string text, out long value)
        {
            text = text.Trim();
            // The 0x prefix is matched ignoring case, and the rest must be hex digits.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            }
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static string Normalize(string type)
        {
            // Maps aliases to one canonical name, ignoring case and spaces, so "UINT8" and "byte"
            // both become "byte"; unknown names become empty and make StringToObject,
            // ConvertObject, ObjectToBytes and ArrayToObject fail.
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "byte": case "uint8": return "byte";
                case "int16": case "short": return "int16";
                case "uint16": case "ushort": return "uint16";
                case "int24": return "int24";
                case "uint24": return "uint24";
                case "int32": case "int": return "int32";
                case "uint32": case "uint": return "uint32";
                case "single": case "float": return "single";
                case "double": return "double";
                case "iq22": return "iq22";
                case "iq24": return "iq24";
                case "string": return "string";
                default: return "";
            }
        }

        /// <summary>
        /// 文本转为类型值(整数可用 0x 十六进制, iq 为小数)
        /// </summary>
        public static bool StringToObject(string text, string type, ref object value)
        {
            string t = Normalize(type);
            // The string type takes the text as it is, turning null into an empty string.
            if (t == "string")
            {
                value = text ?? "";
                return true;
            }
            if (text == null)
            {
                return false;
            }
            // Floating and iq types parse as invariant-culture doubles; iq values stay fractional
            // here and become fixed point only in ObjectToBytes.
            if (t == "single" || t == "double" || t == "iq22" || t == "iq24")
            {
                if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                {
                    return false;
                }
                value = t == "single" ? (object)(float)d : d;
                return true;
            }
            // Integer types go through long, so "0x1234" as uint16 gives 4660 and "300" as byte
            // fails the range check.
            return TryParseInteger(text, out long integer) && ConvertObject(integer, t, ref value);
        }

        private static bool ConvertObject(object source, string type, ref object value)
        {
            try
            {
                // Convert throws on out-of-range or unconvertible input, which the catch turns
                // into false; fractions are rounded to even, so 2.5 becomes byte 2.
                switch (Normalize(type))
                {
                    case "byte": value = Convert.ToByte(source); break;
                    case "int16": value = Convert.ToInt16(source); break;
                    case "uint16": value = Convert.ToUInt16(source); break;
                    case "int24":
                        int i24 = Convert.ToInt32(source);
                        // 24-bit limits are checked by hand, -8388608 to 8388607 signed and up to
                        // 16777215 unsigned, and the value stays a 32-bit integer.
                        if (i24 < -0x800000 || i24 > 0x7FFFFF) return false;
                        value = i24;
                        break;
                    case "uint24":
                        uint u24 = Convert.ToUInt32(source);
                        if (u24 > 0xFFFFFF) return false;
                        value = u24;
                        break;
                    case "int32": value = Convert.ToInt32(source); break;
                    case "uint32": value = Convert.ToUInt32(source); break;
                    case "single": value = Convert.ToSingle(source, CultureInfo.InvariantCulture); break;
                    case "double":
                    case "iq22":
                    case "iq24": value = Convert.ToDouble(source, CultureInfo.InvariantCulture); break;
                    case "string": value = Convert.ToString(source, CultureInfo.InvariantCulture); break;
                    default: return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 类型值转为小端字节
        /// </summary>
        public static bool ObjectToBytes(object source, string type, ref List<byte> bytes)
        {
            object value = null;
            // Converting to the exact type first makes the unboxing casts below match; on failure
            // bytes is left unchanged.
            if (source == null || !ConvertObject(source, type, ref value))
            {
                return false;
            }
            bytes.Clear();
            switch (Normalize(type))
            {
                // BitConverter writes in host byte order, least significant byte first on
                // little-endian machines.
                case "byte": bytes.Add((byte)value); break;
                case "int16": bytes.AddRange(BitConverter.GetBytes((short)value)); break;
                case "uint16": bytes.AddRange(BitConverter.GetBytes((ushort)value)); break;
                // 24-bit types keep the three low bytes, so -1 gives FF FF FF.
                case "int24": bytes.AddRange(BitConverter.GetBytes((int)value).Take(3)); break;
                case "uint24": bytes.AddRange(BitConverter.GetBytes((uint)value).Take(3)); break;
                case "int32": bytes.AddRange(BitConverter.GetBytes((int)value)); break;
                case "uint32": bytes.AddRange(BitConverter.GetBytes((uint)value)); break;
                case "single": bytes.AddRange(BitConverter.GetBytes((float)value)); break;
                case "double": bytes.AddRange(BitConverter.GetBytes((double)value)); break;
                // iq values are scaled to fixed point first: 1.5 as iq22 is 6291456, written as 00
                // 00 60 00.
                case "iq22": bytes.AddRange(BitConverter.GetBytes(FixedDecimal.ToFixedDecimal((double)value, 22))); break;
                case "iq24": bytes.AddRange(BitConverter.GetBytes(FixedDecimal.ToFixedDecimal((double)value, 24))); break;
                // Strings are UTF-8 bytes with no terminator or length prefix.
                case "string": bytes.AddRange(Encoding.UTF8.GetBytes((string)value)); break;
            }
            return true;
        }

        public static bool StringToBytes(string text, string type, ref List<byte> bytes)
        {
            object value = null;
            // Parses and then encodes, so "0x10" as int16 becomes 10 00.
            return StringToObject(text, type, ref value) && ObjectToBytes(value, type, ref bytes);
        }

        /// <summary>
        /// 小端字节转为类型值
        /// </summary>
        public static bool ArrayToObject(byte[] data, int offset, int length, string type, ref object value)
        {
            string t = Normalize(type);
            int size;
            // Fixed sizes per type; a string takes the whole given length.
            switch (t)
            {
                case "byte": size = 1; break;
                case "int16": case "uint16": size = 2; break;
                case "int24": case "uint24": size = 3; break;
                case "int32": case "uint32": case "single": case "iq22": case "iq24": size = 4; break;
                case "double": size = 8; break;
                case "string": size = length; break;
                default: return false;
            }
            // Fails when the span runs past data or when length is shorter than the type, such as
            // two bytes for int32; any extra length is ignored for numbers.
            if (data == null || offset < 0 || size < 0 || length < size || offset + size > data.Length)
            {
                return false;
            }
            // The zeroed eight-byte scratch buffer lets three-byte types be read as four-byte
            // values with a zero top byte.
            var buf = new byte[8];
            Array.Copy(data, offset, buf, 0, t == "string" ? 0 : size);
            switch (t)
            {
                case "byte": value = data[offset]; break;
                case "int16": value = BitConverter.ToInt16(buf, 0); break;
                case "uint16": value = BitConverter.ToUInt16(buf, 0); break;
                // Shifting left and then arithmetically right copies bit 23 upward: bytes 00 00 80
                // read as 0x00800000 and become -8388608.
                case "int24": value = (BitConverter.ToInt32(buf, 0) << 8) >> 8; break;
                case "uint24": value = BitConverter.ToUInt32(buf, 0); break;
                case "int32": value = BitConverter.ToInt32(buf, 0); break;
                case "uint32": value = BitConverter.ToUInt32(buf, 0); break;
                case "single": value = BitConverter.ToSingle(buf, 0); break;
                case "double": value = BitConverter.ToDouble(buf, 0); break;
                // The raw integer is divided by 2^22, so 0x00400000 gives 1.0.
                case "iq22": value = FixedDecimal.ToDouble(BitConverter.ToInt32(buf, 0), 22); break;
                case "iq24": value = FixedDecimal.ToDouble(BitConverter.ToInt32(buf, 0), 24); break;
                // Decoded straight from data, with trailing NUL padding removed.
                case "string": value = Encoding.UTF8.GetString(data, offset, size).TrimEnd('\0'); break;
            }
            return true;
        }

        /// <summary>
        /// 按格式显示值: Version 为版本号, 其余为 .NET 格式串
        /// </summary>
        public static string ObjectToString(object value, string type, string format)
        {
            if (value == null)
            {
                return "null";
            }
            if (format == "Version")
            {
                return Converter.UintToVersionString(Convert.ToUInt32(value));
            }
            // Other formats apply to formattable values in the invariant culture, so "X4" on 255
            // gives "00FF"; without a format the plain invariant text is used.
            if (!string.IsNullOrEmpty(format) && value is IFormattable formattable)
            {
                return formattable.ToString(format, CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
