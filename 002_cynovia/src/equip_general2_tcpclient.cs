/*
 * A TCP client device. The open action reads the ip, port and interval from the device's JSON file
 * and connects. It then starts a background thread that reads incoming bytes and raises them on
 * output "数据" as category-6 byte arrays, sleeping the interval between reads. The close action
 * only sets flags; the thread notices them, closes the socket and logs. Bytes given on input "写入"
 * are sent while the device is open, under the same lock the reader uses. stateevent is raised on
 * each change between open and closed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    public class equip_general2_tcpclient : equip_interface
    {
        public event definedelegate.logdelegate logevent = null;
        public event definedelegate.datadelegate dataevent = null;
        public event definedelegate.controlpaneldelegate controlpanelevent = null;
        public event definedelegate.statedelegate stateevent = null;
        /// <summary>
        /// The configuration is read on each open, not here.
        /// </summary>
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }
        public List<string> actions()
        {
            List<string> actions = new List<string>();
            actions.Add("打开");
            actions.Add("关闭");
            return actions;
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
            return new equip_general2_tcpclient_configuration(m_equipname);
        }
        /// <summary>
        /// Only logs; the settings are read at the next open.
        /// </summary>
        public void updateconfiguration()
        {
            try
            {
                if (logevent != null)
                    logevent(m_equipname + "更新配置成功，重启该设备生效");
            }
            catch (Exception ex)
            {
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }
        /// <summary>
        /// Returns false only when the device is already in the requested state; a failed connect
        /// and an unknown action name still return true.
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "打开")
            {
                if (m_isopen)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法再次打开串口,因为已经打开");
                    return false;
                }
                // A receive thread still leaving after a close ends first, so it closes its own
                // socket and not the new one.
                if (m_thread != null) m_thread.Join();
                try
                {
                    JObject jo = null;
                    // A missing file, a missing key or a bad value throws and lands in the catch.
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jo = (JObject)JToken.ReadFrom(reader);
                    }
                    if (jo != null)
                    {
                        string ip = jo["ip"].ToString();
                        int port = int.Parse(jo["port"].ToString());
                        // The interval is in milliseconds and is passed to Thread.Sleep in the
                        // receive loop.
                        m_interval = int.Parse(jo["interval"].ToString());
                        // The socket is IPv4, so ip must be an IPv4 literal; a host name fails in
                        // IPAddress.Parse.
                        m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        EndPoint endpoint = new IPEndPoint(IPAddress.Parse(ip), port);
                        // Connect blocks the calling thread until the link is made or the attempt
                        // fails.
                        m_socket.Connect(endpoint);
                        // The flags are set before the thread starts, so the loop sees m_exit as
                        // false on its first pass.
                        m_isopen = true;
                        m_exit = false;
                        m_thread = new Thread(new ThreadStart(datareceive));
                        m_thread.Start();
                        if (stateevent != null)
                            stateevent(m_equipname, state());
                        if (logevent != null)
                            logevent(m_equipname + "打开通讯端口" + ip + ":" + port);
                    }
                }
                catch (Exception ex)
                {
                    // Resets the flags so that a later open is not refused as already open.
                    m_isopen = false;
                    m_exit = true;
                    m_socket = null;
                    if (stateevent != null)
                        stateevent(m_equipname, state());
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "关闭")
            {
                if (!m_isopen)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法关闭串口,因为已经处于关闭状态");
                    return false;
                }
                // The socket is not closed here; the receive thread closes it once it sees m_exit,
                // within about one interval.
                m_exit = true;
                m_isopen = false;
                if (stateevent != null)
                    stateevent(m_equipname, state());
                if (logevent != null)
                    logevent(m_equipname + "关闭串口");
            }
            return true;
        }
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }
        public Window controlpanel()
        {
            return new equip_general2_tcpclient_controlpanel(this);
        }
        private void datareceive()
        {
            // Each pass reads at most 40960 bytes; more is left for the next pass.
            byte[] buffer = new byte[40960];
            while (!m_exit)
            {
                int received = 0;
                // The same lock is taken by input, so a Send never overlaps a Receive on this
                // socket.
                lock (m_socket)
                {
                    // Poll waits 5 microseconds; a readable socket that returns 0 bytes means the
                    // peer closed, and a reset reads the same; either ends the loop.
                    if (m_socket.Poll(5, SelectMode.SelectRead))
                    {
                        try { received = m_socket.Receive(buffer, 0, 40960, SocketFlags.None); }
                        catch (SocketException) { }
                        if (received == 0) break;
                    }
                }
                // When Poll finds nothing, received stays 0 and an empty array is still raised on
                // each pass.
                byte[] data = new byte[received];
                Array.Copy(buffer, data, received);
                if (dataevent != null)
                    dataevent(m_equipname, "数据", 6, data);
                // Data arriving during the sleep waits in the socket buffer; with an interval of
                // 1000, a read happens about once a second.
                Thread.Sleep(m_interval);
            }
            // Left without a close: the peer closed or reset the link, so the device reports closed.
            if (!m_exit)
            {
                m_exit = true;
                m_isopen = false;
                if (stateevent != null)
                    stateevent(m_equipname, state());
            }
            // The thread owns closing the socket, which is why open joins it before making a new
            // one.
            if (m_socket != null)
            {
                m_socket.Close();
                m_socket = null;
            }
            if (logevent != null)
                logevent(m_equipname + "退出接收数据线程,关闭TCP客户端连接");
        }
        public List<string> inputs()
        {
            return new List<string>(new string[1] { "写入" });
        }
        public List<string> outputs()
        {
            return new List<string>(new string[1] { "数据" });
        }
        /// <summary>
        /// Input is ignored while the device is closed, under another name, or with a category
        /// other than 6; the value must be a byte array.
        /// </summary>
        public void input(string inputname, int category, object value)
        {
            if (!m_isopen)
                return;
            if (inputname != "写入")
                return;
            if (category == 6)
            {
                lock (m_socket)
                {
                    byte[] buffer = (byte[])value;
                    m_socket.Send(buffer, 0, buffer.Length, SocketFlags.None);
                }
            }
        }
        public string state()
        {
            if (m_isopen)
                return "打开";
            else
                return "关闭";
        }
        /// <summary>
        /// Goes through the close action; if the device is already closed, this logs and returns
        /// false.
        /// </summary>
        public void release()
        {
            action("关闭", "");
        }

        private string m_equipname = null;
        private Socket m_socket = null;
        private bool m_isopen = false;
        private Thread m_thread = null;
        /// <summary>
        /// True whenever no receive loop should run, so it starts true.
        /// </summary>
        private bool m_exit = true;
        /// <summary>
        /// Stays at 1000 until the first open reads it from the file.
        /// </summary>
        private int m_interval = 1000;
    }
}
