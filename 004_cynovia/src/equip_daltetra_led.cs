/*
 * Shows numbers on an LED display over TCP or a serial port. Opening reads the protocol, digit
 * count and decimal places, plus either ip/port or com/baud. State is open while a socket or a
 * serial port is held. Values arrive through input, for categories 2–4 on the four listed
 * channels, or through actions named "模拟输入通道N". Both routes call show, which builds a frame,
 * drains pending replies and sends it under m_lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    /// <summary>
    /// LED数码显示屏：串口或tcp连接，modbus协议（通道N为设备号N，数值乘10^accuracy为32位整数写入保持寄存器0、1）
    /// 或ascii协议（通道号和格式化数字，以CR LF结尾）。通讯关闭时的数值丢弃。
    /// </summary>
    public class equip_daltetra_led : equip_interface
    {
        private string m_equipname = null;
        private Socket m_socket = null;
        private SerialPort m_serialport = null;
        /// <summary>
        /// The defaults of this field and the two below hold until an open reads them from the
        /// configuration, and a failed open may leave them partly updated.
        /// </summary>
        private string m_protocol = "modbus";
        private int m_totalnumber = 6;
        private int m_accuracy = 2;
        /// <summary>
        /// Taken by show and by close, so a link is never closed and nulled in the middle of a
        /// send.
        /// </summary>
        private readonly object m_lock = new object();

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
            return new List<string> { "通讯打开", "通讯关闭" };
        }

        public bool actionhasparameter(string actionname)
        {
            return false;
        }

        public Window actionparameterpage(string actionname)
        {
            return null;
        }

        public Window configurationpage()
        {
            return new equip_daltetra_led_configuration(m_equipname);
        }

        public void updateconfiguration()
        {
            if (logevent != null) logevent(m_equipname + "更新配置成功，重启该设备生效");
        }

        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "通讯打开")
            {
                // Uses state() so that either kind of held link counts as open.
                if (state() == "打开")
                {
                    if (logevent != null) logevent(m_equipname + "无法打开通讯,因为已经打开");
                    return false;
                }
                try
                {
                    JObject jo = null;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jo = (JObject)JToken.ReadFrom(reader);
                    }
                    // A missing key throws into the catch before any link field is set, so the
                    // state stays closed.
                    m_protocol = jo["protocol"].ToString();
                    m_totalnumber = int.Parse(jo["totalnumber"].ToString());
                    m_accuracy = int.Parse(jo["accuracy"].ToString());
                    string link;
                    // Any value other than "tcp" selects the serial branch.
                    if (jo["communication"].ToString() == "tcp")
                    {
                        Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        socket.Connect(new IPEndPoint(IPAddress.Parse(jo["ip"].ToString()), int.Parse(jo["port"].ToString())));
                        // Stored only after Connect succeeds, so a failed connect leaves state()
                        // at "关闭".
                        m_socket = socket;
                        link = jo["ip"].ToString() + ":" + jo["port"].ToString();
                    }
                    else
                    {
                        SerialPort serialport = new SerialPort(jo["com"].ToString(), int.Parse(jo["baud"].ToString()));
                        serialport.Open();
                        m_serialport = serialport;
                        link = jo["com"].ToString();
                    }
                    if (stateevent != null) stateevent(m_equipname, state());
                    if (logevent != null) logevent(m_equipname + "打开通讯端口" + link);
                }
                catch (Exception e)
                {
                    // The state event also fires on failure so listeners see the unchanged closed
                    // state.
                    if (stateevent != null) stateevent(m_equipname, state());
                    if (logevent != null) logevent(e.Message.ToString());
                }
            }
            else if (actionname == "通讯关闭")
            {
                if (state() == "关闭")
                {
                    if (logevent != null) logevent(m_equipname + "无法关闭通讯,因为已经处于关闭状态");
                    return false;
                }
                // Closing and nulling inside the lock means a concurrent show sees either the
                // whole link or none.
                lock (m_lock)
                {
                    if (m_socket != null) m_socket.Close();
                    if (m_serialport != null) m_serialport.Close();
                    m_socket = null;
                    m_serialport = null;
                }
                if (stateevent != null) stateevent(m_equipname, state());
                if (logevent != null) logevent(m_equipname + "关闭通讯端口");
            }
            else if (actionname.StartsWith("模拟输入通道"))
            {
                double value;
                if (!double.TryParse(actionparameter, out value)) return false;
                show(int.Parse(actionname.Substring("模拟输入通道".Length)), value);
            }
            return true;
        }

        /// <summary>
        /// 数值按accuracy位小数、totalnumber位数字格式化
        /// </summary>
        private string format(double value)
        {
            // For totalnumber 6 and accuracy 2 the pattern is "0000.00", so 12.5 becomes
            // "0012.50". Accuracy 0 gives "000000". The integer part always keeps at least one
            // digit. A longer integer part isn't cut: 123456.7 prints as "123456.70".
            string format = new string('0', Math.Max(1, m_totalnumber - m_accuracy)) + (m_accuracy > 0 ? "." + new string('0', m_accuracy) : "");
            // The invariant culture keeps the decimal point as '.' whatever the system locale is.
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 在第channel通道显示数值，通讯关闭时丢弃
        /// </summary>
        private void show(int channel, double value)
        {
            byte[] data;
            if (m_protocol == "modbus")
            {
                // Scales to an integer. With accuracy 2, 12.5 becomes 1250 = 0x000004E2, which is
                // sent as 00 00 04 E2 high byte first.
                int number = (int)Math.Round(value * Math.Pow(10, m_accuracy));
                byte[] registers = { (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number };
                // The channel number becomes the Modbus slave address; registers 0 and 1 receive
                // the two words.
                data = modbus.modbus_writemultiregister((byte)channel, new byte[] { 0, 0 }, registers, 2);
            }
            else data = Encoding.ASCII.GetBytes(channel + "," + format(value) + "\r\n");
            lock (m_lock)
            {
                // Send errors are logged rather than thrown, so the caller of input or action
                // continues, and the link stays marked open.
                try
                {
                    // 先丢弃显示屏的应答，再发送
                    if (m_socket != null)
                    {
                        // Replies from earlier frames are read and thrown away here so they don't
                        // build up in the receive buffer.
                        byte[] reply = new byte[1024];
                        while (m_socket.Available > 0) m_socket.Receive(reply);
                        m_socket.Send(data);
                    }
                    else if (m_serialport != null)
                    {
                        // This is the serial counterpart of draining the socket.
                        m_serialport.DiscardInBuffer();
                        m_serialport.Write(data, 0, data.Length);
                    }
                }
                catch (Exception e)
                {
                    if (logevent != null) logevent(e.Message.ToString());
                }
            }
        }

        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }

        public Window controlpanel()
        {
            return new equip_daltetra_led_controlpanel(this);
        }

        public List<string> inputs()
        {
            return new List<string> { "输入通道1", "输入通道2", "输入通道3", "输入通道4" };
        }

        public List<string> outputs()
        {
            return new List<string>();
        }

        public void input(string inputname, int category, object value)
        {
            // Only the four listed names are accepted, and only categories 2, 3 and 4; everything
            // else is ignored.
            if (!inputs().Contains(inputname)) return;
            if (category != 2 && category != 3 && category != 4) return;
            show(int.Parse(inputname.Substring("输入通道".Length)), Convert.ToDouble(value));
        }

        public string state()
        {
            return m_socket != null || m_serialport != null ? "打开" : "关闭";
        }

        public void release()
        {
            // If the link is already closed, this only logs and returns false.
            action("通讯关闭", "");
        }
    }
}
