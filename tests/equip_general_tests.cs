/*
 * Tests the tcp and com terminals and the modbus and protocol devices against local peers: a tcp
 * echo peer, a serial port pair, an in-process modbus slave, and a peer that pushes one fixed
 * frame. Terminal tests configure everything through actions and read what reaches the control
 * panel. Modbus and protocol tests pass communication settings followed by shared output
 * definitions, then check published values, the receive thread's exit log, and the state after
 * close, reopen and a dropped peer.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace cynovia
{
    public class equip_general_tests
    {
        [Fact]
        public void tcp_sends_hex_with_crc_and_shows_the_echo()
        {
            using (tcppeer peer = tcppeer.echo())
            {
                hosted tcp = new hosted(new equip_general_tcp(), "tcp");
                tcp.equip.action("设置IP", "127.0.0.1");
                tcp.equip.action("设置端口", peer.port.ToString());
                // Hex send turns the spaced text into bytes and the crc setting appends the modbus
                // CRC, so 01 03 00 00 00 01 goes out as eight bytes ending 84 0A.
                tcp.equip.action("设置16进制发送", "1");
                tcp.equip.action("设置16进制接收", "1");
                tcp.equip.action("设置crc校验", "1");
                tcp.equip.action("打开", "");
                Assert.Equal("打开", tcp.equip.state());
                tcp.equip.action("发送数据", "01 03 00 00 00 01");
                Assert.True(wait.until(() => tcp.panel.Any(p => p.Item1 == "receivedata")));
                Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, peer.receivedbytes());
                // With hex receive on, each received byte is shown as two hex digits followed by a
                // space, the last one included.
                Assert.Equal("01 03 00 00 00 01 84 0A ", tcp.panel.First(p => p.Item1 == "receivedata").Item2);
                tcp.equip.release();
            }
        }

        [Fact]
        public void tcp_reopen_closes_the_old_link_and_a_closed_peer_reads_closed()
        {
            tcppeer peer = tcppeer.echo();
            hosted tcp = new hosted(new equip_general_tcp(), "tcpreopen");
            tcp.equip.action("设置IP", "127.0.0.1");
            tcp.equip.action("设置端口", peer.port.ToString());
            tcp.equip.action("打开", "");
            tcp.equip.action("关闭", "");
            // The second open must drop the first connection, counted by the peer as one
            // disconnect.
            tcp.equip.action("打开", "");
            Assert.True(wait.until(() => peer.disconnects == 1));
            // Losing the peer must bring the state to 关闭 and send statue false to the panel.
            peer.Dispose();
            Assert.True(wait.until(() => tcp.equip.state() == "关闭"));
            Assert.Contains(tcp.panel, p => p.Item1 == "statue" && (bool)p.Item2 == false);
        }

        [Fact]
        public void com_sends_hex_with_crc_and_shows_text_from_the_peer()
        {
            using (serialpair pair = new serialpair())
            {
                hosted com = new hosted(new equip_general_com(), "com");
                com.equip.action("设置串口号", pair.deviceport);
                com.equip.action("设置波特率", "9600");
                com.equip.action("设置16进制发送", "1");
                com.equip.action("设置crc校验", "1");
                com.equip.action("打开串口", "");
                Assert.Equal("打开", com.equip.state());
                com.equip.action("发送数据", "01 03 00 00 00 01");
                Assert.True(wait.until(() => pair.receivedbytes().Length == 8));
                Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, pair.receivedbytes());
                // Hex receive was never set, so these ASCII bytes must show as the text hello.
                pair.send(System.Text.Encoding.ASCII.GetBytes("hello"));
                Assert.True(wait.until(() => com.panel.Any(p => p.Item1 == "receivedata")));
                Assert.Equal("hello", com.panel.First(p => p.Item1 == "receivedata").Item2);
                Thread.Sleep(1200);
                com.equip.release();
                Thread.Sleep(1200);
                // Sent after release, these bytes must not reach the panel, leaving only the hello
                // entry.
                pair.send(System.Text.Encoding.ASCII.GetBytes("late"));
                Thread.Sleep(1500);
                Assert.Single(com.panel.Where(p => p.Item1 == "receivedata"));
            }
        }

        /// <summary>
        /// Shared after the communication keys: poll unit 1 from address 0 for 5 registers every
        /// 100 ms, split as a (1 register, add), b (2, float), c (2, int).
        /// </summary>
        static readonly string[] modbusoutputs = { "interval", "100", "equipnumber", "1", "registeraddress", "0", "registernum", "5", "outputnum", "3",
            "outputname1", "a", "outputregisternum1", "1", "outputcategory1", "add",
            "outputname2", "b", "outputregisternum2", "2", "outputcategory2", "float",
            "outputname3", "c", "outputregisternum3", "2", "outputcategory3", "int" };

        static modbusslave workedslave()
        {
            modbusslave slave = new modbusslave();
            // 0x012C is 300; 0x4048F5C3 is the float nearest 3.14, hence the five-place
            // comparison; 0x0001 0x0002 is expected as 131073 = 0x00020001, second register high.
            new ushort[] { 0x012C, 0x4048, 0xF5C3, 0x0001, 0x0002 }.CopyTo(slave.registers(1), 0);
            return slave;
        }

        static void assertworkedvalues(hosted modbus)
        {
            Assert.Equal(300.0, modbus.value("a"));
            Assert.Equal(3.14, (double)modbus.value("b"), 5);
            Assert.Equal(131073.0, modbus.value("c"));
            // Every published value must carry category 4, and closing must end the polling thread
            // with its exit log.
            Assert.All(modbus.data, d => Assert.Equal(4, d.Item2));
            modbus.equip.action("关闭", "");
            Assert.True(modbus.logged("退出循环接收线程"));
        }

        [Fact]
        public void modbus_over_tcp_publishes_the_worked_registers()
        {
            using (tcppeer peer = new tcppeer(workedslave().handle))
            {
                hosted modbus = new hosted(new equip_general_modbus(), "modbustcp",
                    new[] { "communication", "tcp", "ip", "127.0.0.1", "port", peer.port.ToString() }.Concat(modbusoutputs).ToArray());
                modbus.equip.action("打开", "");
                // outputs() lists the channel names in their configured order.
                Assert.Equal(new[] { "a", "b", "c" }, modbus.equip.outputs());
                assertworkedvalues(modbus);
            }
        }

        [Fact]
        public void modbus_over_serial_publishes_the_worked_registers()
        {
            using (serialpair pair = new serialpair(workedslave().handle))
            {
                hosted modbus = new hosted(new equip_general_modbus(), "modbuscom",
                    new[] { "communication", "com", "com", pair.deviceport, "baud", "9600" }.Concat(modbusoutputs).ToArray());
                modbus.equip.action("打开", "");
                assertworkedvalues(modbus);
            }
        }

        [Fact]
        public void modbus_closes_on_a_silent_slave_reopens_on_a_new_link_and_reads_closed_when_dropped()
        {
            // Created without a handler; the test only needs a request to arrive before the close.
            tcppeer peer = new tcppeer();
            hosted modbus = new hosted(new equip_general_modbus(), "modbussilent",
                new[] { "communication", "tcp", "ip", "127.0.0.1", "port", peer.port.ToString() }.Concat(modbusoutputs).ToArray());
            modbus.equip.action("打开", "");
            Assert.True(wait.until(() => peer.receivedbytes().Length > 0));
            modbus.equip.action("关闭", "");
            Assert.True(modbus.logged("退出循环接收线程"));
            modbus.equip.action("打开", "");
            // The second open must drop the first connection; disposing the peer then drops the
            // second, and the state must read 关闭.
            Assert.True(wait.until(() => peer.disconnects == 1));
            peer.Dispose();
            Assert.True(wait.until(() => modbus.equip.state() == "关闭"));
        }

        /// <summary>
        /// Read in order from the data start: a 2 bytes, f 4, s 2, i 4, a4 4, 16 bytes in all.
        /// </summary>
        static readonly string[] protocoloutputs = { "interval", "100", "head", "AA55", "dataindex", "2", "outputnum", "5",
            "outputname1", "a", "outputdatanum1", "2", "outputcategory1", "add",
            "outputname2", "f", "outputdatanum2", "4", "outputcategory2", "float",
            "outputname3", "s", "outputdatanum3", "2", "outputcategory3", "short",
            "outputname4", "i", "outputdatanum4", "4", "outputcategory4", "int",
            "outputname5", "a4", "outputdatanum5", "4", "outputcategory5", "add" };

        [Fact]
        public void protocol_decodes_the_pushed_frame()
        {
            // Head AA55 sits at index 1, and dataindex 2 counts from it, so the 16 data bytes run
            // from index 3 to the end.
            byte[] frame = { 0x11, 0xAA, 0x55, 0x01, 0x02, 0x00, 0x00, 0xC0, 0x3F, 0x01, 0x02, 0xF9, 0xFF, 0xFF, 0xFF, 0x01, 0x00, 0x00, 0x00 };
            using (tcppeer peer = new tcppeer(null, frame))
            {
                hosted protocol = new hosted(new equip_general_protocol(), "protocol",
                    new[] { "communication", "tcp", "ip", "127.0.0.1", "port", peer.port.ToString() }.Concat(protocoloutputs).ToArray());
                protocol.equip.action("打开", "");
                // a reads 01 02 big-endian as 258; f reads 00 00 C0 3F little-endian as 1.5; s
                // reads 01 02 little-endian as 513; i reads F9 FF FF FF as -7; a4 reads 01 00 00
                // 00 as 1.
                Assert.Equal(258.0, protocol.value("a"));
                Assert.Equal(1.5, protocol.value("f"));
                Assert.Equal(513.0, protocol.value("s"));
                Assert.Equal(-7.0, protocol.value("i"));
                Assert.Equal(1.0, protocol.value("a4"));
                protocol.equip.action("关闭", "");
                Assert.True(protocol.logged("退出循环接收线程"));
            }
        }

        [Fact]
        public void protocol_publishes_nothing_from_a_read_without_the_header()
        {
            // AB in place of AA, so the AA55 head is never found and no channel may be published.
            byte[] frame = { 0x11, 0xAB, 0x55, 0x01, 0x02, 0x00, 0x00, 0xC0, 0x3F, 0x01, 0x02, 0xF9, 0xFF, 0xFF, 0xFF, 0x01, 0x00, 0x00, 0x00 };
            using (tcppeer peer = new tcppeer(null, frame))
            {
                hosted protocol = new hosted(new equip_general_protocol(), "protocolnohead",
                    new[] { "communication", "tcp", "ip", "127.0.0.1", "port", peer.port.ToString() }.Concat(protocoloutputs).ToArray());
                protocol.equip.action("打开", "");
                // The device must open without sending anything; the pause gives the pushed frame
                // time to be read.
                Assert.True(wait.until(() => peer.receivedbytes().Length == 0 && protocol.equip.state() == "打开"));
                Thread.Sleep(500);
                protocol.equip.action("关闭", "");
                Assert.True(protocol.logged("退出循环接收线程"));
                Assert.Empty(protocol.data);
            }
        }

        [Fact]
        public void protocol_closes_on_a_quiet_line_reopens_on_a_new_link_and_reads_closed_when_its_thread_fails()
        {
            using (tcppeer peer = new tcppeer())
            {
                hosted protocol = new hosted(new equip_general_protocol(), "protocolquiet",
                    new[] { "communication", "tcp", "ip", "127.0.0.1", "port", peer.port.ToString() }.Concat(protocoloutputs).ToArray());
                // Even against a peer that sends nothing, the close must end the receive thread
                // and the reopen must drop the first link.
                protocol.equip.action("打开", "");
                protocol.equip.action("关闭", "");
                Assert.True(protocol.logged("退出循环接收线程"));
                protocol.equip.action("打开", "");
                Assert.True(wait.until(() => peer.disconnects == 1));
                protocol.equip.action("关闭", "");

                // An empty head and a non-numeric outputdatanum1: opening must end the receive
                // thread on its own and leave the state at 关闭.
                hosted failing = new hosted(new equip_general_protocol(), "protocolfailing",
                    new[] { "communication", "tcp", "ip", "127.0.0.1", "port", peer.port.ToString(), "interval", "100", "head", "", "dataindex", "0", "outputnum", "1",
                        "outputname1", "a", "outputdatanum1", "two", "outputcategory1", "add" });
                failing.equip.action("打开", "");
                Assert.True(failing.logged("退出循环接收线程"));
                Assert.Equal("关闭", failing.equip.state());
            }
        }
    }
}
