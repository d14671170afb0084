using System.Collections.Concurrent;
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
                equip_general_tcp tcp = new equip_general_tcp();
                ConcurrentQueue<string> received = new ConcurrentQueue<string>();
                tcp.controlpanelevent += (key, value) => { if (key == "receivedata") received.Enqueue((string)value); };
                tcp.setequipname("tcp");
                tcp.action("设置IP", "127.0.0.1");
                tcp.action("设置端口", peer.port.ToString());
                tcp.action("设置16进制发送", "1");
                tcp.action("设置16进制接收", "1");
                tcp.action("设置crc校验", "1");
                tcp.action("打开", "");
                Assert.Equal("打开", tcp.state());
                tcp.action("发送数据", "01 03 00 00 00 01");
                Assert.True(wait.until(() => received.Count > 0));
                Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, peer.receivedbytes());
                Assert.Equal("01 03 00 00 00 01 84 0A ", received.ToArray()[0]);
                tcp.release();
            }
        }
    }
}
