/*
 * Drives a measuring bench over TCP: a motor that steps along, a wave source that returns two edge
 * waveforms, and two CCD data links, one for each edge. The 启动 action reads the device's JSON
 * configuration file and starts three threads, querymotor, querywave and queryccd, and each opens
 * its own sockets. The 停止 action only clears flags; each thread then leaves its loop and closes
 * its sockets itself. Automatic runs form a loop across threads: 自动前进一步 sends a step, the motor
 * thread turns the 'U' reply into m_queryccd, and the CCD thread, once both edges are read, raises
 * ccdready and asks for the next step. Results reach the control panel only through
 * controlpanelevent.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;

namespace cynovia
{
    /// <summary>
    /// All device work happens on the worker threads that 启动 starts, and those threads share the
    /// fields below with the caller of action.
    /// </summary>
    public class equip_daltetra_2918singlerundata : equip_interface
    {
        /// <summary>
        /// Endpoints of the four connections, filled from the configuration file on each 启动, so a
        /// change to the file takes effect only at the next start.
        /// </summary>
        private string m_ipmotor = "";
        private int m_portmotor = 0;
        private string m_ipwave = "";
        private int m_portwave = 0;
        private string m_ipleftccd = "";
        private int m_portleftccd = 0;
        private string m_iprightccd = "";
        private int m_portrightccd = 0;
        /// <summary>
        /// Both values come from the configuration and are passed to the panel as "step" and
        /// "interval"; 设置间距 also updates m_interval.
        /// </summary>
        private double m_step = 1;
        private double m_interval = 0;
        /// <summary>
        /// True while stopped. Each worker loop runs only while it is false, and a failed connect
        /// in any worker sets it, which makes the other workers leave their loops too.
        /// </summary>
        private bool m_exitthread = true;
        /// <summary>
        /// The worker threads of the last start.
        /// </summary>
        private List<Thread> m_threads = new List<Thread>();
        /// <summary>
        /// Each socket is created and closed by its own worker. action sends motor commands on
        /// m_socketmotor from whatever thread calls it, including the CCD thread.
        /// </summary>
        private Socket m_socketmotor = null;
        private Socket m_socketwave = null;
        private Socket m_socketleftccd = null;
        private Socket m_socketrightccd = null;
        private string m_equipname = null;
        public event definedelegate.logdelegate logevent = null;
        public event definedelegate.datadelegate dataevent = null;
        public event definedelegate.controlpaneldelegate controlpanelevent = null;
        public event definedelegate.statedelegate stateevent = null;
        /// <summary>
        /// m_autorundata keeps the automatic loop going. m_motormove1step marks that the last 'q'
        /// came from that loop, so the motor's next 'U' should lead to a CCD hand-off.
        /// </summary>
        private bool m_autorundata = false;
        private bool m_motormove1step = false;
        /// <summary>
        /// Left-edge wave state: m_len1 bytes collected in m_buffer1, the last whole frame in
        /// m_frame1, and the channel asked for. The right edge uses the matching fields ending in
        /// 2.
        /// </summary>
        private int m_len1 = 0;
        /// <summary>
        /// 32640 bytes is three frames of 10880: up to two frames of leftovers plus one more
        /// receive.
        /// </summary>
        private byte[] m_buffer1 = new byte[32000 + 640];
        /// <summary>
        /// The panel gets this same array through 请求左沿波形句柄, and each new frame is copied into it in
        /// place, so the panel sees new frames without another hand-off.
        /// </summary>
        private byte[] m_frame1 = new byte[10880];
        private int m_channel1 = 1;
        private int m_len2 = 0;
        private byte[] m_buffer2 = new byte[32000 + 640];
        private byte[] m_frame2 = new byte[10880];
        private int m_channel2 = 1;
        /// <summary>
        /// Which edge querywave asks for next: 1 for the left, 2 for the right.
        /// </summary>
        private int m_currentdirection = 1;
        /// <summary>
        /// Set by the motor thread when a step from the automatic loop has arrived. Cleared by the
        /// CCD thread once it has handed over that position's data.
        /// </summary>
        private bool m_queryccd = false;
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }
        public List<string> actions()
        {
            List<string> al = new List<string>();
            return al;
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
            return new equip_daltetra_2918singlerundata_configuration(m_equipname);
        }
        public void updateconfiguration()
        {
            try
            {
                if (logevent != null) logevent(m_equipname + "更新配置成功，重启该设备生效");
            }
            catch (Exception e)
            {
                if (logevent != null) logevent(e.Message.ToString());
            }
        }
        /// <summary>
        /// Dispatches on the action name, and an unknown name does nothing. Returns false only when
        /// 启动 or 停止 finds the bench already in that state. Other paths return true, even when a
        /// send or the configuration write failed and was only logged.
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "启动")
            {
                if (m_exitthread == false)
                {
                    if (logevent != null) logevent(m_equipname + "无法启动,因为已经启动");
                    return false;
                }
                // Threads still leaving after a stop end first, so they close their own sockets and not the
                // new ones.
                foreach (Thread old in m_threads) old.Join();
                m_threads.Clear();
                try
                {
                    // A missing file, a missing key or a number that does not parse throws into
                    // the catch below, which logs it. The bench stays stopped, because
                    // m_exitthread is cleared only after every value has been read.
                    JObject jol = null;
                    using (JsonTextReader jtr = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jol = (JObject)JToken.ReadFrom(jtr);
                    }
                    if (jol != null)
                    {
                        m_ipmotor = jol["motorip"].ToString();
                        m_portmotor = int.Parse(jol["motorport"].ToString());
                        m_ipwave = jol["waveip"].ToString();
                        m_portwave = int.Parse(jol["waveport"].ToString());
                        m_ipleftccd = jol["leftdataip"].ToString();
                        m_portleftccd = int.Parse(jol["leftdataport"].ToString());
                        m_iprightccd = jol["rightdataip"].ToString();
                        m_portrightccd = int.Parse(jol["rightdataport"].ToString());
                        m_interval = double.Parse(jol["interval"].ToString());
                        if (controlpanelevent != null) controlpanelevent("interval", m_interval);
                        m_step = double.Parse(jol["step"].ToString());
                        if (controlpanelevent != null) controlpanelevent("step", m_step);

                        // Cleared before the threads start, since each worker loop exits at once
                        // while it is true.
                        m_exitthread = false;
                        Thread th2 = new Thread(querymotor);
                        th2.Name = "蓝鹏2918单沿CCD跑数设备电机管理线程";
                        th2.Start();
                        m_threads.Add(th2);
                        Thread th3 = new Thread(querywave);
                        th3.Name = "蓝鹏2918单沿CCD跑数设备波形展示线程";
                        th3.Start();
                        m_threads.Add(th3);
                        Thread th4 = new Thread(queryccd);
                        th4.Name = "蓝鹏2918单沿CCD跑数设备数据分发线程";
                        th4.Start();
                        m_threads.Add(th4);
                        if (logevent != null) logevent(m_equipname + "启动");
                    }
                }
                catch (Exception e)
                {
                    if (logevent != null) logevent(e.Message.ToString());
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
                    m_exitthread = true;
                    m_autorundata = false;
                    if (logevent != null) logevent(m_equipname + "停止");
                }
                catch (Exception e)
                {
                    if (logevent != null) logevent(e.Message.ToString());
                }
            }
            else if (actionname == "切换左沿波形通道")
            {
                // Takes effect at querywave's next request, which sends address 0x80 plus the
                // channel; for example, channel 3 gives 0x83. A non-numeric parameter throws out
                // of action.
                m_channel1 = int.Parse(actionparameter);
                if (logevent != null) logevent(m_equipname + "切换左沿波形通道[" + actionparameter + "]");
            }
            else if (actionname == "切换右沿波形通道")
            {
                m_channel2 = int.Parse(actionparameter);
                if (logevent != null) logevent(m_equipname + "切换右沿波形通道[" + actionparameter + "]");
            }
            else if (actionname == "请求左沿波形句柄")
            {
                if (controlpanelevent != null) controlpanelevent("wavehandle1", m_frame1);
            }
            else if (actionname == "请求右沿波形句柄")
            {
                if (controlpanelevent != null) controlpanelevent("wavehandle2", m_frame2);
            }
            else if (actionname == "前进一步")
            {
                // 'q' moves the motor one step. This manual step does not set m_motormove1step, so
                // its 'U' reply reaches the panel as motorarrived but starts no CCD hand-off.
                byte[] bf = new byte[1] { (byte)'q' };
                try
                {
                    m_socketmotor.Send(bf);
                }
                catch
                {
                }
                if (logevent != null) logevent(m_equipname + "电机前进一步");
            }
            else if (actionname == "自动跑数")
            {
                // Sets the flag and sends the first step. Later steps are sent from queryccd after
                // each position's data is handed over.
                m_autorundata = true;
                if (logevent != null) logevent(m_equipname + "启动自动跑数");
                //直接开始第一次
                this.action("自动前进一步", "");
            }
            else if (actionname == "自动前进一步")
            {
                // Called both to begin the loop and, from the CCD thread, to continue it. Once
                // 停止自动跑数 or 停止 has cleared m_autorundata, the next call sends nothing and the loop
                // ends.
                if (m_autorundata == true)
                {
                    byte[] bf = new byte[1] { (byte)'q' };
                    // The flag is set before the send, so a 'U' that comes back at once is not
                    // missed and the automatic loop goes on.
                    m_motormove1step = true;
                    try
                    {
                        m_socketmotor.Send(bf);
                    }
                    catch
                    {
                    }
                    if (logevent != null) logevent(m_equipname + "电机前进一步,采集ccd数据");
                }
                else
                {
                    if (logevent != null) logevent(m_equipname + "已经停止自动跑数,电机也停止前进一步");
                }
            }
            else if (actionname == "停止自动跑数")
            {
                // A step already sent still finishes and its data is still raised as ccdready;
                // only the follow-up call then sends nothing.
                m_autorundata = false;
                if (logevent != null) logevent(m_equipname + "停止自动跑数");
            }
            else if (actionname == "前进到头")
            {
                // 'd' and 'r' drive the motor to either end. Like the manual step, they set no
                // flag, so their arrival reaches the panel only as motorarrived.
                byte[] bf = new byte[1] { (byte)'d' };
                try
                {
                    m_socketmotor.Send(bf);
                }
                catch
                {
                }
                if (logevent != null) logevent(m_equipname + "电机前进到头");
            }
            else if (actionname == "后退到头")
            {
                byte[] bf = new byte[1] { (byte)'r' };
                try
                {
                    m_socketmotor.Send(bf);
                }
                catch
                {
                }
                if (logevent != null) logevent(m_equipname + "电机后退到头");
            }
            else if (actionname == "设置间距")
            {
                if (logevent != null) logevent(m_equipname + "设置间距" + actionparameter);
                try
                {
                    // The file is read again and only interval is replaced, stored as a string
                    // with three decimals; for example, 2.5 becomes "2.500", which double.Parse
                    // reads back at the next start. A bad number throws before the file is
                    // touched.
                    m_interval = double.Parse(actionparameter);
                    JObject jol = null;
                    using (JsonTextReader jtr = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jol = (JObject)JToken.ReadFrom(jtr);
                    }
                    if (jol != null)
                    {
                        jol["interval"] = m_interval.ToString("f3");
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        {
                            using (JsonTextWriter jw = new JsonTextWriter(sw))
                            {
                                jw.Formatting = Formatting.Indented;
                                jol.WriteTo(jw);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (logevent != null) logevent(e.Message.ToString());
                }
            }
            else if (actionname == "显示消息")
            {
                if (logevent != null) logevent(m_equipname + actionparameter);
            }
            return true;
        }
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }
        public Window controlpanel()
        {
            return new equip_daltetra_2918singlerundata_controlpanel(this);
        }
        public List<string> inputs()
        {
            List<string> il = new List<string>();
            return il;
        }
        public List<string> outputs()
        {
            List<string> ol = new List<string>();
            return ol;
        }
        public void input(string inputname, int category, object value)
        {
        }
        public string state()
        {
            // The same text is returned whatever the threads are doing.
            return "正常";
        }
        public void release()
        {
            // Goes through 停止, so it only signals the threads and does not wait for them; the next
            // 启动 joins them.
            action("停止", "");
        }
        /// <summary>
        /// Motor worker: connects, then every 10 ms checks for bytes from the motor and turns each
        /// 'U' into a motorarrived notice.
        /// </summary>
        private void querymotor()
        {
            byte[] recvData = new byte[1024];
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
                    // A 5 microsecond poll keeps the loop from blocking in Receive, so it sees
                    // m_exitthread within about 10 ms. If the motor closes the connection, Poll
                    // reports readable, Receive returns 0, and the loop simply goes round.
                    if (m_socketmotor.Poll(5, SelectMode.SelectRead))
                    {
                        int length = 0;
                        length = m_socketmotor.Receive(recvData, 0, 1024, SocketFlags.None);
                        for (int i = 0; i < length; i++)
                        {
                            // Every 'U' in a read counts. If one read holds two, the second finds
                            // m_motormove1step already cleared and only notifies the panel.
                            if (recvData[i] == 'U')
                            {
                                //该处可以请求CCD数据
                                if (controlpanelevent != null) controlpanelevent("motorarrived", "");
                                //这里把标志位设置好
                                //只有自动跑数和单步走数的时候才去请求CCD数据
                                if (m_motormove1step == true)
                                {
                                    m_queryccd = true;
                                    m_motormove1step = false;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                Thread.Sleep(10);
            }
            // Shutdown can throw if the peer has already dropped; that is ignored so Close still
            // runs.
            try { m_socketmotor.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_socketmotor.Close();
            m_socketmotor = null;
        }
        /// <summary>
        /// Sends a two-byte command, then, 300 ms later, the same address with command 0x8. Send
        /// failures are ignored, and the caller's next pass sends again.
        /// </summary>
        private void sendcommandtowave(byte address, byte command)
        {
            byte[] bf = new byte[2] { address, command };
            try
            {
                m_socketwave.Send(bf);
                bf[1] = 0x8;
                Thread.Sleep(300);
                m_socketwave.Send(bf);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Wave worker: alternates between the left and right edge. Each pass asks for the current
        /// channel's waveform and collects the reply until a whole 10880-byte frame can be cut out.
        /// A pass sleeps about 900 ms in all, so a stop is noticed within roughly that time.
        /// </summary>
        private void querywave()
        {
            m_socketwave = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint point = new IPEndPoint(IPAddress.Parse(m_ipwave), m_portwave);
            try
            {
                m_socketwave.Connect(point);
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
                    // The direction changes only when a frame is found, so a side that never
                    // yields a frame keeps being asked.
                    if (m_currentdirection == 1)
                    {
                        Thread.Sleep(300);
                        sendcommandtowave((byte)(0x80 + m_channel1), 0x0a);
                        Thread.Sleep(300);
                        if (m_socketwave.Poll(5, SelectMode.SelectRead))
                        {
                            // Bytes accumulate across polls at offset m_len1 until more than one
                            // frame's worth (10880) has arrived. Each receive asks for up to 10880
                            // bytes, and more than 21760 without a frame is dropped, so the buffer
                            // of 32640 always has room.
                            m_len1 += m_socketwave.Receive(m_buffer1, m_len1, 10880, SocketFlags.None);
                            // Scanning starts only once more than one frame's worth is held, since
                            // a frame needs 10880 bytes after its marker.
                            if (m_len1 > 10880)
                            {
                                for (int i = 0; i < m_len1; i++)
                                {
                                    // A frame follows 0xff 0xff and a third byte below 0xff, and
                                    // needs at least 10880 bytes from i+1 on; for example, with
                                    // m_len1 = 11000 only markers at i ≤ 119 qualify. The copy
                                    // starts at i+1, so the frame's first byte is the second 0xff.
                                    if (m_buffer1[i] == 0xff && m_buffer1[i + 1] == 0xff && m_buffer1[i + 2] < 0xff && (m_len1 - i) > 10880)
                                    {
                                        Array.Copy(m_buffer1, i + 1, m_frame1, 0, 10880);
                                        if (controlpanelevent != null) controlpanelevent("wavechange1", "");
                                        // Resetting the count also ends the scan, since i is no
                                        // longer below m_len1, and drops any bytes after the
                                        // frame.
                                        m_len1 = 0;
                                        m_currentdirection = 2;
                                    }
                                }
                                // No whole frame in more than two frames' worth: start afresh, so
                                // the next read still fits the buffer.
                                if (m_len1 > 21760) m_len1 = 0;
                            }
                        }
                    }
                    else if (m_currentdirection == 2)
                    {
                        // Mirrors the left-edge branch with m_channel2, m_buffer2 and m_frame2,
                        // then hands back to the left edge.
                        Thread.Sleep(300);
                        sendcommandtowave((byte)(0x80 + m_channel2), 0x0a);
                        Thread.Sleep(300);
                        if (m_socketwave.Poll(5, SelectMode.SelectRead))
                        {
                            m_len2 += m_socketwave.Receive(m_buffer2, m_len2, 10880, SocketFlags.None);
                            if (m_len2 > 10880)
                            {
                                for (int i = 0; i < m_len2; i++)
                                {
                                    if (m_buffer2[i] == 0xff && m_buffer2[i + 1] == 0xff && m_buffer2[i + 2] < 0xff && (m_len2 - i) > 10880)
                                    {
                                        Array.Copy(m_buffer2, i + 1, m_frame2, 0, 10880);
                                        if (controlpanelevent != null) controlpanelevent("wavechange2", "");
                                        m_len2 = 0;
                                        m_currentdirection = 1;
                                    }
                                }
                                if (m_len2 > 21760) m_len2 = 0;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            try { m_socketwave.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_socketwave.Close();
            m_socketwave = null;
        }
        /// <summary>
        /// CCD worker: connects to the left and then the right data link, and every 10 ms reads at
        /// most one record from each. When both sides yield a record in the same pass, it sends
        /// both edge values to the panel. If a step from the automatic loop has arrived, it also
        /// hands them on as ccdready and asks for the next step.
        /// </summary>
        private void queryccd()
        {
            m_socketleftccd = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint pointleft = new IPEndPoint(IPAddress.Parse(m_ipleftccd), m_portleftccd);
            try
            {
                m_socketleftccd.Connect(pointleft);
            }
            catch
            {
                // If either connection fails the thread ends without closing its sockets, and the
                // bench stops with it.
                m_exitthread = true;
                return;
            }

            m_socketrightccd = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint pointright = new IPEndPoint(IPAddress.Parse(m_iprightccd), m_portrightccd);
            try
            {
                m_socketrightccd.Connect(pointright);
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
                    byte high1 = 0;
                    byte low1 = 0;
                    byte high2 = 0;
                    byte low2 = 0;
                    int data1 = 0;
                    int data2 = 0;
                    // Gets the left record's 8 bytes first and then the right's, so a pass that
                    // reads both edges leaves 16 bytes in order.
                    List<byte> realbyte = new List<byte>();
                    bool isok1 = false;
                    bool isok2 = false;
                    if (m_socketleftccd.Poll(5, SelectMode.SelectRead))
                    {
                        byte[] data = new byte[4096];
                        // Only the first record that starts with 0xff and has all 8 bytes inside
                        // this read is used; the rest of the read is dropped.
                        int len = m_socketleftccd.Receive(data);
                        for (int i = 0; i < len; i++)
                        {
                            if (data[i] == 0xff && i + 7 < len)
                            {
                                for (int j = 0; j < 8; j++) realbyte.Add(data[i + j]);
                                high1 = (byte)(data[i + 1] & 0x7f);
                                low1 = (byte)(data[i + 2] & 0x7f);
                                // Each edge value is made of two 7-bit halves, giving 0 to 16383.
                                // For example, bytes 0x83 and 0x05 become 3 * 128 + 5 = 389.
                                data1 = high1 * 128 + low1;
                                isok1 = true;
                                break;
                            }
                        }
                    }
                    if (m_socketrightccd.Poll(5, SelectMode.SelectRead))
                    {
                        byte[] data = new byte[4096];
                        int len = m_socketrightccd.Receive(data);
                        for (int i = 0; i < len; i++)
                        {
                            if (data[i] == 0xff && i + 7 < len)
                            {
                                for (int j = 0; j < 8; j++) realbyte.Add(data[i + j]);
                                high2 = (byte)(data[i + 1] & 0x7f);
                                low2 = (byte)(data[i + 2] & 0x7f);
                                data2 = high2 * 128 + low2;
                                isok2 = true;
                                break;
                            }
                        }
                    }
                    // Values are local to the pass, so a side read without the other in the same
                    // pass is dropped, and the bench waits for a new pair.
                    if (isok1 == true && isok2 == true)
                    {
                        //通知显示更新数值
                        Dictionary<int, int> pields = new Dictionary<int, int>();
                        pields.Add(1, data1);
                        pields.Add(2, data2);
                        if (controlpanelevent != null) controlpanelevent("ccdrealdata", pields);
                        //通知算法,仅单步
                        if (m_queryccd == true)
                        {
                            //通知算法,包含真实数据和两个沿
                            Dictionary<string, object> di = new Dictionary<string, object>();
                            di.Add("realbyte", realbyte);
                            di.Add("edge1", data1);
                            di.Add("edge2", data2);
                            if (controlpanelevent != null) controlpanelevent("ccdready", di);
                            // Cleared before the next step is asked for, so the same position is
                            // not handed over twice; the next 'U' from the loop sets it again. The
                            // call below runs on this thread, so the next 'q' is sent from here.
                            m_queryccd = false;
                            this.action("自动前进一步", "");
                        }
                    }
                }
                catch
                {
                }
                Thread.Sleep(10);
            }
            // The two sockets are closed in turn; a failing Shutdown on the left one does not keep
            // the right one open.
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
