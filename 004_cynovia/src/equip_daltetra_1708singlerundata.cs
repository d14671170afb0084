/*
 * Drives a stepping motor and two CCD edge sensors, each over its own TCP connection, behind the
 * equip_interface contract. Starting the device reads the JSON configuration and launches two
 * worker threads. One owns the motor socket and watches for 0x55 completion bytes. The other owns
 * both CCD sockets and decodes one reading from each. The threads coordinate only through flags:
 * m_exitthread ends both loops, and during auto run a step marks m_motormove1step. The motor
 * thread turns that into m_queryccd, and the CCD thread then reports "ccdready" and issues the
 * next step, repeating until m_autorundata is cleared.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace cynovia
{
    public class equip_daltetra_1708singlerundata : equip_interface
    {
        /// <summary>
        /// Connection settings are loaded from the configuration file on each start, so edits take
        /// effect only after a restart.
        /// </summary>
        string m_ipmotor = "";
        int m_portmotor = 0;
        string m_ipleftccd = "";
        int m_portleftccd = 0;
        string m_iprightccd = "";
        int m_portrightccd = 0;
        double m_step = 1;   //步进步数
        /// <summary>
        /// Loaded at start and changed by "设置间距"; this class only stores it, persists it and passes
        /// it to the control panel.
        /// </summary>
        double m_interval = 0;
        /// <summary>
        /// True while stopped. Both worker loops run only while it is false, and "启动" is refused
        /// while it is false.
        /// </summary>
        bool m_exitthread = true;
        /// <summary>
        /// The worker threads of the last start.
        /// </summary>
        List<Thread> m_threads = new List<Thread>();
        /// <summary>
        /// Each socket is created and closed by its worker thread and set to null on exit, while
        /// action sends on the motor socket from the caller's thread.
        /// </summary>
        Socket m_socketmotor = null;
        Socket m_socketleftccd = null;
        Socket m_socketrightccd = null;
        string m_equipname = null;
        /// <summary>
        /// Set by "自动跑数" and cleared by "停止自动跑数" or "停止"; it decides whether "自动前进一步" actually
        /// sends.
        /// </summary>
        bool m_autorundata = false;
        /// <summary>
        /// Written by action and read by querymotor; it marks that the next 0x55 belongs to an auto
        /// step.
        /// </summary>
        bool m_motormove1step = false;
        /// <summary>
        /// Raised by querymotor after an auto step completes, and consumed by queryccd when it has
        /// a paired reading.
        /// </summary>
        bool m_queryccd = false;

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
            return new List<string>();
        }

        public bool actionhasparameter(string actionname)
        {
            return false;
        }

        public Window actionparameterpage(string actionname)
        {
            return null;
        }

        public Window configurationpage()//配置界面
        {
            return new equip_daltetra_1708singlerundata_configuration(m_equipname);
        }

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

        public bool action(string actionname, string actionparameter)
        {
            // Dispatches on the action name. It returns false only when a start or stop is
            // refused; every other name, including unknown ones, returns true.
            if (actionname == "启动")//启动设备
            {
                if (m_exitthread == false)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法启动,因为已经启动");
                    return false;
                }
                // Threads still leaving after a stop end first, so they close their own sockets and not the
                // new ones.
                foreach (Thread old in m_threads) old.Join();
                m_threads.Clear();
                try
                {
                    JObject configurationjson = null;
                    // The file name is the equipment name plus "_configuration.json", the same
                    // file the configuration page writes.
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        configurationjson = (JObject)JToken.ReadFrom(reader);
                    }
                    if (configurationjson != null)
                    {
                        m_ipmotor = configurationjson["motorip"].ToString();
                        // A missing key or an unparsable number throws here, before m_exitthread
                        // is cleared. The catch below logs it and nothing starts, though
                        // controlpanelevent may already have received earlier values.
                        m_portmotor = int.Parse(configurationjson["motorport"].ToString());
                        m_ipleftccd = configurationjson["leftdataip"].ToString();
                        m_portleftccd = int.Parse(configurationjson["leftdataport"].ToString());
                        m_iprightccd = configurationjson["rightdataip"].ToString();
                        m_portrightccd = int.Parse(configurationjson["rightdataport"].ToString());
                        m_interval = double.Parse(configurationjson["interval"].ToString());
                        if (controlpanelevent != null)
                            controlpanelevent("interval", m_interval);
                        m_step = double.Parse(configurationjson["step"].ToString());
                        if (controlpanelevent != null)
                            controlpanelevent("step", m_step);
                        // Must be cleared before the threads start, or both loops would exit on
                        // their first check.
                        m_exitthread = false;
                        // Each thread opens its own connections after it starts, so a connect
                        // failure shows up only later, as m_exitthread flipping back to true.
                        Thread threadmanager = new Thread(new ThreadStart(querymotor));
                        threadmanager.Name = "示例1708单沿CCD跑数设备电机管理线程";
                        threadmanager.Start();
                        m_threads.Add(threadmanager);
                        Thread threadseria1 = new Thread(new ThreadStart(queryccd));
                        threadseria1.Name = "示例1708单沿CCD跑数设备数据分发线程";
                        threadseria1.Start();
                        m_threads.Add(threadseria1);
                        if (logevent != null)
                            logevent(m_equipname + "启动");
                    }
                }
                catch (Exception ex)
                {
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "停止")//停止设备
            {
                if (m_exitthread == true)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法停止,因为已经处于停止状态");
                    return false;
                }
                try
                {
                    // Stop only sets flags. Each thread notices on its next pass, within about 10
                    // ms plus poll time, and closes its own sockets; the next start joins them
                    // first.
                    m_exitthread = true;
                    m_autorundata = false;
                    if (logevent != null)
                        logevent(m_equipname + "停止");
                }
                catch (Exception ex)
                {
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
                //前进一步
            else if (actionname == "前进一步")
            {
                //起始命令
                Byte[] startsendport = new Byte[1];
                // Same command byte as the auto step, but m_motormove1step is not set, so the
                // motor's 0x55 raises only "motorarrived" and no "ccdready".
                startsendport[0] = 113;
                try
                {
                    // Before start, or after a stop, the socket is null; the exception is
                    // swallowed and the log line below is still written.
                    m_socketmotor.Send(startsendport);
                }
                catch
                { }
                if (logevent != null)
                    logevent(m_equipname + "电机前进一步,采集ccd数据");
            }
            else if (actionname == "自动跑数")
            {
                // Only the first step is issued here, synchronously; each later step is issued
                // from queryccd after a paired CCD reading.
                m_autorundata = true;
                if (logevent != null)
                    logevent(m_equipname + "启动自动跑数");
                //启动
                action("自动前进一步", "");
            }
            else if (actionname == "自动前进一步")
            {
                if (m_autorundata == true)
                {
                    //起始命令
                    Byte[] startsendport = new Byte[1];
                    startsendport[0] = 113;
                    // Set before the send, so a quick 0x55 is not missed. If the send fails no 0x55
                    // arrives and the loop stalls until the next step.
                    m_motormove1step = true;
                    try
                    {
                        m_socketmotor.Send(startsendport);
                    }
                    catch
                    { }
                    if (logevent != null)
                        logevent(m_equipname + "电机前进一步,采集ccd数据");
                }
                else
                {
                    if (logevent != null)
                        logevent(m_equipname + "已经停止自动跑数,电机也停止前进一步");
                }
            }
            else if (actionname == "停止自动跑数")
            {
                // The next "自动前进一步" from queryccd then logs instead of sending, so the loop ends
                // after the step already in progress.
                m_autorundata = false;
                if (logevent != null)
                    logevent(m_equipname + "停止自动跑数");
            }
            else if (actionname == "前进到头")
            {
                Byte[] startsendport = new Byte[1];
                startsendport[0] = 100;
                try
                {
                    m_socketmotor.Send(startsendport);
                }
                catch
                { }
                if (logevent != null)
                    logevent(m_equipname + "电机前进到头");
            }
            else if (actionname == "后退到头")
            {
                Byte[] startsendport = new Byte[1];
                startsendport[0] = 114;
                try
                {
                    m_socketmotor.Send(startsendport);
                }
                catch
                { }
                if (logevent != null)
                    logevent(m_equipname + "电机后退到头");
            }
            else if (actionname == "设置间距")
            {
                if (logevent != null)
                    logevent(m_equipname + "设置间距" + actionparameter);
                try
                {
                    // A non-numeric parameter throws here, leaving m_interval and the file
                    // unchanged. If the file write fails later, m_interval keeps the new value.
                    m_interval = Double.Parse(actionparameter);
                    JObject configurationjson = null;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        configurationjson = (JObject)JToken.ReadFrom(reader);
                    }
                    if (configurationjson != null)
                    {
                        // Stored as a string with three decimals, for example 2.5 becomes "2.500";
                        // start reads it back with double.Parse. The other keys are rewritten
                        // unchanged.
                        configurationjson["interval"] = m_interval.ToString("f3");
                        using (StreamWriter file = new StreamWriter(m_equipname + "_configuration.json"))
                        using (JsonTextWriter writer = new JsonTextWriter(file))
                        {
                            writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                            configurationjson.WriteTo(writer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "显示消息")
            {
                if (logevent != null)
                    logevent(m_equipname + actionparameter);
            }
            return true;
        }

        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }

        public Window controlpanel()
        {
            return new equip_daltetra_1708singlerundata_controlpanel(this);
        }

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

        public string state()
        {
            // Always reports the same state, whatever the connection status.
            return "正常";
        }

        public void release()
        {
            // Goes through the stop path, so releasing an already stopped device only logs that it
            // is stopped.
            action("停止", "");
        }

        /// <summary>
        /// Motor worker thread: it connects once, then polls the socket every 10 ms and scans every
        /// received byte.
        /// </summary>
        private void querymotor()
        {
            //数据接收缓冲区
            byte[] receivebuffer = new byte[1024];
            //端口  ip地址
            m_socketmotor = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint point = new IPEndPoint(IPAddress.Parse(m_ipmotor), m_portmotor);
            try
            {
                m_socketmotor.Connect(point);
            }
            catch
            {
                // A device that cannot be reached stops the whole bench, so it can be started again.
                m_exitthread = true;
                return;
            }
            while (m_exitthread == false)
            {
                try
                {
                    // The poll timeout is 5 microseconds, so the loop is paced by the 10 ms sleep,
                    // not by the poll.
                    if (m_socketmotor.Poll(5, SelectMode.SelectRead) == true)
                    {
                        int num = m_socketmotor.Receive(receivebuffer, 0, 1024, SocketFlags.None);
                        for (int i = 0; i < num; ++i)
                        {
                            // Every 0x55 raises "motorarrived", but only the first one after an
                            // auto step starts a CCD capture.
                            if (receivebuffer[i] == 0x55)//表示脉冲发送完成
                            {
                                if (controlpanelevent != null)
                                    controlpanelevent("motorarrived", "");
                                //电机运动一步完成，开始查询ccd数据
                                if (m_motormove1step == true)
                                {
                                    m_queryccd = true;
                                    // Cleared here so extra 0x55 bytes cannot trigger a second
                                    // capture for the same step.
                                    m_motormove1step = false;
                                }
                            }
                        }
                    }
                }
                catch 
                {
                }
                Thread.Sleep(10);//10ms
            }
            //断开连接
            try { m_socketmotor.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_socketmotor.Close();
            // Once null, later sends from action fail inside their try blocks and are ignored.
            m_socketmotor = null;
        }

        /// <summary>
        /// CCD worker thread: it needs both sensors connected, and if either connect fails it stops
        /// the whole device.
        /// </summary>
        private void queryccd()
        {
            //数据接收缓冲区
            byte[] receivebuffer = new byte[4096];
            //端口  ip地址
            m_socketleftccd = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint point = new IPEndPoint(IPAddress.Parse(m_ipleftccd), m_portleftccd);
            try
            {
                m_socketleftccd.Connect(point);
            }
            catch
            {
                m_exitthread = true;
                return;
            }
            m_socketrightccd = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint point1 = new IPEndPoint(IPAddress.Parse(m_iprightccd), m_portrightccd);
            try
            {
                m_socketrightccd.Connect(point1);
            }
            catch
            {
                m_exitthread = true;
                return;
            }
            while (m_exitthread == false)
            {
                try
                {
                    byte leftd1 = 0;
                    byte leftd2 = 0;
                    byte rights1 = 0;
                    byte rights2 = 0;
                    int leftdata = 0;
                    int rightdata = 0;
                    List<byte> datafordraw = new List<byte>();
                    Boolean leftdataready = false;
                    Boolean rightdataready = false;
                    // Each pass polls left and then right once; the ready flags and data are reset
                    // at the top of every pass.
                    if (m_socketleftccd.Poll(5, SelectMode.SelectRead) == true)
                    {
                        // A fresh buffer is used for each receive, so no bytes carry over between
                        // reads.
                        receivebuffer = new byte[4096];
                        int num = m_socketleftccd.Receive(receivebuffer);
                        for (int i = 0; i < num; ++i)
                        {
                            if(receivebuffer[i]==0xfa)
                            {
                                // A frame is six bytes starting at 0xfa and must lie entirely
                                // inside this read. A frame split across two reads is skipped, and
                                // bytes after the first complete frame are dropped.
                                if (i + 5 < num)
                                {
                                    for (int j = 0; j < 6; ++j)
                                        datafordraw.Add(receivebuffer[i + j]);//保存绘图数据
                                    //解析处数据
                                    leftd1 = (byte)(receivebuffer[i + 1] & 0x7f);
                                    leftd2 = (byte)(receivebuffer[i + 2] & 0x7f);
                                    // Two 7-bit bytes combine into one value. For example, 0x03
                                    // and 0x10 give 3 * 128 + 16 = 400, so the range is 0 to
                                    // 16383.
                                    leftdata = leftd1 * 0x80 + leftd2;
                                    leftdataready = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (m_socketrightccd.Poll(5, SelectMode.SelectRead) == true)
                    {
                        receivebuffer = new byte[4096];
                        int num = m_socketrightccd.Receive(receivebuffer);
                        for (int i = 0; i < num; ++i)
                        {
                            if (receivebuffer[i] == 0xfa)
                            {
                                if (i + 5 < num)
                                {
                                    for (int j = 0; j < 6; ++j)
                                        datafordraw.Add(receivebuffer[i + j]);//保存绘图数据
                                    //解析处数据
                                    rights1 = (byte)(receivebuffer[i + 1] & 0x7f);
                                    rights2 = (byte)(receivebuffer[i + 2] & 0x7f);
                                    rightdata = rights1 * 0x80 + rights2;
                                    rightdataready = true;
                                    break;
                                }
                            }
                        }
                    }
                    // Both sides must deliver a frame in the same pass; a lone reading from one
                    // sensor is discarded.
                    if (leftdataready==true && rightdataready==true)//左右同时接收到数据
                    {
                        // Key 1 is the left sensor and key 2 is the right sensor.
                        Dictionary<int, int> edges = new Dictionary<int, int>();
                        edges.Add(1, leftdata);
                        edges.Add(2, rightdata);
                        if (controlpanelevent != null)
                            controlpanelevent("ccdrealdata",edges);
                        if (m_queryccd == true)
                        {
                            Dictionary<string, object> receive = new Dictionary<string, object>();
                            // Holds the left frame's six bytes followed by the right frame's six,
                            // twelve in all.
                            receive.Add("realbyte",datafordraw );
                            receive.Add("edge1", leftdata);
                            receive.Add("edge2", rightdata);
                            if (controlpanelevent != null)
                                controlpanelevent("ccdready", receive);
                            // Cleared before the next step is requested, so the reading that
                            // follows is tied to the new step and not this one.
                            m_queryccd = false;
                            //自动跑
                            action("自动前进一步", "");
                        }
                    }
                }
                catch 
                {
                     
                } 
                // Sleeps between passes, which also bounds how quickly a stop is noticed.
                Thread.Sleep(10);//10ms
            }
            //断开连接
            try { m_socketleftccd.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_socketleftccd.Close();
            m_socketleftccd = null;
            try { m_socketrightccd.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_socketrightccd.Close();
            m_socketrightccd = null;
        }
    }
}
