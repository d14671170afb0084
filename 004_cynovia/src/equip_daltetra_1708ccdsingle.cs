/*
 * Reads two edge sensors over separate TCP links, turns each raw count into a per-side position
 * through calibration tables, and publishes the sum plus an offset as one measurement. Opening
 * reads the JSON configuration named after the equipment, connects the left socket and then the
 * right, starts one receive thread per side, and starts a dispatcher timer on the application's
 * dispatcher. Each receive thread parses frames into its own history list of up to 4000 values.
 * Each timer tick reads both lists and raises data events. Closing stops the timer and sets the
 * flag that ends both threads, and each thread then closes its own socket. The calibration actions
 * change the offset and write it back to the configuration file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using cynovia;

namespace cynovia
{
    /// <summary>
    /// Driver for the left/right edge sensors. m_exitthread doubles as the open/closed flag: false
    /// means open; a fresh instance is closed.
    /// </summary>
    public class equip_daltetra_1708ccdsingle : equip_interface
    {
        /// <summary>
        /// Also builds the configuration file name, m_equipname + "_configuration.json", and the
        /// log text and thread names, so it must be set before any action, configuration update or
        /// configuration page.
        /// </summary>
        private string m_equipname = null;		  //设备名字
        /// <summary>
        /// Both receive threads read this on every loop, and setting it to true is the only thing
        /// that ends them.
        /// </summary>
        private bool m_exitthread = true;
        private Socket m_tcpclientleft = null;    //左测量用的通讯socket
        private Thread m_threadreceiveleft = null;    //左测量用的消息线程
        /// <summary>
        /// Left calibration thresholds, one integer per file line. The segment search in
        /// tackledataleft matches counts in (m_mainleft[j+1], m_mainleft[j]], so it only finds
        /// segments when the values fall from line to line.
        /// </summary>
        private List<int> m_mainleft = new List<int>();
        /// <summary>
        /// Left scale factors, where entry j multiplies how far a count lies below m_mainleft[j].
        /// It must hold at least m_numberleft - 1 entries.
        /// </summary>
        private List<double> m_slaveleft = new List<double>();
        /// <summary>
        /// Number of lines read into m_mainleft, so the search covers m_numberleft - 1 segments,
        /// and none when fewer than two lines were read.
        /// </summary>
        private int m_numberleft = 0;
        /// <summary>
        /// Left results, written by the left receive thread and read by the timer, with the oldest
        /// entry dropped once there are more than 4000.
        /// </summary>
        private List<double> m_leftvalue = new List<double>();
        private Socket m_tcpclientright = null;   //右测量用的通讯socket
        private Thread m_threadreceiveright = null;   //右测量用的消息线程
        /// <summary>
        /// Right-side counterparts of the tables, count and history above, filled by readcofficient
        /// and used by tackledataright the same way.
        /// </summary>
        private List<int> m_mainright = new List<int>();
        private List<double> m_slaveright = new List<double>();
        private int m_numberright = 0;
        private List<double> m_rightvalue = new List<double>();
        
        /// <summary>
        /// Tick period of m_timer. This default holds until a configuration is loaded.
        /// </summary>
        private int m_interval = 500;   //采样间隔，单位为ms
        /// <summary>
        /// Added to left + right only when both sides read above zero. Calibration changes it, and
        /// it is stored under the "modify" key.
        /// </summary>
        private double m_modifyvalue = 0;   //偏移值
        /// <summary>
        /// Last total set by m_timer_Tick, or 0 when either side had no reading. Calibration
        /// measures against this value.
        /// </summary>
        private double m_currentvalue = 0;
        
        /// <summary>
        /// Runs m_timer_Tick on the application dispatcher, so totals are computed and published
        /// there and not on the receive threads. It is created on open and dropped on close.
        /// </summary>
        private DispatcherTimer	m_timer = null;	
        
        //状态改变时触发的事件
        public event definedelegate.logdelegate logevent;
        /// <summary>
        /// Raised on each tick for each output, with the equipment name, the output name, the
        /// constant 4 and the value.
        /// </summary>
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;

        //设置设备名称
	    public void setequipname(string equipname)
	    {
		    m_equipname=equipname;
	    }
        //获取动作
        public List<string> actions()
        {
            // These four strings are the exact names that action() compares against.
            List<string> actionlist = new List<string>();
            actionlist.Add("通讯打开");
            actionlist.Add("通讯关闭");
            actionlist.Add("校准到");
            actionlist.Add("清除校准");
            return actionlist;
        }
        //判断动作是否有参数
        public bool actionhasparameter(string actionname)
        {
            // Only the calibrate-to action takes a parameter, which is the target total as text.
            if (actionname == "校准到")
                return true;
            else
                return false;
        }
        //执行动作参数页面
        public Window actionparameterpage(string actionname)
        {
            if (actionname == "校准到")
                return new equip_daltetra_1708ccdsingle_modifyto();
            else
                return null;
        }
        //配置页面
        public Window configurationpage()
        {
            return new equip_daltetra_1708ccdsingle_configuration(m_equipname);
        }
        //更新配置
        public void updateconfiguration()
        {
	        // Reloads the tables, interval and offset from the configuration file and restarts the
	        // timer at the new interval. Any error, such as a missing file or key, is only logged.
	        try
	        {
                JObject configurationdata = null;
                //首先读配置信息
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    configurationdata = (JObject)JToken.ReadFrom(reader);
                //如果设置有效，检查通讯状态
                if (configurationdata != null)
                {
                    // Settings apply only while the left socket exists, that is, from a successful
                    // open until the left thread closes and clears it after a close.
                    if (m_tcpclientleft != null)
                    {
                        readcofficient(configurationdata["mainleft"].ToString(), configurationdata["slaveleft"].ToString(), configurationdata["mainright"].ToString(), configurationdata["slaveright"].ToString());
                        m_interval = int.Parse(configurationdata["interval"].ToString());
                        m_modifyvalue = double.Parse(configurationdata["modify"].ToString());
                        if (logevent != null)
                            logevent(m_equipname + "更新配置");
                        //设置定时器
                        m_timer.Tick -= new EventHandler(m_timer_Tick);
                        m_timer.Stop();
                        m_timer = null;
                        // A new timer replaces the old one so that the new interval takes effect,
                        // and the old one was unhooked and stopped above so it raises no more
                        // ticks.
                        m_timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);
                        m_timer.Interval = TimeSpan.FromMilliseconds(m_interval);
                        m_timer.Tick += new EventHandler(m_timer_Tick);
                        m_timer.Start();
                    }
                }
	        }
            catch (Exception ex)
            {
	            //记录到日志中
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }
        //执行动作
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "通讯打开")
            {
                // Opening is refused with false while the flag says the link is already open.
                if (m_exitthread == false)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法打开通讯,因为已经打开");
                    return false;
                }
                // Receive threads still leaving after a close end first, so they close their own
                // sockets and not the new ones.
                if (m_threadreceiveleft != null) m_threadreceiveleft.Join();
                if (m_threadreceiveright != null) m_threadreceiveright.Join();
                try
                {
                    JObject configurationdata = null;
                    //首先读配置信息
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                        configurationdata = (JObject)JToken.ReadFrom(reader);

                    if (configurationdata != null)
                    {
                        //打开通讯线路
                        //左通讯线路
                        m_tcpclientleft = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        // Address and port come from the ipleft and portleft keys. A malformed
                        // value or a failed Connect throws into the catch below.
                        IPEndPoint serveripleft = new IPEndPoint(IPAddress.Parse(configurationdata["ipleft"].ToString()), int.Parse(configurationdata["portleft"].ToString()));
                        m_tcpclientleft.Connect(serveripleft);
                        //打开通讯正常，则开启一个新线程，用于接收数据
                        m_exitthread = false;
                        // The flag is cleared after the left connect succeeds and before the
                        // thread starts, so the thread's loop runs, and state() reports open from
                        // here on.
                        m_threadreceiveleft = new Thread(receivingdataleft);
                        m_threadreceiveleft.Name = m_equipname + "单沿左CCD内部接收线程";
                        m_threadreceiveleft.Start();
                        //右通讯线路
                        m_tcpclientright = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        IPEndPoint serveripright = new IPEndPoint(IPAddress.Parse(configurationdata["ipright"].ToString()), int.Parse(configurationdata["portright"].ToString()));
                        m_tcpclientright.Connect(serveripright);
                        // The right thread shares the same flag, so a single close stops both
                        // threads.
                        m_threadreceiveright = new Thread(receivingdataright);
                        m_threadreceiveright.Name = m_equipname + "单沿右CCD内部接收线程";
                        m_threadreceiveright.Start();
                        //其它初始化

                        readcofficient(configurationdata["mainleft"].ToString(), configurationdata["slaveleft"].ToString(), configurationdata["mainright"].ToString(), configurationdata["slaveright"].ToString());
                        // Tables are loaded after both threads are running. Frames that arrive
                        // earlier use the tables still held from before, and on a first open there
                        // are none, so those results are 0.
                        m_interval = int.Parse(configurationdata["interval"].ToString());
                        m_modifyvalue = double.Parse(configurationdata["modify"].ToString());
                        if (logevent != null)
                            logevent(m_equipname + "打开通讯端口:" + configurationdata["ipleft"].ToString() + ":" + configurationdata["portleft"].ToString() + ";" + configurationdata["ipright"].ToString() + ":" + configurationdata["portright"].ToString());
                        //开启定时器
                        m_timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);
                        // The timer starts last, so its first tick comes one interval after both
                        // links are up.
                        m_timer.Interval = TimeSpan.FromMilliseconds(m_interval);
                        m_timer.Tick += new EventHandler(m_timer_Tick);
                        m_timer.Start();
                        if (stateevent != null)
                            stateevent(m_equipname, state());
                    }
                }
                catch (Exception ex)
                {
                    // On failure the state event still fires with whatever the flag now says, and
                    // the exception message is logged.
                    if (stateevent != null)
                        stateevent(m_equipname, state());
                    //记录到日志中
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "通讯关闭")
            {
                // Closing is refused with false while the flag already says closed.
                if (m_exitthread == true)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法关闭通讯,因为已经处于关闭状态");
                    return false;
                }
                //关定时器
                if (m_timer != null)
                {
                    // Unhooking, stopping and dropping the timer ends the publishing of totals at
                    // once.
                    m_timer.Tick -= new EventHandler(m_timer_Tick);
                    m_timer.Stop();
                    m_timer = null;
                }
                // Setting the flag is all that stops the receive threads. Each one ends its loop
                // within about one poll-and-sleep cycle and then closes its own socket, and close
                // does not wait for them.
                m_exitthread = true;
                if (stateevent != null)
                    stateevent(m_equipname, state());
                if (logevent != null)
                    logevent(m_equipname + "关闭通讯端口");
            }
            else if (actionname == "校准到")
            {
                if (logevent != null)
                    logevent(m_equipname + "校准到" + actionparameter);
                try
                {
                    // Shifts the offset so the last published total becomes the given value.
                    // Example: current 100.2, target 100.0 gives delta -0.2 added to
                    // m_modifyvalue. If current was 0 (an edge missing), the whole target is
                    // added.
                    // A total of 0 is no reading; calibrating against it is refused.
                    if (m_currentvalue == 0) throw new Exception(m_equipname + "没有读数,无法校准");
                    // A target that cannot be parsed throws here, before the offset changes, and
                    // is only logged.
                    double deltavalue = double.Parse(actionparameter) - m_currentvalue;
                    m_modifyvalue += deltavalue;
                    JObject configurationdata = null;
                    //首先读配置信息
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                        configurationdata = (JObject)JToken.ReadFrom(reader);

                    // Only the modify key is replaced, and the rest of the configuration is
                    // written back as read, indented, over the file. The stored offset has three
                    // decimals, e.g. -0.2 becomes "-0.200", while the value in memory keeps full
                    // precision.
                    if (configurationdata != null)
                    {
                        //newtonsoft.json.linq中，string类型和int类型不是一个类型，需要进行类型转换，否则在序列化的时候会报错
                        configurationdata["modify"] = m_modifyvalue.ToString("f3");
                        //写入配置信息
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        {
                            using (JsonWriter writer = new JsonTextWriter(sw))
                            {
                                writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                                configurationdata.WriteTo(writer);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    //记录到日志中
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "清除校准")
            {
                if (logevent != null)
                    logevent(m_equipname + "清除校准");
                try
                {
                    // The offset becomes 0 in memory at once, so the next tick publishes an
                    // uncalibrated total, and "0.000" is stored.
                    m_modifyvalue = 0;
                    JObject configurationdata = null;
                    //首先读配置信息
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                        configurationdata = (JObject)JToken.ReadFrom(reader);

                    if (configurationdata != null)
                    {
                        //newtonsoft.json.linq中，string类型和int类型不是一个类型，需要进行类型转换，否则在序列化的时候会报错
                        configurationdata["modify"] = m_modifyvalue.ToString("f3");
                        //写入配置信息
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        {
                            using (JsonWriter writer = new JsonTextWriter(sw))
                            {
                                writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                                configurationdata.WriteTo(writer);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    //记录到日志中
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            // Every branch not refused above ends here, including unknown names and actions whose
            // errors were caught and logged.
            return true;
        }
        //动作是否执行完毕
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            // Each action counts as finished as soon as action() returns.
            return true;
        }
        //控制面板
        public Window controlpanel()
        {
            // Each call creates a new panel window bound to this driver.
            return new equip_daltetra_2918ccdsingle_controlpanel(this);
        }
        //接收数据线程左
        private void receivingdataleft()
        {
            // Each pass polls with a 5 microsecond timeout and then sleeps 10 ms, so the flag is
            // checked about every 10 ms.
            while (!m_exitthread)
            {
                try
                {
                    //查询一次，这样可以不要等待一个周期
                    if (m_tcpclientleft.Poll(5, SelectMode.SelectRead))
                    {
                        // Each read of up to 4096 bytes is parsed on its own by tackledataleft.
                        Byte[] bytes = new Byte[4096];
                        int len = m_tcpclientleft.Receive(bytes);
                        tackledataleft(bytes, len);
                    }
                }
                catch
                {
                }
                // Any receive or parse error is swallowed and the loop goes on, so only the flag
                // ends it.
                Thread.Sleep(10);
            }
            //退出
            // Shutdown fails on a link the sensor has already dropped; the socket is closed anyway.
            try { m_tcpclientleft.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_tcpclientleft.Close();
            // Clearing the field also stops updateconfiguration from applying settings after a
            // close.
            m_tcpclientleft = null;
        }
        //接收数据线程右
        private void receivingdataright()
        {
            // Same loop as the left thread, using the right socket and tackledataright.
            while (!m_exitthread)
            {
                try
                {
                    //查询一次，这样可以不要等待一个周期
                    if (m_tcpclientright.Poll(5, SelectMode.SelectRead))
                    {
                        Byte[] bytes = new Byte[4096];
                        int len = m_tcpclientright.Receive(bytes);
                        tackledataright(bytes, len);
                    }
                }
                catch
                {
                }
                Thread.Sleep(10);
            }
            //退出
            try { m_tcpclientright.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_tcpclientright.Close();
            m_tcpclientright = null;
        }
        //处理数据左
        private void tackledataleft(byte[] bytes, int len)
        {
            // A frame is 6 bytes starting with 0xfa; subtracting 5 keeps a whole frame after i in
            // range, so a frame that ends the buffer is still read.
            len = len - 5;
            for (int i = 0; i < len; i++)
            {
                // Only 0xfa opens a frame, and any other byte is skipped one position at a time.
                if (bytes[i] == 0xfa)
                {
                    // The next two bytes combine as high*128 + low, e.g. 0x02 and 0x10 give 2*128
                    // + 16 = 272.
                    int currentvalue = bytes[i + 1] * 128 + bytes[i + 2];
                    double valueofsingleside = 0;
                    // Takes the first segment j with m_mainleft[j+1] < count <= m_mainleft[j], and
                    // a count outside every segment leaves 0. Example: thresholds 1000, 900, 800,
                    // factors 0.01, 0.01 and count 850 skip j = 0, match j = 1, and give
                    // 0.01*(900-850)+1 = 1.5.
                    for (int j = 0; j < m_numberleft - 1; j++)
                    {
                        if (currentvalue > m_mainleft[j + 1] && currentvalue <= m_mainleft[j])
                        {
                            valueofsingleside = m_slaveleft[j] * (m_mainleft[j] - currentvalue) + j;
                            break;
                        }
                    }
                    // A 0 result is stored as well, so the timer treats a side with no matching
                    // segment as having no reading.
                    m_leftvalue.Add(valueofsingleside);
                    if (m_leftvalue.Count() > 4000)  //最多保留4000个数据
                        m_leftvalue.RemoveAt(0);
                    // Together with the loop's i++, this steps past the frame's remaining five
                    // bytes.
                    i = i + 5;
                }
            }
        }
        //处理数据右
        private void tackledataright(byte[] bytes, int len)
        {
            // Same parsing as tackledataleft, against the right tables and history.
            len = len - 5;
            for (int i = 0; i < len; i++)
            {
                if (bytes[i] == 0xfa)
                {
                    int currentvalue = bytes[i + 1] * 128 + bytes[i + 2];
                    double valueofsingleside = 0;
                    for (int j = 0; j < m_numberright - 1; j++)
                    {
                        if (currentvalue > m_mainright[j + 1] && currentvalue <= m_mainright[j])
                        {
                            valueofsingleside = m_slaveright[j] * (m_mainright[j] - currentvalue) + j;
                            break;
                        }
                    }
                    m_rightvalue.Add(valueofsingleside);
                    if (m_rightvalue.Count() > 4000)  //最多保留4000个数据
                        m_rightvalue.RemoveAt(0);
                    i = i + 5;
                }
            }
        }
        //读取系数
        private void readcofficient(string mainleft, string slaveleft, string mainright, string slaveright)
        {
            // Each argument is a file path taken from the configuration. Each list is cleared just
            // before its file is read, so an error partway through is logged and leaves the
            // earlier lists loaded and the current one partly filled.
            try
            {
                using (StreamReader sr = new StreamReader(mainleft))
                {
                    string strLine = "";
                    m_numberleft = 0;
                    m_mainleft.Clear();
                    // Reads one number per line until Peek reports no more characters, so
                    // m_numberleft counts the lines actually read.
                    while (sr.Peek() > 0)
                    {
                        m_numberleft++;
                        strLine = sr.ReadLine();
                        m_mainleft.Add(int.Parse(strLine));
                    }
                }
                using (StreamReader sr = new StreamReader(slaveleft))
                {
                    string strLine = "";
                    m_slaveleft.Clear();
                    while (sr.Peek() > 0)
                    {
                        strLine = sr.ReadLine();
                        m_slaveleft.Add(double.Parse(strLine));
                    }
                }
                using (StreamReader sr = new StreamReader(mainright))
                {
                    string strLine = "";
                    m_numberright = 0;
                    m_mainright.Clear();
                    while (sr.Peek() > 0)
                    {
                        m_numberright++;
                        strLine = sr.ReadLine();
                        m_mainright.Add(int.Parse(strLine));
                    }
                }
                using (StreamReader sr = new StreamReader(slaveright))
                {
                    string strLine = "";
                    m_slaveright.Clear();
                    while (sr.Peek() > 0)
                    {
                        strLine = sr.ReadLine();
                        m_slaveright.Add(double.Parse(strLine));
                    }
                }
            }
            catch (Exception ex)
            {
                //记录到日志中
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }
        
        //转换数据
        private void m_timer_Tick(object sender, EventArgs e)
        {
            // Each side uses its second-to-last stored value, and a side with fewer than two
            // values counts as 0.
            double left = 0;
            int i = m_leftvalue.Count() - 2;
            if (i >= 0)
                left = m_leftvalue[i];
            double right = 0;
            i = m_rightvalue.Count() - 2;
            if (i >= 0)
                right = m_rightvalue[i];
            // A total forms only when both sides read above zero, e.g. left 0.5, right 1.5 and
            // offset 0.2 give 2.2; otherwise the total is 0.
            if (left > 0 && right > 0)
                m_currentvalue = left + right + m_modifyvalue;
            else
                m_currentvalue = 0;
            //传输出去
            if (dataevent != null)
            {
                // The four outputs, named as in outputs(), are raised on every tick, even when the
                // total is 0.
                dataevent(m_equipname, "通道1左沿", 4, left);
                dataevent(m_equipname, "通道1右沿", 4, right);
                dataevent(m_equipname, "通道1", 4, m_currentvalue);
                dataevent(m_equipname, "通道1间距",4, m_modifyvalue);
            }
        }
        //输入项目
        public List<string> inputs()
        {
            // The driver takes no inputs, and input() ignores whatever it is given.
            List<string> list = new List<string>();
            return list;
        }
        //输出项目
        public List<string> outputs()
        {
            List<string> list = new List<string>();
            list.Add("通道1左沿");
            list.Add("通道1右沿");
            list.Add("通道1");
            list.Add("通道1间距");
            return list;
        }
        //输入数据
        public void input(string inputname, int category, object value)
        {
            
        }
        //状态
        public string state()
        {
            // The open state comes from the thread flag alone, not from the sockets.
            if (m_exitthread == false)
                return "打开";
            else
                return "关闭";
        }
        //释放资源
        public void release()
        {
            // Closes through the normal close action, so on a driver that is already closed it
            // only logs the refusal.
            action("通讯关闭", "");
        }
    }
}
