/*
 * Drives a servo drive over a serial Modbus RTU link, and a non-null m_serialport is the only
 * open/closed state that state() reports. Opening reads com, baud and equipnumber from the JSON
 * configuration file. A move writes enable = 1, then the 32-bit target into two registers, then
 * start = 1. Each frame goes through send, which blocks for an 8-byte reply, and the chain stops
 * at the first mismatched reply. Disabling writes 0 to the enable register, and every motion
 * action needs the port opened first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    /// <summary>
    /// 伺服电机：串口Modbus RTU，配置文件&lt;equipname&gt;_configuration.json中的com、baud、equipnumber。
    /// 移动到：使能、写目标位置（32位，两个寄存器，高字在前）、启动；解除使能使电机停下。
    /// </summary>
    public class equip_inovance_motor : equip_interface
    {
        //驱动器寄存器地址
        private const int registerenable = 0x3100;   //使能：1使能，0解除使能
        /// <summary>
        /// The target spans 0x3102 and 0x3103, which is why the start register follows at 0x3104.
        /// </summary>
        private const int registerposition = 0x3102; //目标位置，两个寄存器
        private const int registerstart = 0x3104;    //写1启动移动

        private string m_equipname = null;
        private SerialPort m_serialport = null;
        /// <summary>
        /// Defaults to 1 until the configuration is read on open. It is the slave address of every
        /// frame and is checked against the first byte of each reply.
        /// </summary>
        private byte m_equipnumber = 1;

        public event definedelegate.logdelegate logevent;
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;

        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }

        public List<string> actions()
        {
            // Only "移动到" takes a parameter, the target position as integer text; the others ignore
            // actionparameter.
            return new List<string> { "通讯打开", "通讯关闭", "移动到", "解除使能" };
        }

        public bool actionhasparameter(string actionname)
        {
            return actionname == "移动到";
        }

        public Window actionparameterpage(string actionname)
        {
            if (actionname == "移动到") return new equip_inovance_motor_moveto();
            return null;
        }

        public Window configurationpage()
        {
            return new equip_inovance_motor_configuration(m_equipname);
        }

        public void updateconfiguration()
        {
            if (logevent != null) logevent(m_equipname + "更新配置成功，重启该设备生效");
        }

        /// <summary>
        /// Returns false when the port state forbids the action, or when a motion write fails or
        /// throws.
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "通讯打开")
            {
                // A held port means the link is already open, so it is refused rather than
                // replaced.
                if (m_serialport != null)
                {
                    if (logevent != null) logevent(m_equipname + "无法打开通讯,因为已经打开");
                    return false;
                }
                try
                {
                    JObject o = null;
                    // The file name is relative to the working directory; a missing file or key
                    // throws into the catch below.
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        o = (JObject)JToken.ReadFrom(reader);
                    }
                    // byte.Parse throws for non-numeric text or values above 255, so only
                    // addresses 0–255 can open.
                    m_equipnumber = byte.Parse(o["equipnumber"].ToString());
                    m_serialport = new SerialPort(o["com"].ToString(), int.Parse(o["baud"].ToString()));
                    // With a 500 ms timeout, send's Read throws TimeoutException instead of
                    // blocking forever when the drive is silent.
                    m_serialport.ReadTimeout = 500;
                    m_serialport.Open();
                    if (stateevent != null) stateevent(m_equipname, state());
                    if (logevent != null) logevent(m_equipname + "打开通讯端口" + o["com"].ToString());
                }
                catch (Exception e)
                {
                    // m_serialport was assigned before Open, so a failed Open must reset it or
                    // state() would report "打开".
                    m_serialport = null;
                    if (stateevent != null) stateevent(m_equipname, state());
                    if (logevent != null) logevent(e.Message.ToString());
                }
            }
            else if (actionname == "通讯关闭")
            {
                if (m_serialport == null)
                {
                    if (logevent != null) logevent(m_equipname + "无法关闭通讯,因为已经处于关闭状态");
                    return false;
                }
                m_serialport.Close();
                m_serialport = null;
                if (stateevent != null) stateevent(m_equipname, state());
                if (logevent != null) logevent(m_equipname + "关闭通讯端口");
            }
            else if (actionname == "移动到" || actionname == "解除使能")
            {
                if (m_serialport == null)
                {
                    if (logevent != null) logevent(m_equipname + "无法" + actionname + ",因为通讯没有打开");
                    return false;
                }
                try
                {
                    // Disabling is a single write of 0 to the enable register; it needs no
                    // parameter.
                    if (actionname == "解除使能") return writeregister(registerenable, 0);
                    // Non-integer or out-of-range text throws here and is caught, returning false.
                    int position = int.Parse(actionparameter);
                    // High byte first. 100000 = 0x000186A0 gives 00 01 86 A0: 0x0001 goes to
                    // 0x3102 and 0x86A0 to 0x3103. -1 gives FF FF FF FF.
                    byte[] value = { (byte)(position >> 24), (byte)(position >> 16), (byte)(position >> 8), (byte)position };
                    if (logevent != null) logevent(m_equipname + "移动到" + position);
                    // && short-circuits, so a failed enable sends no position and a failed
                    // position write sends no start.
                    return writeregister(registerenable, 1)
                        && send(modbus.modbus_writemultiregister(m_equipnumber, address(registerposition), value, 2))
                        && writeregister(registerstart, 1);
                }
                catch (Exception e)
                {
                    if (logevent != null) logevent(e.Message.ToString());
                    return false;
                }
            }
            // Successful open and close, and any action name not matched above, return true here.
            return true;
        }

        /// <summary>
        /// Big-endian register address, e.g. 0x3104 gives { 0x31, 0x04 }.
        /// </summary>
        private static byte[] address(int register)
        {
            return new byte[] { (byte)(register >> 8), (byte)register };
        }

        private bool writeregister(int register, int value)
        {
            // The value is truncated to 16 bits, high byte first: 1 gives { 0x00, 0x01 }.
            return send(modbus.modbus_writesingleregister(m_equipnumber, address(register), new byte[] { (byte)(value >> 8), (byte)value }));
        }

        /// <summary>
        /// 发送一帧并等待驱动器8字节的应答
        /// </summary>
        private bool send(byte[] frame)
        {
            // Clears leftover bytes so an earlier late reply isn't read as this one.
            m_serialport.DiscardInBuffer();
            m_serialport.Write(frame, 0, frame.Length);
            byte[] reply = new byte[8];
            // Read may return fewer bytes than requested, so it loops until all 8 arrive. Each
            // Read can throw on the 500 ms timeout.
            for (int length = 0; length < reply.Length;) length += m_serialport.Read(reply, length, reply.Length - length);
            // Only the first two bytes are compared: the slave address, and the function code
            // echoed from the request.
            return reply[0] == m_equipnumber && reply[1] == frame[1];
        }

        public bool actionaccomplished(string actionname, string actionparameter)
        {
            // Moves count as accomplished as soon as the start write returns; drive position isn't
            // polled.
            return true;
        }

        public Window controlpanel()
        {
            return new equip_inovance_motor_controlpanel(this);
        }

        public List<string> inputs()
        {
            return new List<string>();
        }

        public List<string> outputs()
        {
            return new List<string>();
        }

        /// <summary>
        /// Takes no inputs, so every call is ignored.
        /// </summary>
        public void input(string inputname, int category, object value)
        {
        }

        public string state()
        {
            return m_serialport != null ? "打开" : "关闭";
        }

        public void release()
        {
            // Closing an already closed link just logs and returns false.
            action("通讯关闭", "");
        }
    }
}
