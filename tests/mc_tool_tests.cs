/*
 * Pins the exact bytes of the modbus helpers' frames and which strings tool.IsInt accepts.
 */
using Xunit;

namespace cynovia
{
    public class mc_tool_tests
    {
        [Fact]
        public void modbus_frames_carry_the_crc_low_byte_first()
        {
            Assert.Equal(0x840A, modbus.crc16(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 }, 6));
            // With quantity 5 the CRC is 0xC985, so the frame ends 0x85 then 0xC9, low byte first.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x05, 0x85, 0xC9 },
                modbus.modbus_readmultiregister(1, communicationtool.stringtohexbyte("0000"), 5));
            Assert.Equal(new byte[] { 0x01, 0x06, 0x00, 0x10, 0x01, 0x2C, 0x88, 0x42 },
                modbus.modbus_writesingleregister(1, communicationtool.stringtohexbyte("0010"), new byte[] { 0x01, 0x2C }));
            // Address "20" is sent as 00 20, then register count 2 and byte count 4.
            Assert.Equal(new byte[] { 0x01, 0x10, 0x00, 0x20, 0x00, 0x02, 0x04, 0x00, 0x01, 0x11, 0x70, 0xAD, 0xC3 },
                modbus.modbus_writemultiregister(1, communicationtool.stringtohexbyte("20"), new byte[] { 0x00, 0x01, 0x11, 0x70 }, 2));
        }

        [Fact]
        public void isint_needs_a_digit()
        {
            Assert.True(tool.IsInt("-12"));
            // An empty string or a bare sign has no digit, so each fails.
            Assert.False(tool.IsInt(""));
            Assert.False(tool.IsInt("+"));
            Assert.False(tool.IsInt("1.5"));
        }
    }
}
