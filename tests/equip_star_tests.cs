/*
 * Tests the star temperature and pressure devices, each polling two sensors over tcp against an
 * in-process modbus slave: unit 1 at register 0 and unit 2 at register 5. They check converted
 * values per channel, the first request frame, that polling stops after 通讯关闭, and that a device
 * reopened after its peer dropped connects anew.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace cynovia
{
    public class equip_star_tests
    {
        static string[] twosensors(tcppeer peer)
        {
            return new[] { "ip", "127.0.0.1", "port", peer.port.ToString(), "sensornumber", "2",
                "equipnumber1", "1", "registeraddress1", "0", "equipnumber2", "2", "registeraddress2", "5" };
        }

        [Fact]
        public void temperature_polls_each_sensor_until_closed()
        {
            modbusslave slave = new modbusslave();
            // Raw 0x0258 = 600 and 750 are expected as 10.0 and 25.0; both pairs fit (raw - 500) /
            // 10.
            slave.registers(1)[0] = 0x0258;
            slave.registers(2)[5] = 750;
            using (tcppeer peer = new tcppeer(slave.handle))
            {
                hosted temperature = new hosted(new equip_star_temperature(), "temperature", twosensors(peer));
                temperature.equip.action("通讯打开", "");
                Assert.Equal(10.0, temperature.value("温度1"));
                Assert.Equal(25.0, temperature.value("温度2"));
                Assert.Equal(new[] { "温度1", "温度2" }, temperature.equip.outputs());
                // The first request reads one register of unit 1 at address 0, with CRC 84 0A.
                Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, peer.receivedbytes().Take(8).ToArray());
                temperature.equip.action("通讯关闭", "");
                // Measured 2.5 s after the close, the byte count must not grow over the next 1.5
                // s.
                Thread.Sleep(2500);
                int sent = peer.receivedbytes().Length;
                Thread.Sleep(1500);
                Assert.Equal(sent, peer.receivedbytes().Length);
            }
        }

        [Fact]
        public void temperature_closes_after_the_peer_dropped_and_reopens_on_a_new_link()
        {
            modbusslave slave = new modbusslave();
            slave.registers(1)[0] = 0x0258;
            tcppeer dropped = new tcppeer(slave.handle);
            hosted temperature = new hosted(new equip_star_temperature(), "temperaturedropped", twosensors(dropped));
            temperature.equip.action("通讯打开", "");
            Assert.Equal(10.0, temperature.value("温度1"));
            dropped.Dispose();
            Thread.Sleep(1500);
            temperature.equip.action("通讯关闭", "");
            using (tcppeer peer = new tcppeer(slave.handle))
            {
                // Rewrites the temperaturedropped configuration with the new peer's port; the
                // following open must connect there.
                new hosted(temperature.equip, "temperaturedropped", twosensors(peer));
                temperature.equip.action("通讯打开", "");
                Assert.True(wait.until(() => peer.receivedbytes().Length > 0));
                temperature.equip.action("通讯关闭", "");
                Assert.True(wait.until(() => peer.disconnects == 1));
            }
        }

        [Fact]
        public void pressure_publishes_the_register_values()
        {
            modbusslave slave = new modbusslave();
            slave.registers(1)[0] = 1234;
            slave.registers(2)[5] = 56;
            using (tcppeer peer = new tcppeer(slave.handle))
            {
                hosted pressure = new hosted(new equip_star_pressure(), "pressure", twosensors(peer));
                pressure.equip.action("通讯打开", "");
                // Pressure channels carry the raw register values unchanged.
                Assert.Equal(1234.0, pressure.value("压力1"));
                Assert.Equal(56.0, pressure.value("压力2"));
                Assert.Equal(new[] { "压力1", "压力2" }, pressure.equip.outputs());
                pressure.equip.release();
                Assert.True(wait.until(() => peer.disconnects == 1));
            }
        }
    }
}
