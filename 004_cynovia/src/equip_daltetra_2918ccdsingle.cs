/*
 * Drives a pair of edge-measuring CCD sensors, left and right, each reached over its own TCP
 * connection. The address, coefficient-table files, tick interval and correction for each come
 * from the JSON file named after the equipment. Opening communication connects both sockets and
 * starts one receive thread per side; each thread turns incoming 8-byte records into distances
 * through a piecewise table and appends them to a list capped at 4000 entries. A DispatcherTimer
 * on the application dispatcher then sums the latest left and right readings with the correction
 * and raises them as four outputs. The shared flag m_exitthread tells both threads to stop and
 * also drives state(), while calibration changes the correction and writes it back to the
 * configuration file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Windows.Threading;

namespace cynovia
{
    public class equip_daltetra_2918ccdsingle: equip_interface
    {
        /// <summary>
        /// Prefix of the configuration file name "&lt;name&gt;_configuration.json" and of every
        /// log, state and data message, so setequipname has to run before any action that reads
        /// that file.
        /// </summary>
        private string m_equipname = null;

        //通讯
        private bool m_exitthread = true;
        //左边
        private Socket m_tcpclientleft = null;
        /// <summary>
        /// Started by the open action and ended by the close action through m_exitthread; the next
        /// open joins it before creating new sockets.
        /// </summary>
        private Thread m_threadreceiveleft = null;
        /// <summary>
        /// Breakpoints of the left table, one integer per line of the file named by the mainleft
        /// key; tackledataleft expects them in descending order.
        /// </summary>
        List<int> m_mainleft = new List<int>();
        /// <summary>
        /// Per-segment slopes of the left table: entry j applies between m_mainleft[j] and
        /// m_mainleft[j+1].
        /// </summary>
        List<double> m_slaveleft = new List<double>();
        /// <summary>
        /// Number of lines read into m_mainleft, counted by readcofficient; the lookup walks
        /// m_numberleft - 1 segments.
        /// </summary>
        int m_numberleft = 0;
        /// <summary>
        /// Distances converted by the left receive thread, oldest first, never more than 4000;
        /// m_timer_Tick reads them on the dispatcher thread.
        /// </summary>
        List<double> m_leftvalue = new List<double>();
        //右边
        private Socket m_tcpclientright = null;
        private Thread m_threadreceiveright = null;
        /// <summary>
        /// The right-side fields play the same roles as the left ones, filled from the mainright
        /// and slaveright files and read by the right receive thread.
        /// </summary>
        List<int> m_mainright = new List<int>();
        List<double> m_slaveright = new List<double>();
        int m_numberright = 0;
        List<double> m_rightvalue = new List<double>();

        /// <summary>
        /// Timer period in milliseconds; the 500 holds only until the interval key is read on open.
        /// </summary>
        private int m_interval = 500;
        //修正值
        private double m_modifyvalue = 0;
        //当前值
        private double m_currentvalue = 0;
        //计时器
        private DispatcherTimer m_timer = null;

        //设置名称
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }

        //定义事件
        public event definedelegate.logdelegate logevent;
        /// <summary>
        /// Raised once per output name on every timer tick, carrying the equipment name and the
        /// value.
        /// </summary>
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;

        //读取动作
        public List<string> actions()
        {
            // These four names are the only ones action() reacts to; any other name falls through
            // and returns true.
            return new List<string> { "通讯打开", "通讯关闭", "校准到", "清除校准" };
        }

        //判断动作有参数
        public bool actionhasparameter(string actionname)
        {
            // Only calibration takes a value: the reference that the current total is moved to.
            if(actionname == "校准到")
                return true;

            return false;
        }

        //读参数页面
        public Window actionparameterpage(string actionname)
        {
            if (actionname == "校准到")
                return new equip_daltetra_2918ccdsingle_modifyto();

            return null;
        }

        //设置页
        public Window configurationpage()
        {
            return new equip_daltetra_2918ccdsingle_configuration(m_equipname);
        }

        //更新配置
        public void updateconfiguration()
        {
            // Applies a changed configuration without reconnecting: addresses and ports are not
            // reread, only the tables, interval and correction.
            try
            {
                //从json文件中读取配置
                JObject jo = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    jo = (JObject)JToken.ReadFrom(reader);
                }

                if (jo != null)
                {
                    // A non-null left socket stands for open communication; while closed nothing
                    // is applied, and the next open reads the same keys anyway.
                    if (m_tcpclientleft != null)
                    {
                        readcofficient(jo["mainleft"].ToString(), jo["slaveleft"].ToString(),
                            jo["mainright"].ToString(), jo["slaveright"].ToString());
                        m_interval = int.Parse(jo["interval"].ToString());
                        m_modifyvalue = double.Parse(jo["modify"].ToString());

                        if (logevent != null)
                            logevent(m_equipname + "更新配置");

                        // Detaching the handler and stopping the old timer keeps it from calling
                        // m_timer_Tick alongside the new one started below.
                        m_timer.Tick -= m_timer_Tick;
                        m_timer.Stop();
                        m_timer = null;

                        //定时器
                        m_timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);
                        m_timer.Interval = TimeSpan.FromMilliseconds(m_interval);
                        m_timer.Tick += m_timer_Tick;
                        m_timer.Start();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A missing file, missing key or unparsable number ends the update at that step;
                // values assigned before it stay in effect.
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }

        //执行动作
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "通讯打开")
            {
                //判断线程是否关闭
                if (!m_exitthread)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法打开通讯,因为已经打开");
                    return false;
                }
                // Receive threads still leaving after a close end first, so they close their own
                // sockets and not the new ones.
                if (m_threadreceiveleft != null) m_threadreceiveleft.Join();
                if (m_threadreceiveright != null) m_threadreceiveright.Join();

                //事件
                try
                {
                    //从json文件中读取配置
                    JObject jo = null;
                    // Both connections, the coefficient files, the interval and the correction
                    // come from this single read of the configuration.
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jo = (JObject)JToken.ReadFrom(reader);
                    }

                    if (jo != null)
                    {
                        //左通道
                        {
                            //建立客户端连接
                            m_tcpclientleft = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            // Connect blocks the caller until the left sensor answers or fails; a
                            // failure jumps to the catch with no thread started.
                            EndPoint point = new IPEndPoint(IPAddress.Parse(jo["ipleft"].ToString()),
                                int.Parse(jo["portleft"].ToString()));
                            m_tcpclientleft.Connect(point);

                            //开启线程
                            m_exitthread = false;
                            // The flag is cleared before this thread starts so its loop runs; the
                            // right thread started below relies on the same flag.
                            m_threadreceiveleft = new Thread(receivingdataleft);
                            m_threadreceiveleft.Name = m_equipname + "单沿左CCD内部接收线程";
                            m_threadreceiveleft.Start();
                        }

                        //右沿
                        {
                            //建立客户端连接
                            m_tcpclientright = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            EndPoint point = new IPEndPoint(IPAddress.Parse(jo["ipright"].ToString()),
                                int.Parse(jo["portright"].ToString()));
                            m_tcpclientright.Connect(point);

                            //开启线程
                            m_threadreceiveright = new Thread(receivingdataright);
                            m_threadreceiveright.Name = m_equipname + "单沿右CCD内部接收线程";
                            m_threadreceiveright.Start();
                        }

                        // The tables load after both threads are running, so on a first open
                        // records arriving before this call convert to 0 because the tables are
                        // still empty.
                        readcofficient(jo["mainleft"].ToString(), jo["slaveleft"].ToString(),
                            jo["mainright"].ToString(), jo["slaveright"].ToString());
                        m_interval = int.Parse(jo["interval"].ToString());
                        m_modifyvalue = double.Parse(jo["modify"].ToString());

                        //刷新状态
                        if (stateevent != null)
                            stateevent(m_equipname, state());

                        //输出日志
                        if (logevent != null)
                        {
                            logevent(m_equipname + "打开通讯端口:"
                                + jo["ipleft"].ToString()
                                + ":" + jo["portleft"].ToString()
                                + ";" + jo["ipright"].ToString()
                                + ":" + jo["portright"].ToString());
                        }

                        //定时器
                        m_timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);
                        // Ticks run on the application's dispatcher thread, so dataevent handlers
                        // are called on that thread.
                        m_timer.Interval = TimeSpan.FromMilliseconds(m_interval);
                        m_timer.Tick += m_timer_Tick;
                        m_timer.Start();
                    }
                }
                catch (Exception ex)
                {
                    //刷新状态
                    if (stateevent != null)
                        stateevent(m_equipname, state());

                    //输出日志
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "通讯关闭")
            {
                //判断线程是否打开
                if (m_exitthread)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法关闭通讯,因为已经处于关闭状态");
                    return false;
                }

                // Only the timer is stopped on the caller's thread; each receive thread shuts down
                // and closes its own socket once it sees the flag.
                if(m_timer != null)
                {
                    m_timer.Tick -= m_timer_Tick;
                    m_timer.Stop();
                    m_timer = null;
                }

                //线程准备关闭
                m_exitthread = true;

                //刷新状态
                if (stateevent != null)
                    stateevent(m_equipname, state());

                //输出日志
                if (logevent != null)
                    logevent(m_equipname + "关闭通讯端口");
            }
            else if (actionname == "校准到")
            {
                if (logevent != null)
                    logevent(m_equipname + "校准到" + actionparameter);

                try
                {
                    // The correction moves by the gap between the reference and the last reported
                    // total. For example, with a total of 10.050, a correction of 0.100 and a
                    // reference of 10.000, the correction becomes 0.050. The new total shows at
                    // the next timer tick.
                    // A total of 0 is no reading; calibrating against it is refused.
                    if (m_currentvalue == 0) throw new Exception(m_equipname + "没有读数,无法校准");
                    double diff = double.Parse(actionparameter) - (m_currentvalue);
                    m_modifyvalue = m_modifyvalue + diff;

                    //修改并存储配置文件
                    JObject jo = null;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jo = (JObject)JToken.ReadFrom(reader);
                    }
                    if (jo != null)
                    {
                        // Stored with three decimals, which is what open and updateconfiguration
                        // read back; the in-memory correction keeps full precision until then.
                        jo["modify"] = m_modifyvalue.ToString("f3");
                        // The whole configuration object is written back, so every other key keeps
                        // the value just read.
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        using (JsonWriter writer = new JsonTextWriter(sw))
                        {
                            writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                            jo.WriteTo(writer);
                        }
                    }
                }
                catch (Exception ex)
                {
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
                    // The reset shows at the next tick, which then adds nothing to the sum of the
                    // two sides.
                    m_modifyvalue = 0;

                    //修改并存储配置文件
                    JObject jo = null;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jo = (JObject)JToken.ReadFrom(reader);
                    }
                    if (jo != null)
                    {
                        jo["modify"] = m_modifyvalue.ToString("f3");
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        using (JsonWriter writer = new JsonTextWriter(sw))
                        {
                            writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                            jo.WriteTo(writer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                }
            }

            // Failures inside the try blocks also end here with true; only the two state checks
            // above return false.
            return true;
        }

        //判断动作执行完成
        //如果没有outputs则一定要在action里面制定判定依据,并在这个函数里面进行判定
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }

        //控制面板
        public Window controlpanel()
        {
            return new equip_daltetra_2918ccdsingle_controlpanel(this);
        }

        //左沿内部接收线程
        private void receivingdataleft()
        {
            // Runs until m_exitthread is set: each pass polls for 5 microseconds, reads whatever
            // is waiting, and sleeps 10 ms; any exception in a pass is ignored and polling goes
            // on.
            while (!m_exitthread)
            {
                try
                {
                    // Poll also reports readable when the sensor has closed the link; Receive then
                    // returns 0, and tackledataleft gets a negative length and converts nothing.
                    Boolean streaming = m_tcpclientleft.Poll(5, SelectMode.SelectRead);
                    if (streaming)
                    {
                        // At most 4096 bytes are taken per read; anything beyond that waits for
                        // the next pass.
                        byte[] bytes = new byte[4096];
                        int len = m_tcpclientleft.Receive(bytes);
                        tackledataleft(bytes, len);
                    }
                }
                catch (Exception)
                {

                }

                //延时
                Thread.Sleep(10);
            }

            //关闭连接
            // Shutdown fails on a link the sensor has already dropped; the socket is closed anyway.
            try { m_tcpclientleft.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            // Setting the field to null is what updateconfiguration reads as communication being
            // closed.
            m_tcpclientleft.Close();
            m_tcpclientleft = null;
        }

        //右沿内部接收线程
        private void receivingdataright()
        {
            // Same polling loop as the left side, on the right socket and with the right
            // conversion.
            while (!m_exitthread)
            {
                try
                {
                    Boolean streaming = m_tcpclientright.Poll(5, SelectMode.SelectRead);
                    if (streaming)
                    {
                        byte[] bytes = new byte[4096];
                        int len = m_tcpclientright.Receive(bytes);
                        tackledataright(bytes, len);
                    }
                }
                catch (Exception)
                {

                }

                //延时
                Thread.Sleep(10);
            }

            //关闭连接
            try { m_tcpclientright.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_tcpclientright.Close();
            m_tcpclientright = null;
        }


        //处理左沿数据
        private void tackledataleft(byte[] bytes, int len)
        {
            // Each record is 8 bytes starting with 0xFF, so stopping 7 short of the end keeps a
            // whole record after i inside the received bytes. A record cut off at the end of one
            // Receive is dropped, and its remainder is not joined to the next packet.
            len = len - 7;
            for (int i = 0; i < len; i++)
            {
                // Bytes that are not 0xFF are skipped one at a time until a record start is found;
                // after a record, i moves on by 8.
                if (bytes[i] == 0xFF)
                {
                    //处理数据
                    int value = bytes[i + 1] * 128 + bytes[i + 2];
                    // Stays 0 when the value lies above the first breakpoint, at or below the last
                    // one, or when the table has fewer than two entries; m_timer_Tick treats 0 as
                    // no reading.
                    double diameter = 0;
                    // The slope list needs at least m_numberleft - 1 entries for every segment to
                    // be usable.
                    for (int j = 0; j < m_numberleft - 1; j++)
                    {
                        // Example: bytes 0xFF, 0x05, 0x3C give value 5*128 + 60 = 700; with
                        // breakpoints [1000, 800, 600] and slopes [0.005, 0.005], 700 falls in
                        // segment j=1 (600 < 700 <= 800), giving 0.005*(800-700) + 1 = 1.5.
                        if (value > (m_mainleft[j + 1]) && value <= (m_mainleft[j]))
                        {
                            diameter = m_slaveleft[j] * (m_mainleft[j] - value) + j;
                            break;
                        }
                    }

                    //加入数据集
                    m_leftvalue.Add(diameter);

                    //四千个数据超量,删除第一个数据
                    if (m_leftvalue.Count() > 4000)
                        m_leftvalue.RemoveAt(0);

                    //跳转到下一个数值
                    i = i + 7;
                }
            }
        }

        //处理右沿数据
        private void tackledataright(byte[] bytes, int len)
        {
            // Same 8-byte record parsing as the left side, converted through the right tables and
            // appended to m_rightvalue.
            len = len - 7;
            for (int i = 0; i < len; i++)
            {
                if (bytes[i] == 0xFF)
                {
                    //处理数据
                    int value = bytes[i + 1] * 128 + bytes[i + 2];
                    double diameter = 0;
                    for (int j = 0; j < m_numberright - 1; j++)
                    {
                        if (value > (m_mainright[j + 1]) && value <= (m_mainright[j]))
                        {
                            diameter = m_slaveright[j] * (m_mainright[j] - value) + j;
                            break;
                        }
                    }

                    //加入数据集
                    m_rightvalue.Add(diameter);

                    //四千个数据超量,删除第一个数据
                    if (m_rightvalue.Count() > 4000)
                        m_rightvalue.RemoveAt(0);

                    //跳转到下一个数值
                    i = i + 7;
                }
            }
        }

        //从文件中读系数
        private void readcofficient(string mainleft, string slaveleft,
            string mainright, string slaveright)
        {
            // Each file holds one number per line and the four are read in a fixed order; a line
            // that fails to parse throws to the catch, so tables already read keep their new
            // contents, the table being read keeps what was parsed before the bad line, and later
            // tables keep their old contents.
            try
            {
                using (StreamReader read = new StreamReader(mainleft))
                {
                    string line;

                    m_numberleft = 0;
                    m_mainleft.Clear();
                    // Peek returns -1 at end of file, which ends the loop.
                    while (read.Peek() > 0)
                    {
                        m_numberleft++;
                        line = read.ReadLine();
                        m_mainleft.Add(int.Parse(line));
                    }
                }

                using (StreamReader read = new StreamReader(slaveleft))
                {
                    string line;

                    m_slaveleft.Clear();
                    while (read.Peek() > 0)
                    {
                        line = read.ReadLine();
                        m_slaveleft.Add(double.Parse(line));
                    }
                }


                using (StreamReader read = new StreamReader(mainright))
                {
                    string line;

                    m_numberright = 0;
                    m_mainright.Clear();
                    while (read.Peek() > 0)
                    {
                        m_numberright++;
                        line = read.ReadLine();
                        m_mainright.Add(int.Parse(line));
                    }
                }

                using (StreamReader read = new StreamReader(slaveright))
                {
                    string line;

                    m_slaveright.Clear();
                    while (read.Peek() > 0)
                    {
                        line = read.ReadLine();
                        m_slaveright.Add(double.Parse(line));
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }


        //计时器回调函数
        private void m_timer_Tick(object sender, EventArgs e)
        {
            // The second-to-last entry is used, so each side must hold at least two readings
            // before it reports anything other than 0.
            double valueleft = 0;
            int number = m_leftvalue.Count() - 2;
            if (number >= 0)
                valueleft = m_leftvalue[number];
            double valueright = 0;
            number = m_rightvalue.Count() - 2;
            if (number >= 0)
                valueright = m_rightvalue[number];
            // Both sides must be positive: with left 5.200, right 4.800 and a correction of 0.100,
            // the total is 10.100; if either side is 0, the total is 0, which calibration refuses.
            if (valueleft > 0 && valueright > 0)
                m_currentvalue = valueleft + valueright + m_modifyvalue;
            else
                m_currentvalue = 0;

            if (dataevent != null)
            {
                //输出数据
                dataevent(m_equipname, "通道1左沿", 4, valueleft);
                dataevent(m_equipname, "通道1右沿", 4, valueright);
                dataevent(m_equipname, "通道1", 4, m_currentvalue);
                // This output carries the correction itself, not a measured value.
                dataevent(m_equipname, "通道1间距", 4, m_modifyvalue);
            }
        }

        //读取输入
        public List<string> inputs()
        {
            // No inputs are offered, and input() ignores whatever it is given.
            return new List<string> { };
        }


        //读取输出
        public List<string> outputs()
        {
            // These names match the ones m_timer_Tick raises through dataevent.
            return new List<string> { "通道1左沿", "通道1右沿", "通道1", "通道1间距" };
        }

        //输入
        public void input(string inputname, int category, System.Object value)
        {

        }

        //读取状态
        public string state()
        {
            // The state follows only the thread flag, not whether the sockets are still connected.
            if(!m_exitthread)
                return "打开";
            else
                return "关闭";
        }

        //释放资源
        public void release()
        {
            // When communication is already closed, this only logs a message, and action returns
            // false.
            action("通讯关闭", "");
        }
    }
}
