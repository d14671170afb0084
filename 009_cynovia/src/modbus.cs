/*
 * Builds Modbus RTU requests for functions 03, 06 and 0x10 and sends the read request over a
 * socket or serial port, using the same RTU frame on TCP with no MBAP header. Each builder puts
 * the unit, the function, the two address bytes from address() and a count or value into a byte
 * array. frame() then appends the CRC. Replies are read by the callers, not here.
 */
using System.IO.Ports;
using System.Net.Sockets;

namespace cynovia
{
    /// <summary>
    /// Modbus RTU报文。tcp上也发送RTU报文（无MBAP头）。
    /// </summary>
    public class modbus
    {
        /// <summary>
        /// CRC-16/MODBUS，返回值高低字节交换：调用者先加(crc>>8)再加(byte)crc，线上即为低字节在前。
        /// </summary>
        public static int crc16(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            // Example: for 01 03 00 00 00 01 the standard CRC is 0x0A84; this returns 0x840A, and
            // frame writes 0x84 then 0x0A, low byte first as RTU requires.
            return ((crc & 0xFF) << 8) | (crc >> 8);
        }

        /// <summary>
        /// 组报文：data后加crc
        /// </summary>
        private static byte[] frame(byte[] data)
        {
            byte[] result = new byte[data.Length + 2];
            data.CopyTo(result, 0);
            int crc = crc16(data, data.Length);
            // The high byte of the swapped value is the CRC's low byte, so it goes first.
            result[data.Length] = (byte)(crc >> 8);
            result[data.Length + 1] = (byte)crc;
            return result;
        }

        /// <summary>
        /// 地址数组的高低字节，1字节数组为低字节
        /// </summary>
        private static byte[] address(byte[] addr)
        {
            // Takes the last two bytes as high and low: {0x00,0x12,0x34} gives 0x12,0x34, {0x05}
            // gives 0x00,0x05, and an empty array gives 0,0.
            return addr.Length >= 2 ? new byte[] { addr[addr.Length - 2], addr[addr.Length - 1] } : new byte[] { 0, addr.Length == 1 ? addr[0] : (byte)0 };
        }

        /// <summary>
        /// 读多个保持寄存器（功能码03）
        /// </summary>
        public static byte[] modbus_readmultiregister(byte unit, byte[] addr, int n)
        {
            byte[] a = address(addr);
            // The register count goes high byte first; only the low 16 bits of n are sent.
            return frame(new byte[] { unit, 0x03, a[0], a[1], (byte)(n >> 8), (byte)n });
        }

        /// <summary>
        /// 写单个寄存器（功能码06）
        /// </summary>
        public static byte[] modbus_writesingleregister(byte unit, byte[] addr, byte[] value)
        {
            byte[] a = address(addr);
            // value must hold at least two bytes; only the first two, high byte first, are sent.
            return frame(new byte[] { unit, 0x06, a[0], a[1], value[0], value[1] });
        }

        /// <summary>
        /// 写多个寄存器（功能码10），data为n个寄存器的字节
        /// </summary>
        public static byte[] modbus_writemultiregister(byte unit, byte[] addr, byte[] data, int n)
        {
            byte[] a = address(addr);
            // Seven header bytes precede the data: unit, function, address high and low, count
            // high and low, and the byte count. The byte count is data.Length cut to one byte, and
            // n is passed separately, so the caller keeps n equal to data.Length / 2.
            byte[] buffer = new byte[7 + data.Length];
            buffer[0] = unit; buffer[1] = 0x10; buffer[2] = a[0]; buffer[3] = a[1];
            buffer[4] = (byte)(n >> 8); buffer[5] = (byte)n; buffer[6] = (byte)data.Length;
            data.CopyTo(buffer, 7);
            return frame(buffer);
        }

        /// <summary>
        /// tcp发送读多个保持寄存器报文，回复由调用者读取
        /// </summary>
        public static void modbusviatcp_readmultiregister(Socket socket, byte unit, short addr, short n)
        {
            // The short address splits into its high then low byte, which address() passes through
            // unchanged.
            byte[] data = modbus_readmultiregister(unit, new byte[] { (byte)(addr >> 8), (byte)addr }, n);
            socket.Send(data, 0, data.Length, SocketFlags.None);
        }

        /// <summary>
        /// 串口发送读多个保持寄存器报文，回复由调用者读取
        /// </summary>
        public static void modbusviacom_readmultiregister(SerialPort serialport, byte unit, short addr, short n)
        {
            byte[] data = modbus_readmultiregister(unit, new byte[] { (byte)(addr >> 8), (byte)addr }, n);
            serialport.Write(data, 0, data.Length);
        }
    }
}
