/*
 * Runs a TCP client device that is configured and driven entirely through action names: setters
 * for address, port and send options, open, close, send and counter resets. Open connects and
 * starts datareceive, which polls the socket once a second, counts received bytes and pushes them
 * to the control panel as ASCII or hex text through controlpanelevent. Two flags are shared with
 * the thread: m_isopen is what state() reports, and m_exit stops the loop. The thread alone closes
 * the socket, whether after a close or after the peer drops the link.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Windows;
using System.Threading;

namespace cynovia
{
    public class equip_general_tcp : equip_interface
    {
        #region 设备基本信息
        /// <summary>
        /// 设备名称
        /// </summary>
        private string m_equipname = null;
        /// <summary>
        /// Set only by the "设置IP" and "设置端口" actions and used at the next open. Before they are
        /// set, the address parse or the connect fails and the open ends in the catch.
        /// </summary>
        private string m_ip;
        private int m_port;
      
        #endregion
        #region 设备参数
        private Socket m_socket = null;                 //tcp
        /// <summary>
        /// 是否已打开
        /// </summary>
        private bool m_isopen = false;
        /// <summary>
        /// 是否使用16进制发送数据
        /// </summary>
        private bool m_16send = false;
        /// <summary>
        /// 是否使用16进制读取
        /// </summary>
        private bool m_16receive = false;
        /// <summary>
        /// When set, hex sends get a CRC from modbus.crc16 appended; ASCII sends never do.
        /// </summary>
        private bool m_crc = false;
        /// <summary>
        /// 发送数据的次数
        /// </summary>
        private int m_sendcount = 0;
        /// <summary>
        /// 接收数据的次数
        /// </summary>
        private int m_receivecount = 0;
        #endregion
        #region 设备基本参数
        private Thread m_thread = null;
        private bool m_exit = true;
        #endregion
        #region 运行参数
        #endregion
        #region 设备事件
        public event definedelegate.logdelegate logevent;
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;
        #endregion
        #region 设备函数
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }
        /// <summary>
        /// Lists no actions, although action still handles every name tested in it.
        /// </summary>
        public List<string> actions()
        {
            return new List<string> { };
        }
        public bool actionhasparameter(string actionname)
        {
            // Claims a parameter for every action name.
            return true;
        }
        public Window actionparameterpage(string actionname)
        {
            return null;
        }
        public Window configurationpage()
        {
            return new equip_general_tcp_configuration(m_equipname);
        }
        public void updateconfiguration()
        {
            try
            {
                if (logevent != null) logevent(m_equipname+"更新配置成功，重启该设备生效");
            }
            catch (Exception e)
            {
                if (logevent != null) logevent(e.Message.ToString());
            }
        }
        /// <summary>
        /// 执行命令行器
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "打开")
            {
                if (m_isopen)
                {
                    if (logevent != null) logevent(m_equipname + "无法再次打开,因为已经打开");
                    return false;
                }
                // A receive thread still leaving after a close ends first, so it closes its own
                // socket and not the new one.
                if (m_thread != null) m_thread.Join();
                try
                {
                    m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    IPEndPoint ipend = new IPEndPoint(IPAddress.Parse(m_ip), m_port);
                    m_socket.Connect(ipend);
                    // Both flags are set before the thread starts, so its loop runs and state()
                    // reports open.
                    m_isopen = true;
                    m_exit = false;
                    m_thread = new Thread(datareceive);
                    m_thread.Start();
                    if (stateevent != null) stateevent(m_equipname, state());
                    if (controlpanelevent != null) controlpanelevent("statue", m_isopen);
                    if (logevent != null) logevent(m_equipname + "打开" + m_ip + ":" + m_port + (m_isopen ? "成功" : "失败"));
                }
                catch (Exception e)
                {
                    // Reached when the address does not parse or the connect fails; the device is
                    // left closed and the panel is told.
                    m_isopen = false;
                    m_socket = null;
                    if (stateevent != null) stateevent(m_equipname, state());
                    if (controlpanelevent != null) controlpanelevent("statue", m_isopen);
                    if (logevent != null) logevent(e.Message.ToString());
                }
            }
            else if (actionname == "关闭")
            {
                if (!m_isopen)
                {
                    if (logevent != null) logevent(m_equipname  + "无法关闭,因为已经处于关闭状态");
                    return false;
                }
                //关闭连接,推出线程
                if ( m_isopen)
                {
                    // The socket stays open until the receive thread wakes from its current sleep,
                    // up to about a second later.
                    m_exit = true;
                    m_isopen = false;
                }
                if (stateevent != null) stateevent(m_equipname, state());
                if(controlpanelevent!=null) controlpanelevent("statue",m_isopen);
                if (logevent != null) logevent(m_equipname + "关闭串口");
            }
            else if (actionname == "设置IP")
            {
                m_ip = actionparameter;
            }
            else if (actionname == "设置端口")
            {
                // int.Parse is not guarded here, so a non-numeric port throws out of action to the
                // caller; the same holds for the three flag setters below.
                m_port =int.Parse(actionparameter);
            }
            else if (actionname == "设置16进制发送")
            {
                // Any non-zero integer turns the option on; only 0 turns it off.
                m_16send = (int.Parse(actionparameter) == 0 ? false : true);
            }
            else if (actionname == "设置16进制接收")
            {
                m_16receive = (int.Parse(actionparameter) == 0 ? false : true);

            }
            else if (actionname == "设置crc校验")
            {
                m_crc = (int.Parse(actionparameter) == 0 ? false : true);
            }
            else if (actionname == "清空发送")
            {
                // Resets the counter and pushes the new value to the panel.
                m_sendcount = 0;
                if (controlpanelevent != null) controlpanelevent("sendcount", m_sendcount);
            }
            else if (actionname == "清空接收")
            {
                m_receivecount = 0;
                if (controlpanelevent != null) controlpanelevent("receivecount", m_receivecount);
            }
            else if (actionname == "发送数据")
            {
                // Sending while closed does nothing and still returns true.
                if (m_isopen)
                {
                    if (m_16send)
                    {
                        // The parameter is hex text, converted by
                        // communicationtool.stringtohexbyte.
                        Byte[] senddata = communicationtool.stringtohexbyte(actionparameter);
                        if (!m_crc)
                        {
                            m_socket.Send(senddata, 0, senddata.Length, SocketFlags.None);
                            m_sendcount += senddata.Length;
                        }
                        else
                        {
                            // The CRC goes after the data, high byte first: a CRC of 0x1234
                            // appends 12 then 34, and the count grows by the data length plus 2.
                            int crc = modbus.crc16(senddata, senddata.Length);
                            Byte[] crcsenddata = new byte[senddata.Length+2];
                            for (int i = 0; i < senddata.Length; i++) crcsenddata[i] = senddata[i];
                            crcsenddata[senddata.Length] = (Byte)(crc >> 8); 
                            crcsenddata[senddata.Length+1] =(Byte)(crc);
                            m_socket.Send(crcsenddata, 0, crcsenddata.Length, SocketFlags.None);
                            m_sendcount += crcsenddata.Length;
                        }
                    }
                    else
                    {
                        // Encoding.ASCII turns any character outside ASCII into '?', one byte per
                        // character.
                        Byte[] senddata = Encoding.ASCII.GetBytes(actionparameter);
                        m_socket.Send(senddata);
                        m_sendcount += senddata.Length;
                    }
                   
                    if (controlpanelevent != null) controlpanelevent("sendcount", m_sendcount);
                }
            }
            return true;
        }
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }
        /// <summary>
        /// 显示控制面板
        /// </summary>
        public Window controlpanel()
        {
            return new equip_general_tcp_controlpanel(this);
        }
        private void datareceive()
        {
            // A 40 KiB buffer, so everything that piled up during the one-second sleep can be
            // taken in one Receive.
            Byte[] data = new Byte[1024 * 40];
            while (!m_exit)
            {
                // A 5-microsecond poll that reports readable both when data has arrived and when
                // the peer has closed.
                if (m_socket.Poll(5, SelectMode.SelectRead))
                {
                    int recvlength = 0;
                    // A reset reads as nothing, like a close by the peer: readable with nothing to
                    // read ends the loop.
                    try { recvlength = m_socket.Receive(data, 0, 1024 * 40, SocketFlags.None); }
                    catch (SocketException) { }
                    if (recvlength == 0) break;
                    // Counts bytes, not reads.
                    m_receivecount += recvlength;
                    String recvdata = null;
                    if (m_16receive)
                    {
                        StringBuilder sb = new StringBuilder();
                        // Each byte becomes two upper-case hex digits and a space: 0A FF gives "0A
                        // FF ".
                        for (int i = 0; i < recvlength; i++) sb.AppendFormat("{0:X2} ", data[i]);
                        recvdata = sb.ToString();
                    }
                    else
                    {
                        recvdata = Encoding.ASCII.GetString(data, 0, recvlength);
                    }
                    if (controlpanelevent != null) controlpanelevent("receivecount", m_receivecount);
                    // The count is sent before the data it includes.
                    if (controlpanelevent != null) controlpanelevent("receivedata", recvdata);
                }
                // A fixed one-second pause between polls sets both how often data is delivered and
                // how quickly a close is noticed.
                Thread.Sleep(1000);
            }
            // Left without a close: the peer closed or reset the link, so the device reports closed.
            if (!m_exit)
            {
                m_exit = true;
                m_isopen = false;
                if (stateevent != null) stateevent(m_equipname, state());
                if (controlpanelevent != null) controlpanelevent("statue", m_isopen);
            }
            // Closed here rather than in action, so the socket is never closed while this thread
            // may still be reading it.
            if (m_socket != null)
            {
                m_socket.Close();
                m_socket = null;
            }
            if (logevent != null) logevent(m_equipname + "关闭连接,退出接收线程");
        }
        public List<string> inputs()
        {
            return new List<string>();
        }
        public List<string> outputs()
        {
            return new List<string>();
        }
        public void input(string inputname, int category,object value)
        {
             
        }
        /// <summary>
        /// Follows m_isopen, which close clears at once, before the receive thread has closed the
        /// socket.
        /// </summary>
        public string state()
        {
            if (m_isopen) return ("打开");
            else return ("关闭");
        }
        public void release()
        {
            action("关闭", "");
        }
        #endregion
    }
}
