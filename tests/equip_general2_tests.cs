/*
 * Exercises the modbus command builder, the tcp client and com transports, and the modbus and
 * protocol decoders, mostly against an in-process modbus slave reached through a local tcp peer or
 * a serial port pair. Chained tests join devices with hosted.link: a command's output feeds a
 * transport's write input, and the transport's received data feeds a decoder's 源数据 input, so one
 * action on the command ends in decoded channel values. The other tests feed actions or raw bytes
 * to one device and check what it publishes, logs or sends.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace cynovia
{
    public class equip_general2_tests
    {
        /// <summary>
        /// Register addresses are hexadecimal strings: 0010 and 0020 land at registers[0x10] and
        /// registers[0x20] in the write test. 读 reads 5 registers once, matching the 1 + 2 + 2
        /// registers the decoder splits, while 轮询 reads 1 register and repeats every 100 ms because
        /// its loop flag is yes.
        /// </summary>
        static readonly string[] commands = { "actionnum", "2",
            "actionname1", "读", "actionequipnumber1", "1", "actionregisteraddress1", "0000", "actionregisternumber1", "5", "actionloop1", "no", "actioninterval1", "0",
            "actionname2", "轮询", "actionequipnumber2", "1", "actionregisteraddress2", "0000", "actionregisternumber2", "1", "actionloop2", "yes", "actioninterval2", "100",
            "inputnum", "2",
            "inputname1", "写单个", "inputequipnumber1", "1", "inputregisteraddress1", "0010", "inputregisternumber1", "1", "inputcategory1", "add",
            "inputname2", "写多个", "inputequipnumber2", "1", "inputregisteraddress2", "0020", "inputregisternumber2", "2", "inputcategory2", "add" };

        /// <summary>
        /// Splits a unit-1 reply into channels in order: a takes one register as add, b two as
        /// float, c two as int.
        /// </summary>
        static readonly string[] decoder = { "equipnumber", "1", "outputnum", "3",
            "outputname1", "a", "outputregisternum1", "1", "outputcategory1", "add",
            "outputname2", "b", "outputregisternum2", "2", "outputcategory2", "float",
            "outputname3", "c", "outputregisternum3", "2", "outputcategory3", "int" };

        static modbusslave workedslave()
        {
            modbusslave slave = new modbusslave();
            // 0x012C is 300 for a; 0x3F80 0x0000 is the IEEE float 1.0 with the first register
            // high for b; 0x0001 0x0002 is expected as 131073 = 0x00020001 for c, so the int takes
            // the second register as its high word.
            new ushort[] { 0x012C, 0x3F80, 0x0000, 0x0001, 0x0002 }.CopyTo(slave.registers(1), 0);
            return slave;
        }

        /// <summary>
        /// command -> transport -> device -> decoder, joined as the host's data chains join them
        /// </summary>
        static void requestanddecode(hosted transport, string writeinput, string dataoutput, string openaction)
        {
            // Prefixing with the transport's type name gives the tcp and com runs separate
            // configuration files.
            hosted command = new hosted(new equip_general2_commandbymodbus(), transport.equip.GetType().Name + "command", commands);
            hosted analyse = new hosted(new equip_general2_analysebymodbus(), transport.equip.GetType().Name + "analyse", decoder);
            command.link("读", transport, writeinput);
            // Channel names differ between transports, so the caller passes them; the decoder
            // input is 源数据 in both cases.
            transport.link(dataoutput, analyse, "源数据");
            transport.equip.action(openaction, "");
            Assert.Equal("打开", transport.equip.state());
            // The frame built for 读 is written, the slave's reply comes back on the data output
            // and is decoded; value waits up to five seconds per channel.
            command.equip.action("读", "");
            Assert.Equal(300.0, analyse.value("a"));
            Assert.Equal(1.0, analyse.value("b"));
            Assert.Equal(131073.0, analyse.value("c"));
            transport.equip.release();
        }

        [Fact]
        public void modbus_request_through_tcpclient_is_decoded()
        {
            using (tcppeer peer = new tcppeer(workedslave().handle))
                requestanddecode(new hosted(new equip_general2_tcpclient(), "tcpclient", "ip", "127.0.0.1", "port", peer.port.ToString(), "interval", "50"), "写入", "数据", "打开");
        }

        [Fact]
        public void modbus_request_through_com_is_decoded()
        {
            using (serialpair pair = new serialpair(workedslave().handle))
            {
                requestanddecode(new hosted(new equip_general2_com(), "com2", "com", pair.deviceport, "baud", "9600", "parity", "None", "databits", "8", "stopbits", "1", "interval", "50"), "写入串口", "串口数据", "打开串口");
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void command_inputs_write_single_and_multiple_registers()
        {
            modbusslave slave = new modbusslave();
            using (tcppeer peer = new tcppeer(slave.handle))
            {
                hosted transport = new hosted(new equip_general2_tcpclient(), "tcpclientwrite", "ip", "127.0.0.1", "port", peer.port.ToString(), "interval", "50");
                hosted command = new hosted(new equip_general2_commandbymodbus(), "commandwrite", commands);
                command.link("写单个", transport, "写入");
                command.link("写多个", transport, "写入");
                transport.equip.action("打开", "");
                ushort[] registers = slave.registers(1);
                // Seeded so the check below can show the string input left register 0x10
                // untouched.
                registers[0x10] = 7;
                command.equip.input("写单个", 5, "abc");
                // Two values of two registers each from 0x20: 70000 = 0x00011170 goes high word
                // first as 0x0001 0x1170, and 5 as 0x0000 0x0005, filling 0x20 to 0x23.
                command.equip.input("写多个", 7, new double[] { 70000, 5 });
                Assert.True(wait.until(() => registers[0x23] == 5));
                // Checked only after the multiple write has landed; register 0x10 must still hold
                // 7 after the category-5 string input.
                Assert.Equal(7, registers[0x10]);
                command.equip.input("写单个", 4, 300.0);
                Assert.True(wait.until(() => registers[0x10] == 300));
                Assert.Equal(new ushort[] { 0x0001, 0x1170, 0, 5 }, registers.Skip(0x20).Take(4).ToArray());
                transport.equip.release();
            }
        }

        [Fact]
        public void tcpclient_reopen_closes_the_old_link_and_a_closed_peer_reads_closed()
        {
            tcppeer peer = new tcppeer();
            hosted transport = new hosted(new equip_general2_tcpclient(), "tcpclientreopen", "ip", "127.0.0.1", "port", peer.port.ToString(), "interval", "50");
            transport.equip.action("打开", "");
            transport.equip.action("关闭", "");
            // The second open must drop the first connection, which the peer counts as one
            // disconnect.
            transport.equip.action("打开", "");
            Assert.True(wait.until(() => peer.disconnects == 1));
            peer.Dispose();
            // Disposing the peer ends the receive thread, which logs 退出接收数据线程 and leaves the state
            // at 关闭.
            Assert.True(wait.until(() => transport.equip.state() == "关闭"));
            Assert.True(transport.logged("退出接收数据线程"));
        }

        [Fact]
        public void modbus_decoder_reads_zero_registers_as_a_zero_float()
        {
            hosted analyse = new hosted(new equip_general2_analysebymodbus(), "analysezero", decoder);
            // A function-3 reply from unit 1 with byte count 0x0A, registers 012C 0000 0000 0001
            // 0002 and two trailing bytes; b's two zero registers must decode to 0.0.
            analyse.equip.input("源数据", 6, new byte[] { 0x01, 0x03, 0x0A, 0x01, 0x2C, 0, 0, 0, 0, 0, 1, 0, 2, 0, 0 });
            Assert.Equal(0.0, analyse.value("b"));
        }

        [Fact]
        public void loop_action_sends_every_interval_until_stopped()
        {
            // No transport is linked; the 轮询 frames are collected straight from the command's
            // output.
            hosted command = new hosted(new equip_general2_commandbymodbus(), "commandloop", commands);
            Assert.Contains("停止轮询", command.equip.actions());
            command.equip.action("轮询", "");
            Assert.True(wait.until(() => command.data.Count(d => d.Item1 == "轮询") >= 3));
            // The first polled frame: unit 1, function 3, address 0, count 1, then the CRC 84 0A,
            // low byte first.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, command.value("轮询"));
            command.equip.action("停止轮询", "");
            Assert.True(command.logged("轮询退出循环执行线程"));
            // Once the loop thread has logged its exit, no frame may arrive in the next 300 ms,
            // three intervals.
            int sent = command.data.Count;
            Thread.Sleep(300);
            Assert.Equal(sent, command.data.Count);
        }

        [Fact]
        public void protocol_command_frames_and_protocol_decoder_values()
        {
            hosted command = new hosted(new equip_general2_commandbyprotocol(), "commandprotocol", "actionnum", "0", "inputnum", "1",
                "inputname1", "值", "inputhead1", "AA", "inputlengthcategory1", "byte", "inputbytenumberforlength1", "1",
                "inputbytenumberperdata1", "2", "inputcategory1", "add", "inputtail1", "55", "inputcheck1", "modbus");
            command.equip.input("值", 4, 300.0);
            // 300 framed as head AA, length 02, big-endian data 01 2C, tail 55, then the two check
            // bytes B0 9F.
            Assert.Equal(new byte[] { 0xAA, 0x02, 0x01, 0x2C, 0x55, 0xB0, 0x9F }, command.value("值"));

            hosted analyse = new hosted(new equip_general2_analysebyprotocol(), "analyseprotocol", "head", "AA55", "dataindex", "2", "outputnum", "4",
                "outputname1", "add7", "outputdatanum1", "2", "outputcategory1", "add7",
                "outputname2", "add8", "outputdatanum2", "2", "outputcategory2", "add8",
                "outputname3", "short", "outputdatanum3", "2", "outputcategory3", "short",
                "outputname4", "float", "outputdatanum4", "4", "outputcategory4", "float");
            // The head AA55 starts at index 1 and dataindex 2 counts from there, so values begin
            // at index 3.
            analyse.equip.input("源数据", 6, new byte[] { 0x00, 0xAA, 0x55, 0x01, 0x02, 0x01, 0x02, 0x01, 0x02, 0x00, 0x00, 0x80, 0x3F });
            // add7 gives 1 × 128 + 2 = 130; add8 reads 01 02 big-endian as 258; short reads it
            // little-endian as 513; float reads 00 00 80 3F little-endian as 0x3F800000 = 1.0.
            Assert.Equal(130.0, analyse.value("add7"));
            Assert.Equal(258.0, analyse.value("add8"));
            Assert.Equal(513.0, analyse.value("short"));
            Assert.Equal(1.0, analyse.value("float"));

            equip_general2_analysebyprotocol unconfigured = new equip_general2_analysebyprotocol();
            // Never named or configured, the device publishes no outputs even for a frame starting
            // AA55.
            unconfigured.input("源数据", 6, new byte[] { 0xAA, 0x55, 0x01 });
            Assert.Empty(unconfigured.outputs());
        }
    }
}
