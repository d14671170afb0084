using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cynovia
{
    public class equip_daltetra_tests
    {
        static readonly byte[] doubleframe1708 = { 0xFA, 0x03, 0x0A, 0x0A, 0x00, 0x00, 0x00 };
        static readonly byte[] doubleframe2918 = { 0xFF, 0x03, 0x0A, 0x0A, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// 两帧一次推送：帧头后有整帧才算；没有读数不校准；单帧也读；重开换新连接；对方断开即关闭
        /// </summary>
        static void doubleccd(equip_interface equip, string name, byte[] frame)
        {
            // Written before the equipment is built, so the file is there when both "front" and
            // "end" point at it.
            File.WriteAllText("polynomial.txt", "0\n0.01\n0\n0\n0\n");
            tcppeer peer = new tcppeer();
            hosted ccd = new hosted(equip, name, "ip", "127.0.0.1", "port", peer.port.ToString(),
                "front", "polynomial.txt", "end", "polynomial.txt", "gauge", "10", "modify", "0");
            Assert.Equal("关闭", ccd.equip.state());
            Assert.True(ccd.equip.action("通讯打开", ""));
            Assert.Equal("打开", ccd.equip.state());
            // No frame has been pushed yet, so calibrating only logs its failure and the action's
            // result is not asserted.
            ccd.equip.action("校准到", "20");
            Assert.True(ccd.logged("没有读数,无法校准"));
            // Two copies of the frame go out in one send each push interval.
            peer.push = frame.Concat(frame).ToArray();
            // Waits for the first positive reading on channel 1.
            Assert.Equal(18.86, (double)ccd.value("通道1", v => (double)v > 0), 6);
            ccd.equip.action("校准到", "20");
            Assert.Equal(20.0, (double)ccd.value("通道1", v => Math.Abs((double)v - 20) < 1e-6), 6);
            // After calibrating to 20, the saved "modify" equals 20 − 18.86 = 1.14, written with
            // three decimals.
            Assert.Equal("1.140", JObject.Parse(File.ReadAllText(name + "_configuration.json"))["modify"].ToString());
            byte[] single = (byte[])frame.Clone();
            single[4] = 100;
            // A longer gap between sends keeps the single frames further apart in time.
            peer.pushinterval = 200;
            peer.push = single;
            Assert.Equal(21.0, (double)ccd.value("通道1", v => Math.Abs((double)v - 21) < 1e-6), 6);
            ccd.equip.action("通讯关闭", "");
            ccd.equip.action("通讯打开", "");
            // Reopening must drop the old connection, which the peer counts as its first
            // disconnect.
            Assert.True(wait.until(() => peer.disconnects == 1));
            peer.Dispose();
            // Once the peer is gone, the equipment is expected to notice on its own and report
            // closed.
            Assert.True(wait.until(() => ccd.equip.state() == "关闭"));
        }

        [Fact]
        public void ccd1708double_opens_new_and_calibrates()
        {
            doubleccd(new equip_daltetra_1708ccddouble(), "ccd1708double", doubleframe1708);
        }

        [Fact]
        public void ccd2918double_opens_new_and_calibrates()
        {
            doubleccd(new equip_daltetra_2918ccddouble(), "ccd2918double", doubleframe2918);
        }

        static byte[] waveform()
        {
            // Two 0xFF bytes, then the values i % 200, so every position after the first two is
            // predictable.
            byte[] waveform = new byte[10881];
            waveform[0] = 0xFF;
            waveform[1] = 0xFF;
            for (int i = 2; i < waveform.Length; i++) waveform[i] = (byte)(i % 200);
            return waveform;
        }

        [Fact]
        public void wave_requests_its_channel_and_shows_the_waveform()
        {
            byte[] waveform = equip_daltetra_tests.waveform();
            // Port 1 on loopback is taken to have no listener, so starting fails and returns
            // false.
            Assert.False(new hosted(new equip_daltetra_2918ccdwave(), "wavenone", "ip", "127.0.0.1", "port", "1").equip.action("启动", "3"));
            // the first three answers hold no frame at all
            int requests = 0;
            // A two-byte request whose second byte is 0x0A gets an all-zero block of waveform
            // length for its first three times, then the waveform; 0x0B gets a fixed status
            // answer; anything else gets no reply.
            using (tcppeer peer = new tcppeer(data => data.Length == 2 && data[1] == 0x0A ? (++requests <= 3 ? new byte[waveform.Length] : waveform)
                : data.Length == 2 && data[1] == 0x0B ? new byte[] { 0xFF, 0x00, 0x08, 1, 2, 3, 4, 5, 0 } : null))
            {
                hosted wave = new hosted(new equip_daltetra_2918ccdwave(), "wave", "ip", "127.0.0.1", "port", peer.port.ToString());
                wave.equip.action("启动", "3");
                // The longer 10 s limit covers the three empty answers before a real frame
                // arrives.
                Assert.True(wait.until(() => wave.panel.Any(p => p.Item1 == "wave"), 10000));
                byte[] frame = (byte[])wave.panel.First(p => p.Item1 == "wave").Item2;
                Assert.Equal(10880, frame.Length);
                // The shown frame is the waveform minus its first byte, hence 10880 bytes.
                Assert.Equal(waveform.Skip(1).ToArray(), frame);
                // The status panel holds the 0x0B answer without its first two bytes and its last
                // byte.
                Assert.Equal(new byte[] { 0x08, 1, 2, 3, 4, 5 }, wave.panel.First(p => p.Item1 == "status").Item2);
                byte[] sent = peer.receivedbytes();
                // Checks the order of the first four two-byte requests: 0x0B, 0x08, 0x0A, 0x08,
                // each after 0x83.
                Assert.Equal(new byte[] { 0x83, 0x0B, 0x83, 0x08, 0x83, 0x0A, 0x83, 0x08 }, sent.Take(8).ToArray());
                // Cleared so the next assertion sees only what the light setting sends.
                peer.clear();
                wave.equip.action("设置光强", "3");
                Assert.True(wait.until(() => peer.receivedbytes().Length > 0));
                Assert.Equal(new byte[] { 0x83, 0x63 }, peer.receivedbytes().Take(2).ToArray());
                wave.equip.action("停止", null);
                wave.equip.action("启动", "3");
                // Stopping and starting again must use a new connection, so the peer counts one
                // disconnect; the final stop makes it two.
                Assert.True(wait.until(() => peer.disconnects == 1));
                wave.equip.action("停止", null);
                Assert.True(wait.until(() => peer.disconnects == 2));
            }
        }

        [Fact]
        public void filter_smooths_refills_on_a_jump_and_keeps_its_settings()
        {
            // Threshold 0.1 and a queue of 4 values.
            hosted filter = new hosted(new equip_daltetra_movemeanfilter(), "filter", "threshold", "0.1", "queuenumber", "4");
            foreach (double v in new[] { 5, 5, 5.04, 9 }) filter.equip.input("滤波输入通道1", 4, v);
            Assert.True(wait.until(() => filter.data.Count == 4));
            // 5.01 is (5 + 5 + 5 + 5.04) / 4, while 9, more than 0.1 away from that, comes out as
            // 9 itself.
            Assert.Equal(new[] { 5, 5, 5.01, 9 }, filter.data.Select(d => Math.Round((double)d.Item3, 6)));
            // Inputs may be double, float or int; 9.04f is not exactly 9.04, so the next check
            // allows 5 decimals.
            filter.equip.input("滤波输入通道1", 3, 9.04f);
            filter.equip.input("滤波输入通道1", 2, 9);
            Assert.True(wait.until(() => filter.data.Count == 6));
            // 9.01 is (9 + 9 + 9 + 9.04) / 4, the same pattern as after the jump to 9.
            Assert.Equal(9.01, (double)filter.data.ToArray()[4].Item3, 5);
            filter.equip.action("移动平均滤波队列数量设置", "2");
            // The saved queue number is later "2", so the value 0 is expected to leave the setting
            // unchanged.
            filter.equip.action("移动平均滤波队列数量设置", "0");
            filter.equip.action("移动平均滤波阈值设置", "5");
            filter.equip.input("滤波输入通道1", 4, 13.0);
            Assert.True(wait.until(() => filter.data.Count == 7));
            // With threshold 5 and queue 2, 13 is within 5 of 9, and (9 + 13) / 2 gives 11.
            Assert.Equal(11.0, filter.data.ToArray()[6].Item3);
            filter.equip.action("保存设置到文件", "");
            JObject saved = JObject.Parse(File.ReadAllText("filter_configuration.json"));
            // The threshold is saved with three decimals, e.g. 5 as "5.000".
            Assert.Equal("5.000", saved["threshold"].ToString());
            Assert.Equal("2", saved["queuenumber"].ToString());
            filter.equip.release();
        }
    
        /// <summary>
        /// 跑数：连不上即停止；启动报参数和步长，自动跑数每步到位后记录一次边沿并走下一步，到头两个命令，停止断开各连接，停止后立即再启动用新连接
        /// </summary>
        static void rundata(equip_interface equip, string name, string parameter, byte[] frame, bool single, bool wave)
        {
            // A fresh instance of the same class, every port set to 1 on loopback, so the failed
            // run leaves equip untouched.
            hosted unreachable = new hosted((equip_interface)Activator.CreateInstance(equip.GetType()), name + "unreachable", "motorip", "127.0.0.1", "motorport", "1",
                "leftdataip", "127.0.0.1", "leftdataport", "1", "rightdataip", "127.0.0.1", "rightdataport", "1",
                "doubledataip", "127.0.0.1", "doubledataport", "1", "waveip", "127.0.0.1", "waveport", "1", "interval", "2.5", "gauge", "10", "step", "0.5");
            unreachable.equip.action("启动", "");
            Thread.Sleep(500);
            // After its connections fail the bench has already stopped, so stop returns false.
            Assert.False(unreachable.equip.action("停止", ""));
            byte[] pushed = frame.Concat(frame).ToArray();
            byte[] waveform = equip_daltetra_tests.waveform();
            // The motor peer answers every byte it receives with a 0x55 byte.
            using (tcppeer motor = new tcppeer(data => data.Select(b => (byte)0x55).ToArray()))
            using (tcppeer ccd1 = new tcppeer(null, pushed))
            using (tcppeer ccd2 = new tcppeer(null, pushed))
            using (tcppeer wavepeer = new tcppeer(data => data.Length == 2 && data[1] == 0x0A ? waveform : null))
            {
                // the single benches take a reading only when both sides sent within one 10 ms pass
                ccd1.pushinterval = ccd2.pushinterval = 5;
                // Single benches use both ccd peers; double benches read only doubledataport,
                // which is ccd1's port.
                tcppeer[] peers = single ? new[] { motor, ccd1, ccd2 } : new[] { motor, ccd1 };
                hosted bench = new hosted(equip, name, "motorip", "127.0.0.1", "motorport", motor.port.ToString(),
                    "leftdataip", "127.0.0.1", "leftdataport", ccd1.port.ToString(), "rightdataip", "127.0.0.1", "rightdataport", ccd2.port.ToString(),
                    "doubledataip", "127.0.0.1", "doubledataport", ccd1.port.ToString(), "waveip", "127.0.0.1", "waveport", wavepeer.port.ToString(),
                    "interval", "2.5", "gauge", "10", "step", "0.5");
                bench.equip.action("启动", "");
                // Single benches show the interval setting (2.5), double ones the gauge (10).
                Assert.Equal(single ? 2.5 : 10.0, Convert.ToDouble(bench.panel.First(p => p.Item1 == parameter).Item2));
                Assert.Equal(0.5, bench.panel.First(p => p.Item1 == "step").Item2);
                Assert.True(wait.until(() => bench.panel.Any(p => p.Item1 == "ccdrealdata")));
                bench.equip.action("自动跑数", "");
                // Two or more "ccdready" records mean the automatic run completed at least two
                // steps.
                Assert.True(wait.until(() => bench.panel.Count(p => p.Item1 == "ccdready") >= 2));
                bench.equip.action("停止自动跑数", "");
                var record = (System.Collections.Generic.Dictionary<string, object>)bench.panel.First(p => p.Item1 == "ccdready").Item2;
                Assert.Equal(400, record["edge1"]);
                Assert.Equal(single ? 400 : 656, record["edge2"]);
                // At least two 0x71 bytes must have reached the motor during the automatic run.
                Assert.True(motor.receivedbytes().Count(b => b == 0x71) >= 2);
                // The pause lets bytes still under way arrive before clearing, so only the next
                // two commands are counted.
                Thread.Sleep(100);
                motor.clear();
                bench.equip.action("前进到头", "");
                bench.equip.action("后退到头", "");
                Assert.True(wait.until(() => motor.receivedbytes().Length == 2));
                // Forward-to-end sends 0x64 and back-to-end 0x72, in call order.
                Assert.Equal(new byte[] { 0x64, 0x72 }, motor.receivedbytes());
                if (wave)
                {
                    Assert.True(wait.until(() => bench.panel.Any(p => p.Item1.StartsWith("wavechange")), 10000));
                    // Wave benches request their waveform starting with 0x81 0x0A.
                    Assert.Equal(new byte[] { 0x81, 0x0A }, wavepeer.receivedbytes().Take(2).ToArray());
                    // The wave peer then joins the peers whose disconnects are checked.
                    peers = peers.Concat(new[] { wavepeer }).ToArray();
                }
                bench.equip.action("停止", "");
                bench.equip.action("启动", "");
                // Stop then start must close every connection in use and open new ones, one
                // disconnect per peer; the final stop makes two.
                Assert.True(wait.until(() => peers.All(p => p.disconnects == 1)));
                bench.equip.action("停止", "");
                Assert.True(wait.until(() => peers.All(p => p.disconnects == 2)));
            }
        }

        [Fact]
        public void rundata1708single_runs_steps_and_stops()
        {
            rundata(new equip_daltetra_1708singlerundata(), "rundata1708single", "interval", new byte[] { 0xFA, 0x03, 0x10, 0, 0, 0 }, true, false);
        }

        [Fact]
        public void rundata1708double_runs_steps_and_stops()
        {
            rundata(new equip_daltetra_1708doublerundata(), "rundata1708double", "gauge", new byte[] { 0xFA, 0x03, 0x10, 0x05, 0x10, 0, 0 }, false, false);
        }

        [Fact]
        public void rundata2918single_runs_steps_shows_waves_and_stops()
        {
            rundata(new equip_daltetra_2918singlerundata(), "rundata2918single", "interval", new byte[] { 0xFF, 0x03, 0x10, 0, 0, 0, 0, 0 }, true, true);
        }

        [Fact]
        public void rundata2918double_runs_steps_shows_its_wave_and_stops()
        {
            rundata(new equip_daltetra_2918doublerundata(), "rundata2918double", "gauge", new byte[] { 0xFF, 0x03, 0x10, 0x05, 0x10, 0, 0, 0 }, false, true);
        }
    
        [Fact]
        public void led_shows_panel_and_chain_values_over_modbus()
        {
            modbusslave slave = new modbusslave();
            // The peer passes each received chunk to slave.handle and sends back its replies.
            using (tcppeer peer = new tcppeer(slave.handle))
            {
                hosted led = new hosted(new equip_daltetra_led(), "ledmodbus", "communication", "tcp", "ip", "127.0.0.1", "port", peer.port.ToString(),
                    "protocol", "modbus", "totalnumber", "6", "accuracy", "2");
                led.equip.action("模拟输入通道2", "12.34");
                // Simulated input before opening must send nothing.
                Assert.Empty(peer.receivedbytes());
                led.equip.action("通讯打开", "");
                // Opening an already open link returns false.
                Assert.False(led.equip.action("通讯打开", ""));
                led.equip.action("模拟输入通道2", "12.34");
                led.equip.input("输入通道1", 3, 5.5f);
                led.equip.input("输入通道3", 5, "7");
                // The asserts expect channel n at unit n, register 1, scaled by 10^accuracy: 5.5
                // gives 550 and 12.34 gives 1234; register 0 stays 0.
                Assert.True(wait.until(() => slave.registers(1)[1] == 550));
                Assert.Equal(new ushort[] { 0, 1234 }, slave.registers(2).Take(2).ToArray());
                // Channel 3 got the string "7", and unit 3 is expected to stay 0.
                Assert.Equal(0, slave.registers(3)[1]);
                led.equip.release();
            }
        }

        [Fact]
        public void led_sends_an_ascii_line()
        {
            using (tcppeer peer = new tcppeer())
            {
                hosted led = new hosted(new equip_daltetra_led(), "ledascii", "communication", "tcp", "ip", "127.0.0.1", "port", peer.port.ToString(),
                    "protocol", "ascii", "totalnumber", "6", "accuracy", "2");
                led.equip.action("通讯打开", "");
                led.equip.action("模拟输入通道2", "12.34");
                Assert.True(wait.until(() => peer.receivedbytes().Length == 11));
                // 11 bytes: channel number, comma, the value as "0012.34" (seven characters, two
                // decimals), then CR LF.
                Assert.Equal("2,0012.34\r\n", System.Text.Encoding.ASCII.GetString(peer.receivedbytes()));
                led.equip.release();
            }
        }
    }
}
