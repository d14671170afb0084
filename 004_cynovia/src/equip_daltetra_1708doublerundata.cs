/*
 * Drives a bench with a TCP-connected motor and a TCP-connected two-edge CCD source, whose
 * endpoints come from a JSON file named after the equipment. The "启动" action loads that file,
 * reports gauge and step through controlpanelevent, and starts two threads: one polls the motor
 * socket, the other polls the CCD socket. In auto-run, "自动前进一步" sends a one-byte step and arms a
 * flag. The motor thread turns the next arrival byte into a CCD request, and the CCD thread
 * publishes the next frame as a sample and calls the step action again, so the cycle repeats until
 * auto-run is cleared. The threads coordinate only through shared bool fields, and m_exitthread
 * ends both loops.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace cynovia
{
    public class equip_daltetra_1708doublerundata : equip_interface
    {
        /// <summary>
        /// Backing field for logevent; every text message in this class is sent by invoking it
        /// directly after a null check.
        /// </summary>
        private definedelegate.logdelegate bf;

        public event definedelegate.logdelegate logevent
        {
            add
            {
                definedelegate.logdelegate logdelegate = this.bf;
                definedelegate.logdelegate logdelegate2;
                // Lock-free add: read the current list, build a combined one, and swap it in only
                // if the field still holds what was read. If another thread changed it meanwhile,
                // CompareExchange returns the newer value and the loop retries from there.
                do
                {
                    logdelegate2 = logdelegate;
                    definedelegate.logdelegate value2 = (definedelegate.logdelegate)Delegate.Combine(logdelegate2, value);
                    logdelegate = System.Threading.Interlocked.CompareExchange<definedelegate.logdelegate>(ref this.bf, value2, logdelegate2);
                }
                while (logdelegate != logdelegate2);
            }
            remove
            {
                definedelegate.logdelegate logdelegate = this.bf;
                definedelegate.logdelegate logdelegate2;
                // Same retry loop as add, but with Delegate.Remove; removing a handler that is not
                // in the list gives back the list unchanged, so the swap still succeeds.
                do
                {
                    logdelegate2 = logdelegate;
                    definedelegate.logdelegate value2 = (definedelegate.logdelegate)Delegate.Remove(logdelegate2, value);
                    logdelegate = System.Threading.Interlocked.CompareExchange<definedelegate.logdelegate>(ref this.bf, value2, logdelegate2);
                }
                while (logdelegate != logdelegate2);
            }
        }

        private definedelegate.datadelegate bg;

        public event definedelegate.datadelegate dataevent
        {
            add
            {
                definedelegate.datadelegate datadelegate = this.bg;
                definedelegate.datadelegate datadelegate2;
                // Same compare-and-swap loop as logevent, so concurrent subscribers never
                // overwrite each other's handler.
                do
                {
                    datadelegate2 = datadelegate;
                    definedelegate.datadelegate value2 = (definedelegate.datadelegate)Delegate.Combine(datadelegate2, value);
                    datadelegate = System.Threading.Interlocked.CompareExchange<definedelegate.datadelegate>(ref this.bg, value2, datadelegate2);
                }
                while (datadelegate != datadelegate2);
            }
            remove
            {
                definedelegate.datadelegate datadelegate = this.bg;
                definedelegate.datadelegate datadelegate2;
                do
                {
                    datadelegate2 = datadelegate;
                    definedelegate.datadelegate value2 = (definedelegate.datadelegate)Delegate.Remove(datadelegate2, value);
                    datadelegate = System.Threading.Interlocked.CompareExchange<definedelegate.datadelegate>(ref this.bg, value2, datadelegate2);
                }
                while (datadelegate != datadelegate2);
            }
        }

        /// <summary>
        /// Backing field for controlpanelevent, raised with a key and a value: gauge, step,
        /// motorarrived, ccdrealdata and ccdready.
        /// </summary>
        private definedelegate.controlpaneldelegate bh;

        public event definedelegate.controlpaneldelegate controlpanelevent
        {
            add
            {
                definedelegate.controlpaneldelegate controlpaneldelegate = this.bh;
                definedelegate.controlpaneldelegate controlpaneldelegate2;
                do
                {
                    controlpaneldelegate2 = controlpaneldelegate;
                    definedelegate.controlpaneldelegate value2 = (definedelegate.controlpaneldelegate)Delegate.Combine(controlpaneldelegate2, value);
                    controlpaneldelegate = System.Threading.Interlocked.CompareExchange<definedelegate.controlpaneldelegate>(ref this.bh, value2, controlpaneldelegate2);
                }
                while (controlpaneldelegate != controlpaneldelegate2);
            }
            remove
            {
                definedelegate.controlpaneldelegate controlpaneldelegate = this.bh;
                definedelegate.controlpaneldelegate controlpaneldelegate2;
                do
                {
                    controlpaneldelegate2 = controlpaneldelegate;
                    definedelegate.controlpaneldelegate value2 = (definedelegate.controlpaneldelegate)Delegate.Remove(controlpaneldelegate2, value);
                    controlpaneldelegate = System.Threading.Interlocked.CompareExchange<definedelegate.controlpaneldelegate>(ref this.bh, value2, controlpaneldelegate2);
                }
                while (controlpaneldelegate != controlpaneldelegate2);
            }
        }

        private definedelegate.statedelegate bi;

        public event definedelegate.statedelegate stateevent
        {
            add
            {
                definedelegate.statedelegate statedelegate = this.bi;
                definedelegate.statedelegate statedelegate2;
                do
                {
                    statedelegate2 = statedelegate;
                    definedelegate.statedelegate value2 = (definedelegate.statedelegate)Delegate.Combine(statedelegate2, value);
                    statedelegate = System.Threading.Interlocked.CompareExchange<definedelegate.statedelegate>(ref this.bi, value2, statedelegate2);
                }
                while (statedelegate != statedelegate2);
            }
            remove
            {
                definedelegate.statedelegate statedelegate = this.bi;
                definedelegate.statedelegate statedelegate2;
                do
                {
                    statedelegate2 = statedelegate;
                    definedelegate.statedelegate value2 = (definedelegate.statedelegate)Delegate.Remove(statedelegate2, value);
                    statedelegate = System.Threading.Interlocked.CompareExchange<definedelegate.statedelegate>(ref this.bi, value2, statedelegate2);
                }
                while (statedelegate != statedelegate2);
            }
        }

        /// <summary>
        /// Motor endpoint, filled from motorip and motorport on each start.
        /// </summary>
        private string m_ipmotor = "";

        private int m_portmotor = 0;

        /// <summary>
        /// CCD endpoint, filled from doubledataip and doubledataport on each start.
        /// </summary>
        private string m_ipdoubleccd = "";

        private int m_portdoubleccd = 0;

        /// <summary>
        /// Gauge and step are read at start and only passed on through controlpanelevent; these
        /// defaults stand until the first start.
        /// </summary>
        private int m_gauge = 10;

        private double m_step = 1.0;

        /// <summary>
        /// True while stopped. Both worker loops run while it is false; the stop action or a failed
        /// connect sets it to true, and start refuses while it is false.
        /// </summary>
        private bool m_exitthread = true;

        /// <summary>
        /// The worker threads of the last start.
        /// </summary>
        private List<System.Threading.Thread> m_threads = new List<System.Threading.Thread>();

        /// <summary>
        /// Created, connected and closed by the motor thread, but written to by the step and move
        /// actions on the caller's thread; it is null before the thread runs and after it ends.
        /// </summary>
        private System.Net.Sockets.Socket m_socketmotor = null;

        private System.Net.Sockets.Socket m_socketdoubleccd = null;

        private string m_equipname = null;

        /// <summary>
        /// While true, every arrival-then-sample cycle schedules the next step.
        /// </summary>
        private bool m_autorundata = false;

        /// <summary>
        /// Set only by an auto step; the motor thread turns the next arrival byte into m_queryccd
        /// and clears this flag, so manual steps never take a sample.
        /// </summary>
        private bool m_motormove1step = false;

        /// <summary>
        /// Set by the motor thread after an armed arrival; the CCD thread takes the next decoded
        /// frame as the sample and then clears it.
        /// </summary>
        private bool m_queryccd = false;

        public void setequipname(string equipname)
        {
            this.m_equipname = equipname;
        }

        //设置自身可用作为写的操作名,如果设备没有可用作为写的操作名 actions直接返回一个空的List
        public List<string> actions()
        {
            return new List<string>();
        }

        //某操作名是否带参数
        public bool actionhasparameter(string actionname)
        {
            return false;
        }

        //带参数的操作名需要触发的参数窗口
        public Window actionparameterpage(string actionname)
        {
            return null;
        }

        //设置设备通讯连接的参数的参数页面，设备参数页面可以自行定义显示效果
        public Window configurationpage()
        {
            return new equip_daltetra_1708doublerundata_configuration(m_equipname);
        }

        //更新参数
        public void updateconfiguration()
        {
            try
            {
                // Only reports success; new values are read from the file on the next start.
                if (bf != null) bf(m_equipname + "更新配置成功，重启该设备生效");
            }
            catch (Exception ex)
            {
                if (bf != null) bf(ex.Message.ToString());
            }
        }

        //动作，主要是开机启动还有关机停止操作
        public bool action(string actionname, string actionparameter)
        {
            // Dispatch on the action name. Unknown names fall through and return true; only the
            // two refusals below return false.
            if (actionname == "启动")
            {
                if (m_exitthread == false)
                {
                    if (bf != null) bf(m_equipname + "无法启动,因为已经启动");
                    return false;
                }
                // Threads still leaving after a stop end first, so they close their own sockets and not the
                // new ones.
                foreach (System.Threading.Thread old in m_threads) old.Join();
                // Cleared after the joins so the list holds only the threads of this start.
                m_threads.Clear();

                try
                {
                    //读取配置文件参数
                    Newtonsoft.Json.Linq.JObject jo = null;
                    // The file is the equipment name plus _configuration.json in the working
                    // directory. A missing file or an unparsable number lands in the catch, which
                    // logs the message and leaves m_exitthread true, so no thread starts.
                    using (Newtonsoft.Json.JsonTextReader file =
                        new Newtonsoft.Json.JsonTextReader(System.IO.File.OpenText(m_equipname + "_configuration.json")))
                    {
                        jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JObject.ReadFrom(file);
                    }

                    if (jo != null)
                    {
                        // jo.Property returns null for a missing key, so the .Value access throws
                        // and the start is abandoned through the catch.
                        m_ipmotor = ((Newtonsoft.Json.Linq.JProperty)jo.Property("motorip")).Value.ToString();
                        m_portmotor = int.Parse(((Newtonsoft.Json.Linq.JProperty)jo.Property("motorport")).Value.ToString());

                        m_ipdoubleccd = ((Newtonsoft.Json.Linq.JProperty)jo.Property("doubledataip")).Value.ToString();
                        m_portdoubleccd = int.Parse(((Newtonsoft.Json.Linq.JProperty)jo.Property("doubledataport")).Value.ToString());

                        m_gauge = int.Parse(((Newtonsoft.Json.Linq.JProperty)jo.Property("gauge")).Value.ToString());
                        if (bh != null) bh("gauge", m_gauge);

                        m_step = double.Parse(((Newtonsoft.Json.Linq.JProperty)jo.Property("step")).Value.ToString());
                        if (bh != null) bh("step", m_step);

                        // Cleared before the threads start, because both loops exit at once while
                        // it is true.
                        m_exitthread = false;

                        // Each thread connects on its own, so either socket may be ready first; a
                        // failed connect in either stops both.
                        System.Threading.Thread thread = new System.Threading.Thread(querymotor);
                        thread.Name = "蓝鹏1708双沿CCD跑数设备电机管理线程";
                        thread.Start();
                        m_threads.Add(thread);

                        thread = new System.Threading.Thread(queryccd);
                        thread.Name = "蓝鹏1708双沿CCD跑数设备数据分发线程";
                        thread.Start();
                        m_threads.Add(thread);

                        if (bf != null) bf(m_equipname + "启动");

                    }
                }
                catch (Exception ex)
                {
                    if (bf != null) bf(ex.Message.ToString());
                }
            }
            else if (actionname == "停止")
            {
                if (m_exitthread)
                {
                    if (bf != null) bf(m_equipname + "无法停止,因为已经处于停止状态");
                    return false;
                }
                try
                {
                    // Only flags change here. Each thread notices within one pass (about 10 ms)
                    // and closes its own socket, and the next start joins them.
                    m_exitthread = true;
                    m_autorundata = false;

                    if (bf != null) bf(m_equipname + "停止");
                }
                catch (Exception ex)
                {
                    if (bf != null) bf(ex.Message.ToString());
                }
            }
            else if (actionname == "前进一步")
            {
                // Sends this action's single command byte straight to the motor. It does not set
                // m_motormove1step, so the arrival it causes takes no CCD sample.
                byte[] buffersend = new byte[1];
                buffersend[0] = 0x71;
                try
                {
                    m_socketmotor.Send(buffersend);
                }
                catch
                {
                }

                // Logged whether or not Send succeeded, because exceptions from Send end in the
                // empty catch.
                if (bf != null) bf(m_equipname + "电机前进一步");
            }
            else if (actionname == "自动跑数")
            {
                // Sets the flag first, because the auto-step branch below sends nothing while it
                // is false.
                m_autorundata = true;
                if (bf != null) bf(m_equipname + "启动自动跑数");
                action("自动前进一步", "");
            }
            else if (actionname == "自动前进一步")
            {
                // Called by the user and by the CCD thread after each sample; once auto-run is
                // cleared, the chain stops here without sending.
                if (m_autorundata)
                {
                    byte[] buffersend = new byte[1];
                    buffersend[0] = 0x71;
                    // Set before Send, so an arrival byte that comes back at once still arms a CCD
                    // sample for this step.
                    m_motormove1step = true;
                    try
                    {
                        m_socketmotor.Send(buffersend);
                    }
                    catch
                    {
                    }

                    if (bf != null) bf(m_equipname + "电机前进一步,采集ccd数据");
                }
                else
                {
                    if (bf != null) bf(m_equipname + "已经停止自动跑数,电机也停止前进一步");
                }
            }
            else if (actionname == "停止自动跑数")
            {
                // A step already in flight still finishes. If its arrival arms a sample, the CCD
                // thread then calls the auto-step action, which only logs because the flag is off.
                m_autorundata = false;
                if (bf != null) bf(m_equipname + "停止自动跑数");
            }
            else if (actionname == "前进到头")
            {
                // Like the single step, a one-byte command that arms no sampling.
                byte[] buffersend = new byte[1];
                buffersend[0] = 0x64;
                try
                {
                    m_socketmotor.Send(buffersend);
                }
                catch
                {
                }

                if (bf != null) bf(m_equipname + "电机前进到头");
            }
            else if (actionname == "后退到头")
            {
                // Like the single step, a one-byte command that arms no sampling.
                byte[] buffersend = new byte[1];
                buffersend[0] = 0x72;
                try
                {
                    m_socketmotor.Send(buffersend);
                }
                catch
                {
                }

                if (bf != null) bf(m_equipname + "电机后退到头");
            }
            else if (actionname == "显示消息")
            {
                //把参数作为文本消息发送出去
                if (bf != null) bf(m_equipname + actionparameter);
            }



            return true;
        }

        //动作是否完成
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            // Every action counts as done at once; motor completion is signalled only through the
            // motorarrived key.
            return true;
        }

        //操作窗口，可以不写，但需要保留函数体
        public Window controlpanel()
        {
            return new equip_daltetra_1708doublerundata_controlpanel(this);
        }

        //设置自身可用作为读的数据名，如果设备没有可用作为读的数据名 inputs直接返回一个空的List
        public List<string> inputs()
        {
            return new List<string>();
        }

        //设置自身可用作为写的数据名，如果设备没有可用作为读的数据名 outputs直接返回一个空的List
        public List<string> outputs()
        {
            return new List<string>();
        }

        //输入数据，这个方法会在收到通信服务器发送的数据时不断调用
        //从该设备作为写操作名输入数据,inputname为作为读的数据名，category为数据类别，0浮点数,1时间,2布尔,3整数,4字符串，value为对应类别的值
        public void input(string inputname, int category, object value)
        {
        }

        //当前状态，这个方法会在页面状态刷新时被调用，如果设备无异常返回"正常"，否则返回具体异常的文字信息
        public string state()
        {
            return "正常";
        }

        //卸载释放, 安全退出
        public void release()
        {
            //关闭线程
            action("停止", "");
        }

        /// <summary>
        /// Motor thread: connects, then polls for bytes about every 10 ms until the stop flag is
        /// set, and then closes and clears the socket.
        /// </summary>
        private void querymotor()
        {
            // One buffer reused for every read, holding up to 1024 bytes per receive.
            byte[] bytes = new byte[1024];

            //如果是在.Net2.0的系统，创建一个Socket对象，如果要使用UDP协议传输，需将第二个参数指定为SocketType.Dgram
            m_socketmotor = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            //将获取到的ip地址和端口号绑定到网络节点point上
            System.Net.EndPoint point = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(m_ipmotor), m_portmotor);

            try
            {
                //客户端尝试连接到服务器
                m_socketmotor.Connect(point);
            }
            catch
            {
                // A device that cannot be reached stops the whole bench, so it can be started again.
                m_exitthread = true;
                return;
            }

            while (!m_exitthread)
            {
                try
                {
                    // Poll waits at most 5 microseconds, so the 10 ms sleep sets the pace of the
                    // loop.
                    if (m_socketmotor.Poll(5, System.Net.Sockets.SelectMode.SelectRead))
                    {
                        //获得从服务器端发来的信息
                        //然后将服务器返回的数据保存在buffer中
                        int length = m_socketmotor.Receive(bytes, 0, 1024, System.Net.Sockets.SocketFlags.None);
                        // Each 0x55 in a read counts as one arrival, so a read holding two reports
                        // two. Only the first arrival after an auto step arms a sample, because
                        // the flag is cleared here.
                        for (int i = 0; i < length; i++)
                        {
                            //电机达到指定位置返回0x55
                            if (bytes[i] == 0x55)
                            {
                                if (bh != null) bh("motorarrived", "");

                                if (m_motormove1step)
                                {
                                    // m_queryccd is set before m_motormove1step is cleared, and
                                    // the CCD thread reads only m_queryccd.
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

                System.Threading.Thread.Sleep(10);
            }

            // Shutdown can throw if the connection is already gone; that is ignored so that Close
            // still runs.
            try { m_socketmotor.Shutdown(System.Net.Sockets.SocketShutdown.Both); }
            catch (System.Net.Sockets.SocketException) { }
            m_socketmotor.Close();
            m_socketmotor = null;
        }

        /// <summary>
        /// CCD thread: connects, then for each read decodes one frame, publishes it as live data,
        /// and, if a sample is armed, publishes it as the sample and requests the next step.
        /// </summary>
        private void queryccd()
        {
            //如果是在.Net2.0的系统，创建一个Socket对象，如果要使用UDP协议传输，需将第二个参数指定为SocketType.Dgram
            m_socketdoubleccd = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            //将获取到的ip地址和端口号绑定到网络节点point上
            System.Net.EndPoint point = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(m_ipdoubleccd), m_portdoubleccd);

            try
            {
                //客户端尝试连接到服务器
                m_socketdoubleccd.Connect(point);
            }
            catch
            {
                m_exitthread = true;
                return;
            }

            while (!m_exitthread)
            {
                try
                {
                    if (m_socketdoubleccd.Poll(5, System.Net.Sockets.SelectMode.SelectRead))
                    {
                        //获得从服务器端发来的信息，由于CCD程序端发送的数据帧上限是4096字节，因此接收缓冲区开的字节数不要超过这个上限，否则获得的数据会被切割
                        byte[] buffers = new byte[4096];
                        //然后将服务器返回的数据保存在buffers中
                        int length = m_socketdoubleccd.Receive(buffers);
                        // Scans for the first header byte (0xfa, 0xfd or 0xfe) that has six more
                        // bytes after it in this read. A header too near the end is skipped and
                        // the scan goes on; after a handled frame, the break drops the rest of the
                        // read.
                        for (int i = 0; i < length; i++)
                        {
                            //包头
                            if ((buffers[i] == 0xfa || buffers[i] == 0xfd || buffers[i] == 0xfe) && ((i + 6) < length))
                            {
                                // Each payload byte keeps its low 7 bits, and each pair forms one
                                // value as high*128+low. For example, payload 0x83 0x05 0x02 0x10
                                // gives 3*128+5 = 389 and 2*128+16 = 272, so each edge ranges from
                                // 0 to 16383.
                                byte bytegauge1 = (byte)(buffers[i + 1] & 0x7f);
                                byte bytegauge2 = (byte)(buffers[i + 2] & 0x7f);
                                byte bytegauge3 = (byte)(buffers[i + 3] & 0x7f);
                                byte bytegauge4 = (byte)(buffers[i + 4] & 0x7f);

                                int gauge1 = bytegauge1 * 128 + bytegauge2;
                                int gauge2 = bytegauge3 * 128 + bytegauge4;

                                //通知数据分发中心实时更新数据
                                Dictionary<int, int> di = new Dictionary<int, int>();
                                // Keys 1 and 2 carry the two edges; every decoded frame is sent as
                                // live data, whether or not it is sampled.
                                di.Add(1, gauge1);
                                di.Add(2, gauge2);
                                if (bh != null) bh("ccdrealdata", di);


                                if (m_queryccd)
                                {
                                    // Copies the header and the six bytes after it, so the sample
                                    // does not depend on the buffer; the last two bytes are passed
                                    // on but not decoded here.
                                    List<byte> listbyte = new List<byte>();
                                    for (int j = 0; j < 7; j++)
                                        listbyte.Add(buffers[i + j]);

                                    Dictionary<string, object> dd = new Dictionary<string, object>();
                                    dd.Add("realbyte", listbyte);
                                    dd.Add("edge1", gauge1);
                                    dd.Add("edge2", gauge2);
                                    if (bh != null) bh("ccdready", dd);

                                    // Cleared before the next step is sent, so only one frame is
                                    // taken per arrival; the step call runs on this CCD thread.
                                    m_queryccd = false;
                                    action("自动前进一步", "");
                                }

                                break;
                            }



                        }
                    }
                }
                catch
                {

                }

                System.Threading.Thread.Sleep(10);
            }

            // As in the motor thread, a Shutdown failure is ignored so that Close still runs.
            try { m_socketdoubleccd.Shutdown(System.Net.Sockets.SocketShutdown.Both); }
            catch (System.Net.Sockets.SocketException) { }
            m_socketdoubleccd.Close();
            m_socketdoubleccd = null;
        }
    }
}
