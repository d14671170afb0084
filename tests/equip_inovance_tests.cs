/*
 * Drives the inovance motor over a serial pair to an in-process slave at unit 3: moves are refused
 * before 通讯打开 and after release, and registers show what a move and a disable write.
 */
using Xunit;

namespace cynovia
{
    public class equip_inovance_tests
    {
        [Fact]
        public void motor_moves_enabled_and_stops_disabled()
        {
            modbusslave slave = new modbusslave();
            using (serialpair pair = new serialpair(slave.handle))
            {
                hosted motor = new hosted(new equip_inovance_motor(), "motor", "com", pair.deviceport, "baud", "9600", "equipnumber", "3");
                Assert.False(motor.equip.action("移动到", "1200"));
                motor.equip.action("通讯打开", "");
                Assert.Equal("打开", motor.equip.state());
                Assert.True(motor.equip.action("移动到", "1200"));
                ushort[] registers = slave.registers(3);
                // A move to 1200 leaves 1 at 0x3100 and 0x3104, 0 at 0x3102 and 1200 at 0x3103.
                Assert.Equal(1, registers[0x3100]);
                Assert.Equal(0, registers[0x3102]);
                Assert.Equal(1200, registers[0x3103]);
                Assert.Equal(1, registers[0x3104]);
                Assert.True(motor.equip.action("解除使能", null));
                Assert.Equal(0, registers[0x3100]);
                motor.equip.release();
                Assert.False(motor.equip.action("移动到", "0"));
            }
        }
    }
}
