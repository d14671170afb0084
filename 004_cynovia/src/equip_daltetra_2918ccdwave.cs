/*
 * Drives a device over TCP. A start action reads an IP and port from a JSON file named after the
 * device, connects, and runs a polling thread. Each pass, that thread asks for a wave frame, and
 * it asks for status bytes once more than five minutes have passed since the last query. Both
 * results go to controlpanelevent as "wave" and "status". While the thread runs, the setter
 * actions send two-byte commands on the same socket and move the next status query forward. The
 * stop action only sets m_exitthread; the thread then closes the socket and clears m_tcpclient,
 * and the next start joins that thread before opening a new socket.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using cynovia;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    public class equip_daltetra_2918ccdwave : equip_interface
    {
        //设备名称
        private string m_equipname = null;
        //事件
        public event definedelegate.logdelegate logevent;
        public event definedelegate.datadelegate dataevent;

        /// <summary>
        /// Raised on the polling thread, not the UI thread, with "status" and a 6-byte array or
        /// "wave" and a 10880-byte frame.
        /// </summary>
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;
        //设置设备名称
        public void setequipname(string equipname)
        {
            // The name also picks the file that start reads, the name followed by
            // "_configuration.json".
            m_equipname = equipname;
        }
        //设备动作
        public List<string> actions()
        {
            return new List<string>();
        }
        //设备动作是否有参数
        public bool actionhasparameter(string actionname)
        {
            return false;
        }
        //设备动作参数设置页面
        public Window actionparameterpage(string actionname)
        {
            return null;
        }
        //设备配置页面
        public Window configurationpage()
        {
            return new equip_daltetra_2918ccdwave_configuration(m_equipname);
        }
        //更新配置
        public void updateconfiguration()
        {
            try
            {
                // Nothing is reloaded here; start reads the JSON file afresh each time, so new
                // settings apply at the next start.
                if (logevent != null) logevent(m_equipname + "更新配置成功，重启该设备生效");
            }
            catch (Exception ex)
            {
                if (logevent != null) logevent(ex.Message.ToString());
            }
        }
        //执行动作
        public bool action(string actionname, string actionparameter)
        {
            // Action names are matched exactly; an unknown name falls through to the end and still
            // returns true.
            if (actionname == "启动")
            {
                // m_exitthread doubles as the running flag: false while a polling thread should
                // run, true when stopped, so it guards start, stop and every setter.
                if (m_exitthread == false)
                {
                    if (logevent != null) logevent(m_equipname + "无法启动,因为已经启动");
                    return false;
                }
                // A polling thread still leaving after a stop ends first, so it closes its own
                // socket and not the new one.
                if (m_thread != null) m_thread.Join();
                try
                {
                    JObject jo = null;
                    // The file must hold "ip" and "port"; a missing file or key, or a value that
                    // does not parse, throws into the catch, which logs and returns false.
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jo = (JObject)JToken.ReadFrom(reader);
                    }
                    if (jo != null)
                    {
                        m_tcpclient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        // IPAddress.Parse takes a literal address, not a host name, and the socket
                        // is IPv4, so "ip" has to be an IPv4 literal.
                        EndPoint point = new IPEndPoint(IPAddress.Parse(jo["ip"].ToString()), int.Parse(jo["port"].ToString()));
                        m_tcpclient.Connect(point);
                        // The parameter of start picks the channel for the whole run; with channel
                        // 1 every command goes to address 128 + 1 = 129.
                        m_channel = int.Parse(actionparameter);

                        // Cleared before the thread starts, since querywaveandshow loops only
                        // while it is false.
                        m_exitthread = false;
                        Thread tackle = new Thread(new ThreadStart(querywaveandshow));
                        tackle.Name = "蓝鹏2918CCD波形展示设备数据分发线程";
                        tackle.Start();
                        m_thread = tackle;

                        if (logevent != null) logevent(m_equipname + "启动");
                    }
                }
                catch (Exception ex)
                {
                    if (logevent != null) logevent(ex.Message.ToString());
                    return false;
                }
            }
            else if (actionname == "停止")
            {
                if (m_exitthread == true)
                {
                    if (logevent != null) logevent(m_equipname + "无法停止,因为已经处于停止状态");
                    return false;
                }
                try
                {
                    // Only the flag is set; the thread finishes its current pass, which can take
                    // several 300 ms waits, before it closes the socket.
                    m_exitthread = true;

                    if (logevent != null) logevent(m_equipname + "停止");
                }
                catch (Exception ex)
                {
                    if (logevent != null) logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "设置光强")
            {
                if (m_exitthread == true)
                {
                    if (logevent != null) logevent(m_equipname + "无法设置光强,因为没有启动");
                    return false;
                }
                // The command byte is 96 plus the parameter, and the log shows 250 + 50 ×
                // parameter: parameter 2 sends 98 and logs 350. int.Parse here runs outside any
                // try, so a non-number throws to the caller.
                sendcommand((byte)(128 + m_channel), (byte)(96 + int.Parse(actionparameter)));
                // Moving the stamp back an hour pushes the elapsed time past five minutes, so the
                // polling thread's next pass queries status.
                m_notchforquerystatus = m_notchforquerystatus.AddHours(-1);  //立即查询一次状态
                if (logevent != null) logevent(m_equipname + "设置光强[" + (250 + int.Parse(actionparameter) * 50) + "]");
            }
            else if (actionname == "设置门限电平")
            {
                if (m_exitthread == true)
                {
                    if (logevent != null) logevent(m_equipname + "无法设置门限电平,因为没有启动");
                    return false;
                }
                // Command 32 + parameter, logged as 68 + 4 × parameter: parameter 3 sends 35 and
                // logs 80.
                sendcommand((byte)(128 + m_channel), (byte)(32 + int.Parse(actionparameter)));
                m_notchforquerystatus = m_notchforquerystatus.AddHours(-1);  //立即查询一次状态
                if (logevent != null) logevent(m_equipname + "设置门限电平[" + (68 + int.Parse(actionparameter) * 4) + "]");
            }
            else if (actionname == "设置发光起始时间")
            {
                if (m_exitthread == true)
                {
                    if (logevent != null) logevent(m_equipname + "无法设置发光起始时间,因为没有启动");
                    return false;
                }
                // Command 80 + parameter, logged as 500 + 250 × parameter: parameter 2 sends 82
                // and logs 1000.
                sendcommand((byte)(128 + m_channel), (byte)(80 + int.Parse(actionparameter)));
                m_notchforquerystatus = m_notchforquerystatus.AddHours(-1);  //立即查询一次状态
                if (logevent != null) logevent(m_equipname + "设置发光起始时间[" + (500 + int.Parse(actionparameter) * 250) + "]");
            }
            else if (actionname == "设置工作模式")
            {
                if (m_exitthread == true)
                {
                    if (logevent != null) logevent(m_equipname + "无法设置工作模式,因为没有启动");
                    return false;
                }
                // Command 16 + parameter; the log shows the parameter as given.
                sendcommand((byte)(128 + m_channel), (byte)(16 + int.Parse(actionparameter)));
                m_notchforquerystatus = m_notchforquerystatus.AddHours(-1);  //立即查询一次状态
                if (logevent != null) logevent(m_equipname + "设置工作模式[" + actionparameter + "]");
            }
            return true;
        }
        //判断动作完成情况
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            // No completion check is made, so every action counts as done at once.
            return true;
        }
        //设备控制面板
        public Window controlpanel()
        {
            return new equip_daltetra_2918ccdwave_controlpanel(this);
        }
        //设备定义输出输出
        public List<string> inputs()
        {
            return new List<string>();
        }
        public List<string> outputs()
        {
            return new List<string>();
        }
        public void input(string inputname, int category, object value)
        {
        }

        /// <summary>
        /// Starts true, so the device begins stopped.
        /// </summary>
        private bool m_exitthread = true;
        /// <summary>
        /// The polling thread of the last start.
        /// </summary>
        private Thread m_thread = null;
        /// <summary>
        /// Keeps the two writes of a command together when the panel and the polling thread send
        /// at once.
        /// </summary>
        private object m_sendlock = new object();
        /// <summary>
        /// Created by start, used by sendcommand and the polling thread, and closed and set to null
        /// by that thread when it leaves.
        /// </summary>
        private Socket m_tcpclient = null;

        private int m_channel = 1; //1，2， 必须从1开始

        /// <summary>
        /// Counts bytes gathered in m_buffer across reads; the buffer holds three frames (3 × 10880
        /// = 32640).
        /// </summary>
        private int m_len = 0;
        private byte[] m_buffer = new byte[32640];
        /// <summary>
        /// The one array handed to every "wave" event; each new frame overwrites it.
        /// </summary>
        private byte[] m_frame = new byte[10880];

        /// <summary>
        /// A date far in the past makes the first pass query status at once.
        /// </summary>
        private DateTime m_notchforquerystatus = new DateTime(1981, 9, 19);

        /// <summary>
        /// Each command is the address byte plus the command byte, then, 300 ms later, the same
        /// address with 8. Any exception, including one from a closed or null socket, is swallowed,
        /// so callers get no sign of failure.
        /// </summary>
        private void sendcommand(byte address, byte command)
        {
            byte[] data = new byte[2];
            data[0] = address;
            data[1] = command;
            try
            {
                // Holding the lock across the sleep keeps another sender from writing between the
                // two halves, at the cost of blocking it for 300 ms.
                lock (m_sendlock)
                {
                    m_tcpclient.Send(data);
                    data[1] = 8;  //拉低电平
                    Thread.Sleep(300);
                    m_tcpclient.Send(data);  //发送高低电平
                }
            }
            catch { }
        }
        //输出波形
        private void querywaveandshow()
        {
            // A wave-only pass takes at least 0.9 s (two 300 ms sleeps plus the one in
            // sendcommand); a pass with a status query adds another 0.9 s.
            while (m_exitthread == false)
            {
                try
                {
                    if ((DateTime.Now - m_notchforquerystatus).TotalMinutes > 5.0)
                    {
                        Thread.Sleep(300);
                        //查询状态，取6个字节就行了
                        sendcommand((byte)(128 + m_channel), 11);

                        Thread.Sleep(300);
                        // Poll with 5 microseconds only checks whether data is already waiting; if
                        // nothing has arrived, no reply is read on this pass.
                        if (m_tcpclient.Poll(5, SelectMode.SelectRead))
                        {
                            byte[] data = new byte[1024];
                            int len = m_tcpclient.Receive(data, 0, 1024, SocketFlags.None);

                            for (int i = 0; i < len; i++)
                            {
                                // Each 255 marks a reply. The check i + 7 < len makes sure indexes
                                // i + 2 to i + 7 exist; the byte right after the marker is
                                // skipped. With a 255 at index 0, len must be at least 8, and
                                // bytes 2 to 7 are sent. Each such marker raises its own event.
                                if (data[i] == 255)
                                {
                                    //至少要能取够6位，才算成立
                                    if (i + 7 < len)
                                    {
                                        byte[] statusdata = new byte[6];
                                        for (int j = 0; j < 6; j++) statusdata[j] = data[i + 2 + j];
                                        if (controlpanelevent != null) controlpanelevent("status", statusdata);
                                    }
                                }
                            }
                        }
                        // Stamped even when no reply was read, so a missed status waits another
                        // five minutes.
                        m_notchforquerystatus = DateTime.Now;
                    }

                    Thread.Sleep(300);
                    sendcommand((byte)(128 + m_channel), 10);

                    Thread.Sleep(300);
                    //查一下波形
                    if (m_tcpclient.Poll(5, SelectMode.SelectRead))
                    {
                        // Reads append at m_len, and one read brings at most 10880 bytes, so at
                        // least two reads are needed before the count can pass 10880.
                        m_len = m_len + m_tcpclient.Receive(m_buffer, m_len, 10880, SocketFlags.None);
                        //只有量够一帧时，才取帧
                        if (m_len > 10880)
                        {
                            for (int i = 0; i < m_len; i++)
                            {
                                // A frame starts at two 255 bytes followed by a byte below 255,
                                // and needs more than 10880 bytes from i onward. The copy takes
                                // 10880 bytes from i + 1, so the frame begins with the second 255.
                                if (m_buffer[i] == 255 && m_buffer[i + 1] == 255 && m_buffer[i + 2] < 255 && (m_len - i) > 10880)
                                {
                                    Array.Copy(m_buffer, i + 1, m_frame, 0, 10880);

                                    if (controlpanelevent != null) controlpanelevent("wave", m_frame);

                                    // Resetting m_len also ends the loop, because i < 0 fails, so
                                    // at most one frame is taken per check and the bytes after it
                                    // are dropped.
                                    m_len = 0;
                                }
                            }
                            // No whole frame in more than two frames' worth: start afresh, so the
                            // next read still fits the buffer.
                            if (m_len > 21760) m_len = 0;
                        }
                    }
                }
                catch { }
            }
            // After stop, the thread shuts the socket down itself; a SocketException from Shutdown
            // is ignored, and Close still runs.
            try { m_tcpclient.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_tcpclient.Close();
            m_tcpclient = null;
        }

        //设备状态
        public string state()
        {
            // Always reports the same fixed text, whatever the connection state.
            return "正常";
        }
        //释放资源
        public void release()
        {
            // On an already stopped device, stop only logs and returns false, so a second release
            // just logs.
            action("停止", null);
        }
    }
}
