/*
 * Runs scripted device tests and on-demand script buttons for the main view model. A worker loop,
 * ThreadScriptHandler, waits on Event_ExecuteStep and walks the steps through GetNextStep.
 * ExecuteStep repeats each step's actions through ExecuteAction, which builds a payload from
 * parameters and variables and sends it with ScriptSendPacket. When a reply is wanted,
 * ExecuteAction blocks on waitResponse.ResponseEvent until ScriptPacketHandler hands over the
 * acknowledgement for the expected command; GetDataValue then decodes it, and the values are
 * post-processed, judged and written as CSV rows into ScriptLog. The shared waitResponse object
 * must be armed (Cmd set, event reset, IsWaitResponse true) before each send, or an
 * acknowledgement can be missed.
 */
using GalaSoft.MvvmLight.Command;
using Helpers.Protocol;
using Link.Control;
using LinkUtils;
using Microsoft.Win32;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using static Link.ViewModel.MainViewModel;

namespace Link.ViewModel
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Builds a host-addressed packet that requests an acknowledgement and routes its events to
        /// ScriptPacketHandler, then queues it with SendPacket. The retry and timeout arguments go
        /// onto the packet itself. It returns true unconditionally, so a send problem is not
        /// reported through the return value.
        /// </summary>
        private bool ScriptSendPacket(byte receiver, byte cmd, byte[] data, long offset, long len, int retry = 0, int timeout = 100)
        {
            Packet packet = new Packet();
            packet.Handler = ScriptPacketHandler;
            packet.Retry = retry;
            packet.Timeout = timeout;
            ProtocolHelper.CreatPacket(Addr.Host, receiver, 0x00, cmd, data, offset, len, NeedAck.Ack, ref packet);
            SendPacket(packet, true);
            return true;
        }

        /// <summary>
        /// Receives events for packets sent by ScriptSendPacket. Only PacketAck is handled, so a
        /// timeout reaches the waiting thread only as its WaitOne expiring.
        /// </summary>
        void ScriptPacketHandler(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                // Any acknowledgement resets the offline counter, even when no script is waiting
                // for it.
                DeviceOfflineCountReset();
                LogAppend("Testing Ack Cmd" + packet.Cmd.ToString("X2") + " Bytes:" + packet.Length);

                // An ack is handed over only while a waiter is armed, and only for the command it
                // expects; acks for other commands leave the waiter untouched. AckPacket is stored
                // before Set so the woken thread reads the new packet, and IsWaitResponse is
                // cleared so a later duplicate ack cannot overwrite it.
                if (waitResponse.IsWaitResponse)
                {
                    if (packet.Cmd == waitResponse.Cmd)
                    {
                        waitResponse.AckPacket = packet;
                        waitResponse.ResponseEvent.Set();
                        waitResponse.IsWaitResponse = false;
                        LogAppend("Response Ack");
                    }
                }
            }
        }

        /// <summary>
        /// Decodes each Data entry from the ack's RawData, starting at Field.Data plus the entry's
        /// Offset, for Length bytes as Type. The value is stored as TestValue, appended to
        /// TestValues (one value per call, later read by SaveStepLog) and, for named entries,
        /// written into the variable table. The first decode or variable failure, or any exception,
        /// returns false and leaves earlier entries already updated. An empty list succeeds at
        /// once.
        /// </summary>
        bool GetDataValue(ref List<TestConfigration.TestConfig.Data> datas, Packet packet)
        {
            if (datas.Count <= 0) return true;
            try
            {
                foreach (var data in datas)
                {
                    object value = null;
                    // Example: an entry with Offset 4 and Length 2 reads RawData[Field.Data + 4]
                    // and the byte after it.
                    var ret = TestConfigration.TestConfig.ArrayToObject(packet.RawData, Field.Data + data.Offset, data.Length, data.Type, ref value);
                    if (!ret)
                    {
                        LogAppend($"Data[{data.Name}] 数据转换失败");
                        return false;
                    }
                    data.TestValue = value;

                    // TestValues only grows here, so a step repeated three times leaves three
                    // values per entry, one per CSV row.
                    data.TestValues.Add(value);

                    if (!string.IsNullOrEmpty(data.Name))
                    {
                        if (!this.TestConfigItem.Variables.Set(data.Name, data.Type, value))
                        {
                            LogAppend($"变量更新失败, Data[{data.Name}] = {value.ToString()}");
                            return false;
                        }
                    }
                }
            }
            catch
            {
                // Any exception thrown while decoding or setting variables becomes a plain false,
                // with no log line.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs TestConfigItem.DataFunction on every Data entry of the action. The results are
        /// combined with a non-short-circuit &amp;, so every entry is processed even after one
        /// fails. The result is true only if all entries succeed, and true when there are none.
        /// </summary>
        private bool ExecuteDataFunction(ref TestConfigration.TestConfig.Action action)
        {
            bool ret = true;
            foreach (var data in action.Datas)
            {
                // The foreach variable cannot be passed by ref, so it is copied into a local
                // first.
                TestConfigration.TestConfig.Data Data = data;
                ret = ret & TestConfigItem.DataFunction(ref Data);
            }
            return ret;
        }

        /// <summary>
        /// Handles control actions named by action.Cmd: Delay sleeps, SetPPM sends one value to the
        /// Link device, and StepPPM sweeps a range of values. Any unknown command, bad parameter or
        /// non-LinkPro device ends at the final return false.
        /// </summary>
        private bool CtrlFunciton(ref TestConfigration.TestConfig.Action action)
        {
            switch (action.Cmd)
            {
                case "Delay":
                    // Delay needs its first parameter as a literal integer number of milliseconds,
                    // with no variable lookup. A missing or non-numeric parameter falls to the
                    // break and returns false.
                    if (action.Params.Count > 0)
                    {
                        int value = 0;
                        if (int.TryParse(action.Params[0].Value, out value))
                        {
                            // Blocks the calling thread for the whole delay; IsScriptRunning is
                            // not checked meanwhile.
                            Thread.Sleep(value);
                            LogAppend($"延时 {value} 毫秒");
                            return true;
                        }
                    }
                    break;
                case "SetPPM":
                    // SetPPM runs only when the current link is a LinkPro. Otherwise a message is
                    // logged and the method returns false.
                    if (this.CurrentLink.LinkType == Model.LinkDevice.LinkType.LinkPro)
                    {
                        object ppmvalue = null;
                        // The || short-circuits, so Params[0] is read only when at least one
                        // parameter exists.
                        if (action.Params.Count == 0 || false == TestConfigItem.GetParamValue(action.Params[0], ref ppmvalue))
                        {
                            LogAppend($"转换参数失败：{action.Params.FirstOrDefault()?.Value}");
                            return false;
                        }
                        else
                        {
                            // Convert.ToUInt16 throws for values outside 0..65535 or text that is
                            // not numeric, and nothing in this method catches it.
                            ushort value = Convert.ToUInt16(ppmvalue);
                            ActionStatus status = ActionStatus.Excute;
                            int retry = 0;
                            // Send/wait state machine. Excute sends and switches to WaitResponse;
                            // a timeout switches back to Excute until retry reaches action.Retry.
                            // Example with Retry 3: send (retry 1), timeout, send (2), timeout,
                            // send (3), timeout, and 3 < 3 is false, so it gives up after three
                            // sends. A Retry of 0 or 1 still sends once.
                            while (true)
                            {
                                if (status == ActionStatus.Excute)
                                {
                                    retry++;
                                    // The waiter is armed before ScriptSendPacket so that an ack
                                    // arriving during the send is still captured; resetting the
                                    // event discards any signal left from an earlier command.
                                    waitResponse.IsWaitResponse = true;
                                    waitResponse.Cmd = 0xB0;
                                    waitResponse.ResponseEvent.Reset();
                                    // Sends the two bytes of the ushort in BitConverter's machine
                                    // byte order, with packet-level retry 0; resending is done by
                                    // this loop instead.
                                    ScriptSendPacket(Addr.Link, 0xB0, BitConverter.GetBytes(value), 0, 2, 0);
                                    status = ActionStatus.WaitResponse;
                                    LogAppend($"设置PPM输出：{value}us");

                                    // _CurrentPPM is updated on every send attempt, before the
                                    // device has confirmed the value.
                                    TestConfigItem.Variables.Set("_CurrentPPM", "ushort", value);
                                }
                                else
                                {
                                    // WaitOne takes action.Timeout in milliseconds. On success,
                                    // the byte at Field.Data of the ack must be zero; any other
                                    // value is treated as a failed setting.
                                    if (waitResponse.ResponseEvent.WaitOne(action.Timeout))
                                    {
                                        if (waitResponse.AckPacket.RawData[Field.Data] != 0x00)
                                        {
                                            LogAppend("Link回复设置失败");
                                            return false;
                                        }
                                        return true;
                                    }
                                    else
                                    {
                                        LogAppend("Link未响应指令");
                                        if (retry < action.Retry)
                                        {
                                            status = ActionStatus.Excute;
                                            LogAppend($"retry[{retry}/{action.Retry}]");
                                        }
                                        else
                                        {
                                            LogAppend("重试超过设定");
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        LogAppend("当前连接产品的设备非Link设备，请更换为Link后重试");
                    }
                    break;
                // Sweeps the output from start to stop by a signed step, sending each value with
                // the same send/retry loop as SetPPM and sleeping delay_ms before each send. It
                // needs four parameters in order: start, stop, step and delay. A failed or
                // unanswered send aborts the sweep with false.
                case "StepPPM":
                    if (this.CurrentLink.LinkType == Model.LinkDevice.LinkType.LinkPro)
                    {
                        if (action.Params.Count >= 4)
                        {
                            // All four lookups and conversions run before ret is checked, so one
                            // bad parameter is reported only after the rest have been read.
                            bool ret = true;
                            object value = null;
                            ret &= TestConfigItem.GetParamValue(action.Params[0], ref value);
                            ushort start_ppm = Convert.ToUInt16(value);

                            ret &= TestConfigItem.GetParamValue(action.Params[1], ref value);
                            ushort stop_ppm = Convert.ToUInt16(value);

                            ret &= TestConfigItem.GetParamValue(action.Params[2], ref value);
                            short step_ppm = Convert.ToInt16(value);

                            ret &= TestConfigItem.GetParamValue(action.Params[3], ref value);
                            ushort delay_ms = Convert.ToUInt16(value);

                            if (ret)
                            {
                                // tmpppm is an int, so a step that overshoots below 0 or above
                                // 65535 does not wrap before it is clamped to stop_ppm.
                                int tmpppm = start_ppm;
                                // A zero step would never reach the stop value, so it is rejected.
                                if (step_ppm == 0)
                                {
                                    LogAppend($"PPM步进值不能为0");
                                    return false;
                                }
                                else
                                {
                                    while (true)
                                    {
                                        // The delay comes before every send, including the first
                                        // one.
                                        Thread.Sleep(delay_ms);

                                        ActionStatus status = ActionStatus.Excute;
                                        int retry = 0;
                                        while (true)
                                        {
                                            if (status == ActionStatus.Excute)
                                            {
                                                retry++;
                                                waitResponse.IsWaitResponse = true;
                                                waitResponse.Cmd = 0xB0;
                                                waitResponse.ResponseEvent.Reset();
                                                // Every value sent is the start, the stop, or a
                                                // value between them, all within ushort range, so
                                                // the cast leaves it unchanged.
                                                ScriptSendPacket(Addr.Link, 0xB0, BitConverter.GetBytes((ushort)tmpppm), 0, 2, 0);
                                                status = ActionStatus.WaitResponse;
                                                LogAppend($"设置PPM输出：{tmpppm}us");

                                                TestConfigItem.Variables.Set("_CurrentPPM", "ushort", tmpppm);
                                            }
                                            else
                                            {
                                                if (waitResponse.ResponseEvent.WaitOne(action.Timeout))
                                                {
                                                    if (waitResponse.AckPacket.RawData[Field.Data] != 0x00)
                                                    {
                                                        LogAppend("Link回复设置失败");
                                                        return false;
                                                    }
                                                    // This break leaves only the inner send/retry loop;
                                                    // the sweep continues with the next value.
                                                    break;
                                                }
                                                else
                                                {
                                                    LogAppend("Link未响应指令");
                                                    if (retry < action.Retry)
                                                    {
                                                        status = ActionStatus.Excute;
                                                        LogAppend($"retry[{retry}/{action.Retry}]");
                                                    }
                                                    else
                                                    {
                                                        LogAppend("重试超过设定");
                                                        return false;
                                                    }
                                                }
                                            }
                                        }


                                        // The end test comes after the send, so the last value
                                        // sent is the stop value, or the start value if it is
                                        // already past stop in the step's direction. Example:
                                        // start 1000, stop 1250, step 100 sends 1000, 1100 and
                                        // 1200; then 1300 is clamped to 1250 and sent, and 1250 >=
                                        // 1250 ends the sweep.
                                        if (step_ppm > 0)
                                        {
                                            if (tmpppm >= stop_ppm) break;
                                        }
                                        else
                                        {
                                            if (tmpppm <= stop_ppm) break;
                                        }
                                        tmpppm += step_ppm;

                                        // Clamping makes the final value sent exactly stop_ppm
                                        // instead of overshooting it. Example: start 1000, stop 0,
                                        // step -300 goes 700, 400, 100, then -200 becomes 0.
                                        if (step_ppm > 0)
                                        {
                                            if (tmpppm >= stop_ppm) tmpppm = stop_ppm;
                                        }
                                        else
                                        {
                                            if (tmpppm <= stop_ppm) tmpppm = stop_ppm;
                                        }
                                    }
                                    return true;
                                }
                            }
                            else
                            {
                                LogAppend($"输入参数有误");
                            }
                        }
                        else
                        {
                            LogAppend("输入参数不足");
                        }
                    }
                    else
                    {
                        LogAppend("当前连接产品的设备非Link设备，请更换为Link后重试");
                    }
                    break;
            }
            // Reached by unknown commands and by every failure path that breaks out of the switch.
            return false;
        }

        /// <summary>
        /// Runs one action. Send and Read actions build a payload, send it and, if WaitResponse is
        /// set, wait for the matching ack and decode its data. Ctrl actions are handed to
        /// CtrlFunciton. After each timeout the whole build-and-send is repeated until retry
        /// reaches action.Retry.
        /// </summary>
        private bool ExecuteAction(ref TestConfigration.TestConfig.Action action)
        {
            int retry = 0;
            ActionStatus status = ActionStatus.Excute;

            while (true)
            {
                // Every pass, including the first send and each retry, starts with a 10 ms pause.
                Thread.Sleep(10);
                if (status == ActionStatus.Excute)
                {
                    // retry counts send attempts, including the first.
                    retry++;
                    switch (action.Type)
                    {
                        case TestConfigration.TestConfig.ActionType.Send:
                        case TestConfigration.TestConfig.ActionType.Read:
                            // The address defaults to byte 1 when action.Addr is empty, but the
                            // command must always parse as a byte.
                            object addr = (byte)1;
                            object cmd = null;

                            if (false == string.IsNullOrEmpty(action.Addr))
                            {
                                if (!TestConfigration.TestConfig.StringToObject(action.Addr, "byte", ref addr))
                                {
                                    LogAppend($"获取地址失败,{action.Name}.{action.Addr}");
                                    return false;
                                }
                            }

                            if (!TestConfigration.TestConfig.StringToObject(action.Cmd, "byte", ref cmd))
                            {
                                LogAppend($"获取命令失败,{action.Name}.{action.Cmd}");
                                return false;
                            }

                            List<byte> bytes = new List<byte>();
                            if (action.Params.Count > 0)
                            {
                                foreach (var param in action.Params)
                                {
                                    bool ret = true;

                                    object paramvalue = null;
                                    var tmp = new List<byte>();

                                    // A value containing '$' anywhere is treated as a variable
                                    // reference, and the name is everything after the first
                                    // character. For "$speed" the name looked up is "speed".
                                    if (param.Value.Contains("$"))
                                    {
                                        //变量
                                        var v = new TestConfigration.TestConfig.Variable();
                                        var name = param.Value.Substring(1, param.Value.Length - 1);

                                        if (false == this.TestConfigItem.Variables.Get(name, ref v))
                                        {
                                            LogAppend($"获取参数失败,{action.Name}.{param.Name}");
                                            return false;
                                        }

                                        paramvalue = v.Value;
                                        // Variables are serialized using the variable's stored
                                        // type; literals use the parameter's declared type.
                                        ret = TestConfigration.TestConfig.ObjectToBytes(v.Value, v.Type, ref tmp);
                                    }
                                    else
                                    {
                                        paramvalue = param.Value;
                                        ret = TestConfigration.TestConfig.StringToBytes(param.Value, param.Type, ref tmp);
                                    }

                                    if (!ret)
                                    {
                                        LogAppend($"提取参数失败,{action.Name}.{param.Name}");
                                        return false;
                                    }

                                    // String parameters that serialize to fewer than StringLength
                                    // bytes are padded with zero bytes; longer ones are left as
                                    // they are. Example: 2 bytes with StringLength 5 get three
                                    // zero bytes appended.
                                    if (param.Type == "string" && tmp.Count < param.StringLength)
                                    {
                                        //补齐字符串长度
                                        byte[] fix = new byte[param.StringLength - tmp.Count];
                                        Array.Clear(fix, 0, fix.Length);
                                        tmp.AddRange(fix);
                                    }

                                    // Named parameters write their value back into the variable
                                    // table. A failed write is only logged and does not stop the
                                    // action.
                                    if (!string.IsNullOrEmpty(param.Name))
                                    {
                                        if (false == this.TestConfigItem.Variables.Set(param.Name, param.Type, paramvalue))
                                        {
                                            LogAppend($"更新变量失败,{action.Name}.{param.Name}");
                                        }
                                    }

                                    // Parameters are concatenated in declaration order to form the
                                    // payload.
                                    bytes.AddRange(tmp.ToArray());
                                }
                            }

                            bool sendret = false;
                            // Arming happens before the send on every attempt, and resetting
                            // clears any signal left from a previous action.
                            if (action.WaitResponse)
                            {
                                waitResponse.Cmd = Convert.ToByte(cmd);
                                waitResponse.ResponseEvent.Reset();//ResponseEvent_Ack状态必须复位
                                waitResponse.IsWaitResponse = true;//标记进入等待响应状态
                            }
                            if (bytes.Count > 0)
                            {
                                sendret = this.ScriptSendPacket(Convert.ToByte(addr), Convert.ToByte(cmd), bytes.ToArray(), 0, bytes.Count, 0, 100);
                            }
                            else
                            {
                                sendret = this.ScriptSendPacket(Convert.ToByte(addr), Convert.ToByte(cmd), 0, 100);
                            }

                            // Without WaitResponse, the action succeeds as soon as the packet is
                            // queued; with it, the loop moves on to waiting.
                            if (sendret)
                            {
                                if (action.WaitResponse)
                                {
                                    status = ActionStatus.WaitResponse;
                                }
                                else
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                return false;
                            }
                            // Leaves only the switch; the next loop pass enters the WaitResponse
                            // branch.
                            break;
                        // Ctrl actions return on their first pass and never reach the waiting
                        // branch.
                        case TestConfigration.TestConfig.ActionType.Ctrl:
                            return CtrlFunciton(ref action);
                    }
                }
                else if (status == ActionStatus.WaitResponse)
                {
                    // Waits up to action.Timeout ms for ScriptPacketHandler to signal the ack of
                    // the armed command.
                    if (waitResponse.ResponseEvent.WaitOne(action.Timeout))
                    {
                        switch (action.Type)
                        {
                            case TestConfigration.TestConfig.ActionType.Send:
                            case TestConfigration.TestConfig.ActionType.Read:
                                // For Send and Read, decoding the ack into action.Datas decides
                                // the action's result.
                                return GetDataValue(ref action.Datas, waitResponse.AckPacket);
                            case TestConfigration.TestConfig.ActionType.Ctrl:
                                break;
                            default:
                                return false;
                        }
                    }
                    else
                    {
                        //超时重试
                        if (retry >= action.Retry)
                        {
                            // Example with Retry 2: the first send sets retry to 1, and after a
                            // timeout 1 >= 2 is false, so it resends. The second timeout gives 2
                            // >= 2, and the action fails.
                            return false;
                        }
                        else
                        {
                            status = ActionStatus.Excute;
                            LogAppend("retry " + retry.ToString());
                        }
                    }
                }
                else
                {
                    // Any status other than Excute or WaitResponse ends the action as failed.
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs a step Repeat times, each pass running its actions in order and judging every Data
        /// value against its condition, while recording Result flags on data, actions and the step.
        /// The return value is false only when an action fails to execute or its data
        /// post-processing fails. A judging failure lowers only step.Result, so the caller checks
        /// both. A skipped step returns true without touching Result.
        /// </summary>
        private bool ExecuteStep(ref TestConfigration.TestConfig.Step step)
        {
            bool uItemRet = true;

            if (step.Skip) return true;

            // Result starts true and is only ever lowered here, so one failure in any pass sticks.
            step.Result = true;

            //基于表格
            if (this.TestConfigItem.IsSave)
            {
                // When saving, a timestamped header line naming the step and its repeat count goes
                // into ScriptLog ahead of the step's data rows.
                string contents = "";
                contents += Environment.NewLine;
                contents += $"{DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff")} StepName={step.Name} Repeat={step.Repeat}";
                this.ScriptLog.Add(contents);
            }

            // A Repeat of zero or less runs no actions and leaves Result true.
            for (int stepRepeatIndex = 0; stepRepeatIndex < step.Repeat; stepRepeatIndex++)
            {
                // A stop request ends the repeats between passes for every step except END, which
                // ignores it and runs all its repeats.
                if (IsScriptRunning == false)
                {
                    if (step.Name != "END")
                    {
                        LogAppend($"##### 用户终止运行，当前 Step[{step.Name}]，已执行{stepRepeatIndex}次 #####");
                        break;
                    }
                }

                // Any failure in the previous pass, including a judging failure, stops further
                // repeats.
                if (uItemRet == false || (bool)step.Result == false) break;

                LogAppend($"--> 第{stepRepeatIndex}次执行 Step[{step.Name}]");

                var actions = step.Actions;
                foreach (var _action in actions)
                {
                    // Copied into a local because the foreach variable cannot be passed by ref.
                    var action = _action;

                    action.Result = true;

                    LogAppend($"-----> 执行 Action[{_action.Name}]");

                    bool test_action = ExecuteAction(ref action);

                    if (test_action == false)
                    {
                        action.Result = false;
                        // Only the first Data entry is marked failed.
                        if (action.Datas.Count > 0) action.Datas[0].Result = false;
                        step.Result = false;
                        uItemRet = false;
                        LogAppend($"-----> Action[{action.Name}] 执行失败");

                        // For END, a failed action does not stop the step: its data is still
                        // post-processed and judged, and the remaining actions still run.
                        if (step.Name != "END") break;
                    }

                    //测试值数据处理
                    if (!ExecuteDataFunction(ref action))
                    {
                        // A post-processing failure stops the step's remaining actions, even for
                        // END.
                        LogAppend($"数据处理失败");
                        action.Result = false;
                        if (action.Datas.Count > 0) action.Datas[0].Result = false;
                        step.Result = false;
                        uItemRet = false;
                        break;
                    }

                    // Entries are judged in order, and judging stops at the first failing one, so
                    // later entries are not judged in this pass.
                    foreach (var data in action.Datas)
                    {
                        LogAppend($"Data[{data.Name}] 判定条件:{data.ConditionString}，Min:{data.Min.ToString()}, Max:{data.Max.ToString()}, Value:{data.Value.ToString()}");
                        //Judge test data condition
                        if (this.TestConfigItem.DataJudge(data))
                        {
                            data.Result = true;
                            // A null TestValue is logged as the text "null".
                            LogAppend($"TestValue = {data.TestValue ?? "null"}, PASS");
                        }
                        else
                        {
                            data.Result = false;
                            action.Result = false;
                            step.Result = false;
                            LogAppend($"TestValue = {data.TestValue ?? "null"}, FAIL");
                            break;
                        }
                    }

                    LogAppend($"-----> Action[{_action.Name}] 执行结束, 结果为：{_action.Result}");
                }
            }

            if (this.TestConfigItem.IsSave)
            {
                // A non-empty Title adds a CSV heading line. It starts with an index column
                // heading that matches the row number SaveStepLog writes first in each row.
                if (!string.IsNullOrEmpty(step.Title))
                {
                    this.ScriptLog.Add("序号," + step.Title);
                }

                SaveStepLog(step);//Save Log
            }

            return uItemRet;
        }


        /// <summary>
        /// 保存Log
        /// </summary>
        /// <param name="step"></param>
        private void SaveStepLog(TestConfigration.TestConfig.Step step)
        {
            // Writes one CSV row per collected value. The row count comes from the first Data
            // entry of any action, whether or not that entry is saved. Each row holds the row
            // index and then every Save-flagged entry's formatted value, with "null" where an
            // entry has fewer values. Example: if the first entry has 3 values and another has 2,
            // row 2 holds "null" for the second.
            if (step.Actions.Count > 0)
            {
                // If no action has any Data, rows is 0 and nothing is written.
                int rows = step.Actions.SelectMany(a => a.Datas).FirstOrDefault()?.TestValues.Count ?? 0;
                for (int rowIndex = 0; rowIndex < rows; rowIndex++)
                {
                    string line = rowIndex.ToString() + ",";
                    foreach (var action in step.Actions)
                    {
                        foreach (var data in action.Datas)
                        {
                            if (data.Save == false) continue;
                            if (data.TestValues.Count > rowIndex)
                            {
                                // Each value is followed by a comma, so every row ends with one.
                                line += TestConfigration.TestConfig.ObjectToString(data.TestValues[rowIndex], data.Type, data.Format) + ",";
                            }
                            else
                            {
                                line += "null,";
                            }
                        }
                    }
                    this.ScriptLog.Add(line);
                }
            }
        }


        /// <summary>
        /// Writes every ScriptLog line as UTF-8 to a file the user picks, with a timestamped
        /// default name. A warning is shown instead when the loaded script does not have IsSave
        /// set.
        /// </summary>
        private void OnSaveScriptLog()
        {
            if (this.TestConfigItem.IsSave)
            {
                SaveFileDialog fd = new SaveFileDialog();
                fd.FileName = $"Log_{DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff")}";
                fd.Filter = "(*.csv)|*.csv";
                if (fd.ShowDialog() == true)
                {
                    File.WriteAllLines(fd.FileName, this.ScriptLog, Encoding.UTF8);
                }
            }
            else
            {
                WindowsNotify(Status.Warning, "无数据可保存");
            }
        }

        /// <summary>
        /// Clears only the button result list; ScriptLog is left intact.
        /// </summary>
        private void OnClearScriptLog()
        {
            this.ScriptButtonLog.Clear();
        }

        /// <summary>
        /// Sends one configured packet on demand, building the address, command and payload the
        /// same way as ExecuteAction, including the '$' variable rule and string padding. With
        /// WaitResponse the packet requests an ack and OnScriptButtonHandler decodes the reply;
        /// without it, no ack or handler is used. Nothing waits here, so retries and timeout are
        /// left to the packet itself.
        /// </summary>
        private void OnScriptButtonClick(int index)
        {
            // index is used directly as a position in ConfigList.Packets, so an out-of-range value
            // throws.
            var packet = this.TestConfigItem.ConfigList.Packets[index];
            this.ScriptButtonLog.Clear();

            object addr = (byte)1;
            object cmd = null;

            if (false == string.IsNullOrEmpty(packet.Addr))
            {
                if (!TestConfigration.TestConfig.StringToObject(packet.Addr, "byte", ref addr))
                {
                    LogAppend($"获取地址失败,{packet.Name}.{packet.Addr}");
                    return;
                }
            }

            if (!TestConfigration.TestConfig.StringToObject(packet.Cmd, "byte", ref cmd))
            {
                LogAppend($"获取命令失败,{packet.Name}.{packet.Cmd}");
                return;
            }

            List<byte> bytes = new List<byte>();
            if (packet.Params.Count > 0)
            {
                foreach (var param in packet.Params)
                {
                    bool ret = true;

                    object paramvalue = null;
                    var tmp = new List<byte>();

                    if (param.Value.Contains("$"))
                    {
                        //变量
                        var v = new TestConfigration.TestConfig.Variable();
                        var name = param.Value.Substring(1, param.Value.Length - 1);

                        if (false == this.TestConfigItem.Variables.Get(name, ref v))
                        {
                            LogAppend($"获取参数失败,{packet.Name}.{param.Name}");
                            return;
                        }

                        paramvalue = v.Value;
                        ret = TestConfigration.TestConfig.ObjectToBytes(v.Value, v.Type, ref tmp);
                    }
                    else
                    {
                        paramvalue = param.Value;
                        ret = TestConfigration.TestConfig.StringToBytes(param.Value, param.Type, ref tmp);
                    }

                    if (!ret)
                    {
                        LogAppend($"提取参数失败,{packet.Name}.{param.Name}");
                        return;
                    }

                    if (param.Type == "string" && tmp.Count < param.StringLength)
                    {
                        //补齐字符串长度
                        byte[] fix = new byte[param.StringLength - tmp.Count];
                        Array.Clear(fix, 0, fix.Length);
                        tmp.AddRange(fix);
                    }

                    if (!string.IsNullOrEmpty(param.Name))
                    {
                        if (false == this.TestConfigItem.Variables.Set(param.Name, param.Type, paramvalue))
                        {
                            LogAppend($"更新变量失败,{packet.Name}.{param.Name}");
                        }
                    }

                    bytes.AddRange(tmp.ToArray());
                }
            }

            var p = new Packet();
            NeedAck type = NeedAck.Ack;
            if (packet.WaitResponse)
            {
                // Only one pending button request is tracked. A second click before the reply
                // overwrites the index, and the reply is decoded against the newer packet.
                this.ScriptButtonClickIndex = index;
                p.Handler = OnScriptButtonHandler;
                type = NeedAck.Ack;
            }
            else
            {
                this.ScriptButtonClickIndex = -1;
                p.Handler = null;
                type = NeedAck.NotAck;
            }
            // Retry and Timeout come from the configuration, because no loop here resends the
            // packet.
            p.Retry = packet.Retry;
            p.Timeout = packet.Timeout;

            if (bytes.Count > 0)
            {
                ProtocolHelper.CreatPacket(Addr.Host, Convert.ToByte(addr), 0x00, Convert.ToByte(cmd), bytes.ToArray(), 0, bytes.Count, type, ref p);
                SendPacket(p, true);
            }
            else
            {
                ProtocolHelper.CreatPacket(Addr.Host, Convert.ToByte(addr), 0x00, Convert.ToByte(cmd), type, ref p);
                SendPacket(p, true);
            }
        }


        /// <summary>
        /// Handles the reply to a button packet. On an ack it decodes the Data entries with
        /// GetDataValue, logs the shown entries and queues one row per shown entry into
        /// ScriptButtonLog; any other event is reported as a timeout. The index is reset to -1 on
        /// every path, so a late second event finds no pending request and reports a mismatch.
        /// </summary>
        private void OnScriptButtonHandler(PacketEvents e, Packet packet)
        {
            if (e == PacketEvents.PacketAck)
            {
                if (this.ScriptButtonClickIndex >= 0)
                {
                    var tmpPacket = this.TestConfigItem.ConfigList.Packets[this.ScriptButtonClickIndex];
                    bool ret = GetDataValue(ref tmpPacket.Datas, packet);
                    if (ret)
                    {
                        string line = $">>>>>>>>>>>> {tmpPacket.Name}" + Environment.NewLine;
                        foreach (var data in tmpPacket.Datas)
                        {
                            if (data.Show)
                            {
                                string value = "";

                                if (data.TestValue == null)
                                {
                                    value = "null";
                                }
                                else
                                {
                                    // Entries formatted as "Version" are converted to uint and
                                    // rendered by Converter.UintToVersionString.
                                    if (data.Format == "Version")
                                    {
                                        uint tmpValue = Convert.ToUInt32(data.TestValue);
                                        value = Converter.UintToVersionString(tmpValue);
                                    }
                                    else
                                    {
                                        value = data.TestValue == null ? "null" : data.TestValue.ToString();
                                    }
                                }

                                line += $"{data.Name} = {value}" + Environment.NewLine;

                                //Lv dispaly 
                                ItemList.TestItem item = new ItemList.TestItem();
                                item.Name = tmpPacket.Name;
                                item.Item = data.Name;
                                // The row reuses TestItem's fields: Index holds the entry's byte
                                // offset and Result holds its type.
                                item.Index = data.Offset;
                                item.Result = data.Type;
                                item.Value = value;

                                // The row is posted through a DispatcherSynchronizationContext on
                                // the application dispatcher, so the collection is changed on the
                                // dispatcher's thread rather than on the thread this handler runs
                                // on. Each closure captures its own item.
                                ThreadPool.QueueUserWorkItem(c =>
                                {
                                    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Application.Current.Dispatcher));
                                    SynchronizationContext.Current.Post(pl =>
                                    {
                                        ScriptButtonLog.Add(item);
                                    }, null);
                                });
                            }
                        }
                        LogAppend(line);
                    }
                    else
                    {
                        WindowsNotify(Status.Warning, "脚本执行：数据解析失败");
                    }
                }
                else
                {
                    WindowsNotify(Status.Warning, "脚本执行：序号不匹配，请重试");
                }
                this.ScriptButtonClickIndex = -1;
            }
            else
            {
                this.ScriptButtonClickIndex = -1;
                WindowsNotify(Status.Warning, "脚本执行：设备响应超时");
            }
        }

        /// <summary>
        /// 初始化测试项列表
        /// </summary>
        /// <param name="config"></param>
        void InitList(TestConfigration.TestConfig config)
        {
            // Rebuilds both UI lists from the config. Each step gets one row, disabled and with a
            // blank result. Each packet gets one button whose Value is the packet's Index and
            // whose command calls OnScriptButtonClick.
            StepList.Clear();
            foreach (var step in config.ConfigList.Steps)
            {
                ItemList.TestItem item = new ItemList.TestItem();
                item.Index = step.Index;
                item.IsEnable = false;
                item.Name = step.Name;
                item.Result = " ";
                StepList.Add(item);
            }

            ScriptButtonList.Clear();
            foreach (var packet in config.ConfigList.Packets)
            {
                BaseControl c = new BaseControl();
                c.Name = packet.Name;
                c.Content = packet.Name;
                c.Value = packet.Index;
                c.Command = new RelayCommand<int>(OnScriptButtonClick, false);
                ScriptButtonList.Add(c);
            }
        }

        /// <summary>
        /// Lets the user pick an XML script, replaces TestConfigItem with a fresh config and parses
        /// the file. On success the lists are rebuilt, running and saving are enabled, and loading
        /// is disabled. On a parse failure or exception, loading is re-enabled and running and
        /// saving are disabled. TestConfigItem is replaced before parsing, so a failed load leaves
        /// the new, unparsed config in place.
        /// </summary>
        void OnLoadScript()
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "脚本文件(*.xml)|*.xml|所有文件(*.*)|*.*";
            fd.Multiselect = false;
            fd.Title = "选择脚本文件";
            if (fd.ShowDialog() == true)
            {
                this.TestConfigItem = new TestConfigration.TestConfig();
                try
                {
                    if (this.TestConfigItem.ReadConfig(fd.FileName))
                    {
                        var name = this.TestConfigItem.ConfigList.ProjectName;
                        InitList(this.TestConfigItem);

                        BtnLoadScript.IsEnabled = false;
                        BtnExeScript.IsEnabled = true;
                        BtnSaveScriptLog.IsEnabled = true;
                    }
                    else
                    {
                        BtnLoadScript.IsEnabled = true;
                        BtnExeScript.IsEnabled = false;
                        BtnSaveScriptLog.IsEnabled = false;
                        WindowsNotify(Status.Warning, "脚本解析失败");
                    }
                }
                catch(Exception ex)
                {
                    BtnLoadScript.IsEnabled = true;
                    BtnExeScript.IsEnabled = false;
                    BtnSaveScriptLog.IsEnabled = false;
                    WindowsNotify(Status.Warning, "加载失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Toggles the script. While a run is active it only clears IsScriptRunning, which the
        /// worker checks between steps and between repeats, and relabels the button. Otherwise it
        /// starts ScriptLog with path and time header lines, rebuilds the lists and signals
        /// Event_ExecuteStep to wake ThreadScriptHandler.
        /// </summary>
        void OnExeScript()
        {
            if (IsScriptRunning)
            {
                IsScriptRunning = false;
                BtnExeScript.Content = "正在停止";
            }
            else
            {
                this.ScriptLog.Clear();
                this.ScriptLog.Add("脚本路径：" + this.TestConfigItem.ScriptPath);
                this.ScriptLog.Add("执行时间：" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff"));

                InitList(this.TestConfigItem);

                Event_ExecuteStep.Set();
            }
        }

        /// <summary>
        /// Worker loop: waits for Event_ExecuteStep, then walks the script with GetNextStep until
        /// no next step exists. Each step is run with ExecuteStep, and its PASS/FAIL text and shown
        /// values are posted to the step list. A stop request diverts the walk to the step named
        /// END, or ends it at once if there is none. Buttons and IsScriptRunning are restored after
        /// every run, even when the script has no steps.
        /// </summary>
        void ThreadScriptHandler()
        {
            while(true)
            {
                if (Event_ExecuteStep.WaitOne())
                {
                    // An empty Step is passed to GetNextStep as the current step on the first
                    // pass.
                    TestConfigration.TestConfig.Step currentStep = new TestConfigration.TestConfig.Step();
                    TestConfigration.TestConfig.Step nextStep = new TestConfigration.TestConfig.Step();

                    // Resetting after waking makes the next WaitOne block until the next start
                    // request.
                    Event_ExecuteStep.Reset();
                    if (this.TestConfigItem.ConfigList.Steps.Count > 0)
                    {
                        BtnLoadScript.IsEnabled = false;
                        BtnExeScript.IsEnabled = true;
                        BtnSaveScriptLog.IsEnabled = true;
                        BtnExeScript.Content = "正在运行";
                        LogAppend("----- 脚本开始运行 -----");
                        TestConfigItem.ClearResults();
                        // From here on, clicking the run button in OnExeScript counts as a stop
                        // request.
                        IsScriptRunning = true;
                        while (true)
                        {
                            Thread.Sleep(10);

                            if (TestConfigItem.GetNextStep(currentStep, ref nextStep))
                            {
                                // A stop is honoured only between steps: the chosen next step is
                                // replaced by END unless it already is END, and END then runs
                                // normally.
                                if (IsScriptRunning == false)
                                {
                                    LogAppend("### 用户终止运行...");
                                    if (nextStep.Name != "END")
                                    {
                                        nextStep = TestConfigItem.FindStepByName("END");
                                        if (nextStep == null)
                                        {
                                            WindowsNotify(Status.Warning, "找不到步骤 [END]，脚本直接结束");
                                            break;
                                        }
                                    }
                                    LogAppend($"### 因用户终止运行，提前执行步骤 Step[{nextStep.Name}]");
                                }
                                LogAppend($"当前步骤 Step[{currentStep.Name}]，下一步骤 Step[{nextStep.Name}]");
                                currentStep = nextStep;
                            }
                            else
                            {
                                LogAppend($"Step[{currentStep.Name}] 无后续步骤，结束");
                                break;
                            }

                            bool ret;
                            
                            string resultText = "";
                            string value_current = "";

                            // Marks the step's row as Testing before it runs.
                            SetResultListByIndex(currentStep.Index, "Testing","-");

                            LogAppend($"--> 执行 Step[{currentStep.Name}]...");

                            //Execute Test
                            ret = ExecuteStep(ref currentStep);

                            // ExecuteStep's return value reflects only execution errors, so
                            // judging failures are found here by scanning action Results. The scan
                            // stops at the first failed or unset action, so values of later
                            // actions are not shown.
                            if (ret)
                            {
                                // Overwrites the step Result with true before the actions are
                                // rescanned.
                                currentStep.Result = true;

                                foreach (var action in currentStep.Actions)
                                {
                                    foreach (var data in action.Datas)
                                    {
                                        if (data.Show)
                                        {
                                            string value = "";
                                            if (data.TestValue == null)
                                            {
                                                value = "null";
                                            }
                                            else
                                            {
                                                if (data.Format == "Version")
                                                {
                                                    uint tmpValue = Convert.ToUInt32(data.TestValue);
                                                    value = Converter.UintToVersionString(tmpValue);
                                                }
                                                else
                                                {
                                                    value = data.TestValue == null ? "null" : data.TestValue.ToString();
                                                }
                                            }
                                            value_current += "{" + data.Name + "=" + value + "} ";
                                        }
                                    }

                                    // A null action Result counts as a failure.
                                    if (action.Result == null || (bool)action.Result == false)
                                    {
                                        currentStep.Result = false;
                                        break;
                                    }
                                }
                                LogAppend($"--> Step[{currentStep.Name}] 执行成功, 结果为：{currentStep.Result}");
                            }
                            else
                            {
                                LogAppend($"--> Step[{currentStep.Name}] 执行失败");
                                currentStep.Result = false;
                            }

                            // Ignored steps are prefixed IGNORE_, giving IGNORE_PASS or
                            // IGNORE_FAIL. This loop does not stop on a failure; what runs next is
                            // left to GetNextStep.
                            if (currentStep.Ignore)
                            {
                                resultText = "IGNORE_";
                            }
                            resultText += (bool)currentStep.Result ? "PASS" : "FAIL";

                            SetResultListByName(currentStep.Name, resultText, value_current);

                            // For an ignored failed step, only a log line is added here.
                            if ((bool)currentStep.Result == false)
                            {
                                if (currentStep.Ignore)
                                {
                                    LogAppend($"--> 忽略 Step[{currentStep.Name}] 的判定结果");
                                }
                            }
                        }
                    }
                    // Reached after a run, and also when the script has no steps.
                    BtnLoadScript.IsEnabled = true;
                    BtnExeScript.IsEnabled = true;
                    BtnSaveScriptLog.IsEnabled = true;
                    BtnExeScript.Content = "运行脚本";
                    IsScriptRunning = false;
                    WindowsNotify(Status.Succeess, "脚本已执行完毕");
                    LogAppend("----- 结束 -----");
                }
            }
        }
    }
}
