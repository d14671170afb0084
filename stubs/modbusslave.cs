// Stand-in for a Modbus RTU slave device (any unit number): holding registers (03, 06, 10) and
// coils (05, 0F), answering raw RTU frames as they arrive on a TCP link or a serial pty.
using System;
using System.Collections.Generic;

namespace cynovia
{
    public class modbusslave
    {
        private readonly Dictionary<byte, ushort[]> m_registers = new Dictionary<byte, ushort[]>();
        private readonly Dictionary<byte, bool[]> m_coils = new Dictionary<byte, bool[]>();
        private readonly List<byte> m_buffer = new List<byte>();

        public ushort[] registers(byte unit)
        {
            lock (m_registers)
            {
                if (!m_registers.ContainsKey(unit)) m_registers[unit] = new ushort[65536];
                return m_registers[unit];
            }
        }

        public bool[] coils(byte unit)
        {
            lock (m_coils)
            {
                if (!m_coils.ContainsKey(unit)) m_coils[unit] = new bool[65536];
                return m_coils[unit];
            }
        }

        /// <summary>
        /// 收到的字节，返回对其中完整报文的回复
        /// </summary>
        public byte[] handle(byte[] data)
        {
            List<byte> replies = new List<byte>();
            lock (m_buffer)
            {
                m_buffer.AddRange(data);
                int length;
                while ((length = framelength()) > 0 && m_buffer.Count >= length)
                {
                    byte[] request = m_buffer.GetRange(0, length).ToArray();
                    m_buffer.RemoveRange(0, length);
                    int crc = crc16(request, length - 2);
                    if (request[length - 2] == (byte)crc && request[length - 1] == (byte)(crc >> 8))
                        replies.AddRange(answer(request));
                }
                if (length < 0) m_buffer.Clear();
            }
            return replies.ToArray();
        }

        private int framelength()
        {
            if (m_buffer.Count < 2) return 0;
            switch (m_buffer[1])
            {
                case 0x03: case 0x05: case 0x06: return 8;
                case 0x0F: case 0x10: return m_buffer.Count < 7 ? 0 : 9 + m_buffer[6];
                // Any other function code clears the buffer with no reply, whereas a real Modbus
                // slave answers an unsupported function with exception code 01; a real slave also
                // answers only its own unit number, while this one answers every unit.
                default: return -1;
            }
        }

        private byte[] answer(byte[] request)
        {
            byte unit = request[0], function = request[1];
            int address = (request[2] << 8) | request[3];
            int count = (request[4] << 8) | request[5];
            List<byte> reply = new List<byte> { unit, function };
            if (function == 0x03)
            {
                ushort[] registers = this.registers(unit);
                reply.Add((byte)(count * 2));
                // No range check: a count or address past the array's end throws here, where a
                // real slave would answer exception 02 (illegal data address).
                for (int i = 0; i < count; i++) { reply.Add((byte)(registers[address + i] >> 8)); reply.Add((byte)registers[address + i]); }
            }
            else if (function == 0x06)
            {
                registers(unit)[address] = (ushort)count;
                reply.AddRange(new byte[] { request[2], request[3], request[4], request[5] });
            }
            else if (function == 0x05)
            {
                coils(unit)[address] = count == 0xFF00;
                reply.AddRange(new byte[] { request[2], request[3], request[4], request[5] });
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    if (function == 0x10) registers(unit)[address + i] = (ushort)((request[7 + 2 * i] << 8) | request[8 + 2 * i]);
                    else coils(unit)[address + i] = (request[7 + i / 8] >> (i % 8) & 1) == 1;
                }
                reply.AddRange(new byte[] { request[2], request[3], request[4], request[5] });
            }
            byte[] frame = reply.ToArray();
            int crc = crc16(frame, frame.Length);
            reply.Add((byte)crc);
            reply.Add((byte)(crc >> 8));
            return reply.ToArray();
        }

        /// <summary>
        /// CRC-16/MODBUS, low byte first on the wire
        /// </summary>
        public static int crc16(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
