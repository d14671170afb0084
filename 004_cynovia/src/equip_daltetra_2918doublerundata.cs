/*
 * Drives a CCD measuring bench over three TCP links: a motor controller, a waveform source and a
 * two-edge data source. action is the command entry point. Starting reads the JSON configuration,
 * clears m_exitthread and launches querymotor, querywave and queryccd. Each of these owns one
 * socket, polls it until m_exitthread is set again, and then closes it. Results leave only through
 * the control-panel delegate (gauge, step, motorarrived, wavechange, ccdrealdata, ccdready), and
 * messages through the log delegate. Automatic running passes work between threads by flags: an
 * automatic step sets m_motormove1step, the motor thread turns the arrival into m_queryccd, and
 * the CCD thread publishes the next frame and asks for the next step.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Runtime.CompilerServices;

namespace cynovia
{
    /// <summary>
    /// Implements equip_interface; the state below is written by action on the caller's thread and
    /// read by the three worker threads, shared as plain fields.
    /// </summary>
    public class equip_daltetra_2918doublerundata : equip_interface
    {
        /// <summary>
        /// Backing field for logevent; every log message is sent only after a null check on this
        /// field.
        /// </summary>
        private definedelegate.logdelegate m_logdelegate;
        public event definedelegate.logdelegate logevent
        {
            add
            {
                // Lock-free subscribe: read the current list, build the combined one, and swap it
                // in only if the field still holds what was read. If another thread changed it in
                // between, CompareExchange returns the newer value and the loop retries with it.
                definedelegate.logdelegate logdelegate = this.m_logdelegate;
                definedelegate.logdelegate logdelegate2;
                do
                {
                    logdelegate2 = logdelegate;
                    definedelegate.logdelegate value2 = (definedelegate.logdelegate)Delegate.Combine(logdelegate2, value);
                    logdelegate = Interlocked.CompareExchange<definedelegate.logdelegate>(ref this.m_logdelegate, value2, logdelegate2);
                }
                while (logdelegate != logdelegate2);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove; removing a handler that isn't
                // subscribed leaves the list unchanged.
                definedelegate.logdelegate logdelegate = this.m_logdelegate;
                definedelegate.logdelegate logdelegate2;
                do
                {
                    logdelegate2 = logdelegate;
                    definedelegate.logdelegate value2 = (definedelegate.logdelegate)Delegate.Remove(logdelegate2, value);
                    logdelegate = Interlocked.CompareExchange<definedelegate.logdelegate>(ref this.m_logdelegate, value2, logdelegate2);
                }
                while (logdelegate != logdelegate2);
            }
        }

        private definedelegate.datadelegate m_datadelegate;
        public event definedelegate.datadelegate dataevent
        {
            add
            {
                // Same compare-and-swap subscription as logevent.
                definedelegate.datadelegate datadelegate = this.m_datadelegate;
                definedelegate.datadelegate datadelegate2;
                do
                {
                    datadelegate2 = datadelegate;
                    definedelegate.datadelegate value2 = (definedelegate.datadelegate)Delegate.Combine(datadelegate2, value);
                    datadelegate = Interlocked.CompareExchange<definedelegate.datadelegate>(ref this.m_datadelegate, value2, datadelegate2);
                }
                while (datadelegate != datadelegate2);
            }
            remove
            {
                definedelegate.datadelegate datadelegate = this.m_datadelegate;
                definedelegate.datadelegate datadelegate2;
                do
                {
                    datadelegate2 = datadelegate;
                    definedelegate.datadelegate value2 = (definedelegate.datadelegate)Delegate.Remove(datadelegate2, value);
                    datadelegate = Interlocked.CompareExchange<definedelegate.datadelegate>(ref this.m_datadelegate, value2, datadelegate2);
                }
                while (datadelegate != datadelegate2);
            }
        }

        /// <summary>
        /// Backing field for controlpanelevent, the channel through which settings and measurements
        /// leave; it is called from action and from the worker threads, so handlers run on those
        /// threads.
        /// </summary>
        private definedelegate.controlpaneldelegate m_controlpaneldelegate;
        public event definedelegate.controlpaneldelegate controlpanelevent
        {
            add
            {
                // Same compare-and-swap subscription as logevent.
                definedelegate.controlpaneldelegate controlpaneldelegate = this.m_controlpaneldelegate;
                definedelegate.controlpaneldelegate controlpaneldelegate2;
                do
                {
                    controlpaneldelegate2 = controlpaneldelegate;
                    definedelegate.controlpaneldelegate value2 = (definedelegate.controlpaneldelegate)Delegate.Combine(controlpaneldelegate2, value);
                    controlpaneldelegate = Interlocked.CompareExchange<definedelegate.controlpaneldelegate>(ref this.m_controlpaneldelegate, value2, controlpaneldelegate2);
                }
                while (controlpaneldelegate != controlpaneldelegate2);
            }
            remove
            {
                definedelegate.controlpaneldelegate controlpaneldelegate = this.m_controlpaneldelegate;
                definedelegate.controlpaneldelegate controlpaneldelegate2;
                do
                {
                    controlpaneldelegate2 = controlpaneldelegate;
                    definedelegate.controlpaneldelegate value2 = (definedelegate.controlpaneldelegate)Delegate.Remove(controlpaneldelegate2, value);
                    controlpaneldelegate = Interlocked.CompareExchange<definedelegate.controlpaneldelegate>(ref this.m_controlpaneldelegate, value2, controlpaneldelegate2);
                }
                while (controlpaneldelegate != controlpaneldelegate2);
            }
        }

        private definedelegate.statedelegate m_statedelegate;
        public event definedelegate.statedelegate stateevent
        {
            add
            {
                // Same compare-and-swap subscription as logevent.
                definedelegate.statedelegate statedelegate = this.m_statedelegate;
                definedelegate.statedelegate statedelegate2;
                do
                {
                    statedelegate2 = statedelegate;
                    definedelegate.statedelegate value2 = (definedelegate.statedelegate)Delegate.Combine(statedelegate2, value);
                    statedelegate = Interlocked.CompareExchange<definedelegate.statedelegate>(ref this.m_statedelegate, value2, statedelegate2);
                }
                while (statedelegate != statedelegate2);
            }
            remove
            {
                definedelegate.statedelegate statedelegate = this.m_statedelegate;
                definedelegate.statedelegate statedelegate2;
                do
                {
                    statedelegate2 = statedelegate;
                    definedelegate.statedelegate value2 = (definedelegate.statedelegate)Delegate.Remove(statedelegate2, value);
                    statedelegate = Interlocked.CompareExchange<definedelegate.statedelegate>(ref this.m_statedelegate, value2, statedelegate2);
                }
                while (statedelegate != statedelegate2);
            }
        }


        /// <summary>
        /// The name keys the configuration file (name plus _configuration.json) and prefixes every
        /// log message, so set it before starting.
        /// </summary>
        public void setequipname(string equipname)
        {
            this.m_equipname = equipname;
        }

        /// <summary>
        /// Empty; the commands this device accepts are matched by name inside action instead.
        /// </summary>
        public List<string> actions()
        {
            return new List<string>
            {
            };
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
            return new equip_daltetra_2918doublerundata_configuration(this.m_equipname);
        }

        public void updateconfiguration()
        {
            try
            {
                // Only logs. The new file takes effect because each start re-reads it, so a
                // running device keeps its old settings until it is stopped and started again.
                if (this.m_logdelegate != null)
                {
                    this.m_logdelegate(this.m_equipname + "更新配置成功，重启该设备生效");
                }
            }
            catch (Exception ex)
            {
                if (this.m_logdelegate != null)
                {
                    this.m_logdelegate(ex.Message.ToString());
                }
            }
        }

        /// <summary>
        /// Dispatches on actionname. It returns false only when start is refused because the device
        /// is running, or stop is refused because it is already stopped. It returns true otherwise,
        /// including for unknown names and for a start whose configuration fails to load.
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            // One-byte buffer reused for the motor commands 113, 100 and 114 below.
            byte[] array = new byte[1];
            if (actionname == "启动")
            {
                // m_exitthread doubles as the running flag: false means the worker threads are
                // running.
                if (!this.m_exitthread)
                {
                    if (this.m_logdelegate != null)
                    {
                        this.m_logdelegate(this.m_equipname + "无法启动,因为已经启动");
                    }
                    return false;
                }
                // Threads still leaving after a stop end first, so they close their own sockets and not the
                // new ones.
                foreach (Thread old in this.m_threads) old.Join();
                this.m_threads.Clear();
                try
                {
                    JObject jObject = null;
                    // The path is relative to the current directory. A missing file, a missing key
                    // (its ToString on null throws) or an unparsable number lands in the catch
                    // below, which logs the message and leaves the device stopped.
                    using (JsonTextReader jsonTextReader = new JsonTextReader(File.OpenText(this.m_equipname + "_configuration.json")))
                    {
                        jObject = (JObject)JToken.ReadFrom(jsonTextReader);
                    }
                    bool flag = jObject != null;
                    if (flag)
                    {
                        this.m_ipmotor = jObject["motorip"].ToString();
                        this.m_portmotor = int.Parse(jObject["motorport"].ToString());
                        this.m_ipwave = jObject["waveip"].ToString();
                        this.m_portwave = int.Parse(jObject["waveport"].ToString());
                        this.m_ipdoubleccd = jObject["doubledataip"].ToString();
                        this.m_portdoubleccd = int.Parse(jObject["doubledataport"].ToString());
                        this.m_gauge = int.Parse(jObject["gauge"].ToString());
                        // gauge and step are pushed to the control panel right after they are
                        // read, so it shows the loaded values before the threads start.
                        if (this.m_controlpaneldelegate != null)
                        {
                            this.m_controlpaneldelegate("gauge", this.m_gauge);
                        }
                        this.m_step = double.Parse(jObject["step"].ToString());
                        if (this.m_controlpaneldelegate != null)
                        {
                            this.m_controlpaneldelegate("step", this.m_step);
                        }
                        // Cleared before the threads start, because each thread's loop runs only
                        // while this is false.
                        this.m_exitthread = false;
                        // Each thread opens its own socket; a failed connect in any one of them
                        // sets m_exitthread, which stops the others at their next loop check.
                        Thread thread = new Thread(new ThreadStart(this.querymotor));
                        thread.Name = "蓝鹏2918双沿CCD跑数设备电机管理线程";
                        thread.Start();
                        this.m_threads.Add(thread);
                        thread = new Thread(new ThreadStart(this.querywave));
                        thread.Name = "蓝鹏2918双沿CCD跑数设备波形展示线程";
                        thread.Start();
                        this.m_threads.Add(thread);
                        thread = new Thread(new ThreadStart(this.queryccd));
                        thread.Name = "蓝鹏2918双沿CCD跑数设备数据分发线程";
                        thread.Start();
                        this.m_threads.Add(thread);
                        if (this.m_logdelegate != null)
                        {
                            this.m_logdelegate(this.m_equipname + "启动");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (this.m_logdelegate != null)
                    {
                        this.m_logdelegate(ex.Message.ToString());
                    }
                }
            }
            else
            {
                // Stop only raises flags. The threads notice m_exitthread on their next pass and
                // close their sockets themselves: within about 10 ms for the motor and CCD
                // threads, and up to about a second for the wave thread. Stop therefore returns
                // before they have ended.
                if (actionname == "停止")
                {
                    bool exitthread = this.m_exitthread;
                    if (exitthread)
                    {
                        if (this.m_logdelegate != null)
                        {
                            this.m_logdelegate(this.m_equipname + "无法停止,因为已经处于停止状态");
                        }
                        return false;
                    }
                    try
                    {
                        this.m_exitthread = true;
                        // Clearing auto-run as well means a CCD frame arriving after stop does not
                        // start another step.
                        this.m_autorundata = false;
                        if (this.m_logdelegate != null)
                        {
                            this.m_logdelegate(this.m_equipname + "停止");
                        }
                    }
                    catch (Exception ex2)
                    {
                        if (this.m_logdelegate != null)
                        {
                            this.m_logdelegate(ex2.Message.ToString());
                        }
                    }
                }
                else
                {
                    if (actionname == "切换波形通道")
                    {
                        // int.Parse has no try here, so a non-numeric parameter throws out of
                        // action. The wave thread reads the value on its next request; for
                        // example, channel 2 gives address 130.
                        this.m_channel = int.Parse(actionparameter);
                        if (this.m_logdelegate != null)
                        {
                            this.m_logdelegate(this.m_equipname + "切换波形通道[" + actionparameter + "]");
                        }
                    }
                    else
                    {
                        if (actionname == "请求波形句柄")
                        {
                            if (this.m_controlpaneldelegate != null)
                            {
                                // Passes the m_frame array itself, which the wave thread refills
                                // in place before each wavechange.
                                this.m_controlpaneldelegate("wavehandle", this.m_frame);
                            }
                        }
                        else
                        {
                            if (actionname == "前进一步")
                            {
                                array[0] = 113;
                                try
                                {
                                    // Unlike the automatic step, this does not set
                                    // m_motormove1step, so the arrival that follows is reported
                                    // but no CCD frame is captured. When the device isn't running,
                                    // m_socketmotor is null and the exception is swallowed, so the
                                    // log line below is still written.
                                    this.m_socketmotor.Send(array);
                                }
                                catch
                                {
                                }
                                if (this.m_logdelegate != null)
                                {
                                    this.m_logdelegate(this.m_equipname + "电机前进一步");
                                }
                            }
                            else
                            {
                                if (actionname == "自动跑数")
                                {
                                    this.m_autorundata = true;
                                    if (this.m_logdelegate != null)
                                    {
                                        this.m_logdelegate(this.m_equipname + "启动自动跑数");
                                    }
                                    // The first step is taken here; every later one is requested
                                    // by the CCD thread after it publishes a frame.
                                    this.action("自动前进一步", "");
                                }
                                else
                                {
                                    if (actionname == "自动前进一步")
                                    {
                                        // Checked on every step, so clearing m_autorundata ends
                                        // the loop after the step in progress.
                                        bool autorundata = this.m_autorundata;
                                        if (autorundata)
                                        {
                                            array[0] = 113;
                                            // Set before sending, so the motor thread already sees
                                            // it when the arrival byte comes back.
                                            this.m_motormove1step = true;
                                            try
                                            {
                                                this.m_socketmotor.Send(array);
                                            }
                                            catch
                                            {
                                            }
                                            if (this.m_logdelegate != null)
                                            {
                                                this.m_logdelegate(this.m_equipname + "电机前进一步,采集ccd数据");
                                            }
                                        }
                                        else
                                        {
                                            if (this.m_logdelegate != null)
                                            {
                                                this.m_logdelegate(this.m_equipname + "已经停止自动跑数,电机也停止前进一步");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (actionname == "停止自动跑数")
                                        {
                                            // The step in progress still finishes and its frame is
                                            // still published as ccdready, but the next step
                                            // request it triggers is refused.
                                            this.m_autorundata = false;
                                            if (this.m_logdelegate != null)
                                            {
                                                this.m_logdelegate(this.m_equipname + "停止自动跑数");
                                            }
                                        }
                                        else
                                        {
                                            if (actionname == "前进到头")
                                            {
                                                // Same send-and-swallow pattern as the single step,
                                                // with a different command byte.
                                                array[0] = 100;
                                                try
                                                {
                                                    this.m_socketmotor.Send(array);
                                                }
                                                catch
                                                {
                                                }
                                                if (this.m_logdelegate != null)
                                                {
                                                    this.m_logdelegate(this.m_equipname + "电机前进到头");
                                                }
                                            }
                                            else
                                            {
                                                if (actionname == "后退到头")
                                                {
                                                    array[0] = 114;
                                                    try
                                                    {
                                                        this.m_socketmotor.Send(array);
                                                    }
                                                    catch
                                                    {
                                                    }
                                                    if (this.m_logdelegate != null)
                                                    {
                                                        this.m_logdelegate(this.m_equipname + "电机后退到头");
                                                    }
                                                }
                                                else
                                                {
                                                    if (actionname == "显示消息")
                                                    {
                                                        // actionparameter is appended directly to the name,
                                                        // with no separator.
                                                        if (this.m_logdelegate != null)
                                                        {
                                                            this.m_logdelegate(this.m_equipname + actionparameter);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }

        public Window controlpanel()
        {
            return new equip_daltetra_2918doublerundata_controlpanel(this);
        }

        public List<string> inputs()
        {
            return new List<string>
            {
            };
        }

        public List<string> outputs()
        {
            return new List<string>
            {
            };
        }

        public void input(string inputname, int category, object value)
        {
        }

        /// <summary>
        /// Always reports 正常, whether or not the threads are running.
        /// </summary>
        public string state()
        {
            return "正常";
        }
        public void release()
        {
            // When the device is already stopped, stop logs that and returns false; release
            // ignores the result.
            this.action("停止", "");
        }
        /// <summary>
        /// Motor thread: connects, then checks for incoming bytes about every 10 ms. Each byte 85
        /// is reported as motorarrived and, if an automatic step was pending, hands over to the CCD
        /// thread through m_queryccd.
        /// </summary>
        private void querymotor()
        {
            // Stored in the field so that action can send motor commands on it from the caller's
            // thread.
            this.m_socketmotor = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint endpoint = new IPEndPoint(IPAddress.Parse(this.m_ipmotor), this.m_portmotor);
            try
            {
                this.m_socketmotor.Connect(endpoint);
            }
            catch
            {
                // A device that cannot be reached stops the whole bench, so it can be started again.
                this.m_exitthread = true;
                return;
            }
            while (!this.m_exitthread)
            {
                try
                {
                    // A 5 µs poll keeps the loop from blocking in Receive, so m_exitthread is
                    // rechecked at least every 10 ms or so.
                    bool flag = this.m_socketmotor.Poll(5, SelectMode.SelectRead);
                    if (flag)
                    {
                        byte[] array = new byte[1024];
                        int num = this.m_socketmotor.Receive(array, 0, 1024, SocketFlags.None);
                        for (int i = 0; i < num; i++)
                        {
                            // Every 85 in a read counts: two in one read give two motorarrived
                            // calls, but only the first can set m_queryccd, because
                            // m_motormove1step is cleared then.
                            bool flag2 = array[i] == 85;
                            if (flag2)
                            {
                                bool flag3 = this.m_controlpaneldelegate != null;
                                if (flag3)
                                {
                                    this.m_controlpaneldelegate("motorarrived", "");
                                }
                                bool motormove1step = this.m_motormove1step;
                                if (motormove1step)
                                {
                                    // Makes the CCD thread publish the next record it parses as
                                    // ccdready.
                                    this.m_queryccd = true;
                                    this.m_motormove1step = false;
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
            // Shutdown throws SocketException on a socket that isn't connected; that is ignored so
            // Close still runs. Nulling the field makes later sends from action fail into their
            // catch.
            try { this.m_socketmotor.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            this.m_socketmotor.Close();
            this.m_socketmotor = null;
        }

        /// <summary>
        /// Sends the pair (address, command), then 300 ms later the same address with 8 in place of
        /// the command. Both writes share one buffer, which is why only its second byte changes.
        /// Send errors are swallowed.
        /// </summary>
        private void sendcommandtowave(byte address, byte command)
        {
            byte[] array = new byte[]
            {
                address,
                command
            };
            try
            {
                this.m_socketwave.Send(array);
                array[1] = 8;
                Thread.Sleep(300);
                this.m_socketwave.Send(array);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wave thread: each cycle requests the current channel, waits, and collects bytes in
        /// m_buffer until a whole 10880-byte frame after a 255 255 marker can be cut out into
        /// m_frame.
        /// </summary>
        private void querywave()
        {
            this.m_socketwave = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint endpoint = new IPEndPoint(IPAddress.Parse(this.m_ipwave), this.m_portwave);
            try
            {
                this.m_socketwave.Connect(endpoint);
            }
            catch
            {
                this.m_exitthread = true;
                return;
            }
            while (!this.m_exitthread)
            {
                try
                {
                    // Together with the 300 ms inside sendcommandtowave, one cycle takes about 900
                    // ms before it polls.
                    Thread.Sleep(300);
                    // The address is 128 plus the channel, so channel 1 gives 129; m_channel is
                    // read fresh each cycle, so a channel switch applies at the next request.
                    this.sendcommandtowave((byte)(128 + this.m_channel), 10);
                    Thread.Sleep(300);
                    bool flag2 = this.m_socketwave.Poll(5, SelectMode.SelectRead);
                    if (flag2)
                    {
                        // Appends after the bytes already held; m_len carries the count of valid
                        // bytes in m_buffer across cycles.
                        this.m_len += this.m_socketwave.Receive(this.m_buffer, this.m_len, 10880, SocketFlags.None);
                        // Scanning starts only once more than one frame's worth is held, e.g.
                        // after reads of 6000 and 5000 bytes (m_len 11000).
                        bool flag3 = this.m_len > 10880;
                        if (flag3)
                        {
                            for (int i = 0; i < this.m_len; i++)
                            {
                                // A frame starts at 255 255 followed by a byte below 255, with
                                // more than 10880 bytes from i on, so copying bytes i+1 to i+10880
                                // stays within received data. With m_len 11000, only starts at i
                                // below 120 qualify.
                                bool flag4 = this.m_buffer[i] == 255 && this.m_buffer[i + 1] == 255 && this.m_buffer[i + 2] < 255 && this.m_len - i > 10880;
                                if (flag4)
                                {
                                    // The frame begins at the second 255, so m_frame[0] is 255.
                                    Array.Copy(this.m_buffer, i + 1, this.m_frame, 0, 10880);
                                    bool flag5 = this.m_controlpaneldelegate != null;
                                    if (flag5)
                                    {
                                        this.m_controlpaneldelegate("wavechange", "");
                                    }
                                    // Zeroing m_len ends the scan loop at once, so only the first
                                    // frame found is used and any bytes after it are dropped.
                                    this.m_len = 0;
                                }
                            }
                            // No whole frame in more than two frames' worth: start afresh, so the
                            // next read still fits the buffer.
                            if (this.m_len > 21760) this.m_len = 0;
                        }
                    }
                }
                catch
                {
                }
            }
            try { this.m_socketwave.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            this.m_socketwave.Close();
            this.m_socketwave = null;
        }

        /// <summary>
        /// CCD thread: parses the first 8-byte record starting with 255 in each read and publishes
        /// its two edge values as ccdrealdata. When m_queryccd is set, it also publishes them as
        /// ccdready with the raw bytes, then requests the next automatic step.
        /// </summary>
        private void queryccd()
        {
            this.m_socketdoubleccd = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            EndPoint endpoint = new IPEndPoint(IPAddress.Parse(this.m_ipdoubleccd), this.m_portdoubleccd);
            try
            {
                this.m_socketdoubleccd.Connect(endpoint);
            }
            catch
            {
                this.m_exitthread = true;
                return;
            }
            while (!this.m_exitthread)
            {
                try
                {
                    bool flag2 = this.m_socketdoubleccd.Poll(5, SelectMode.SelectRead);
                    if (flag2)
                    {
                        byte[] array = new byte[4096];
                        int num = this.m_socketdoubleccd.Receive(array);
                        for (int i = 0; i < num; i++)
                        {
                            // i + 7 < num ensures the whole record (bytes i to i+7) lies in this
                            // read; a record split across two reads is skipped.
                            bool flag3 = array[i] == 255 && i + 7 < num;
                            if (flag3)
                            {
                                // Only the low 7 bits of each byte are used, and each pair forms a
                                // 14-bit value: bytes 3 and 16 give 3*128+16 = 400, and the range
                                // is 0 to 16383.
                                byte b = (byte)(array[i + 1] & 127);
                                byte b2 = (byte)(array[i + 2] & 127);
                                byte b3 = (byte)(array[i + 3] & 127);
                                byte b4 = (byte)(array[i + 4] & 127);
                                int num2 = (int)b * 128 + (int)b2;
                                int num3 = (int)b3 * 128 + (int)b4;
                                // Key 1 holds the first edge value, key 2 the second.
                                Dictionary<int, int> dictionary = new Dictionary<int, int>();
                                dictionary.Add(1, num2);
                                dictionary.Add(2, num3);
                                bool flag4 = this.m_controlpaneldelegate != null;
                                if (flag4)
                                {
                                    this.m_controlpaneldelegate("ccdrealdata", dictionary);
                                }
                                bool queryccd = this.m_queryccd;
                                if (queryccd)
                                {
                                    List<byte> list = new List<byte>();
                                    // The raw record is all 8 bytes from the 255 on, though only
                                    // bytes 1 to 4 are turned into values.
                                    for (int j = 0; j < 8; j++)
                                    {
                                        list.Add(array[i + j]);
                                    }
                                    Dictionary<string, object> dictionary2 = new Dictionary<string, object>();
                                    dictionary2.Add("realbyte", list);
                                    dictionary2.Add("edge1", num2);
                                    dictionary2.Add("edge2", num3);
                                    bool flag5 = this.m_controlpaneldelegate != null;
                                    if (flag5)
                                    {
                                        this.m_controlpaneldelegate("ccdready", dictionary2);
                                    }
                                    // Cleared before the next step is requested, so each automatic
                                    // step yields exactly one ccdready.
                                    this.m_queryccd = false;
                                    // Runs action on this thread; if automatic running has been
                                    // stopped, it only logs.
                                    this.action("自动前进一步", "");
                                }
                                // Only the first record in a read is used; later ones in the same
                                // read are dropped.
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }
                Thread.Sleep(10);
            }
            // Same teardown as the motor thread.
            try { this.m_socketdoubleccd.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            this.m_socketdoubleccd.Close();
            this.m_socketdoubleccd = null;
        }

        /// <summary>
        /// Endpoints are filled from the configuration on each start.
        /// </summary>
        private string m_ipmotor = "";

        private int m_portmotor = 0;

        private string m_ipwave = "";

        private int m_portwave = 0;

        private string m_ipdoubleccd = "";

        private int m_portdoubleccd = 0;

        /// <summary>
        /// Defaults until a start overwrites them from the configuration.
        /// </summary>
        private int m_gauge = 10;

        private double m_step = 1.0;

        /// <summary>
        /// True means stopped. It starts true so the first start is allowed, and is set again by
        /// stop or by a failed connect in any thread.
        /// </summary>
        private bool m_exitthread = true;

        /// <summary>
        /// The worker threads of the last start.
        /// </summary>
        private List<Thread> m_threads = new List<Thread>();

        /// <summary>
        /// Created and nulled by the worker threads; action uses the motor socket to send commands.
        /// </summary>
        private Socket m_socketmotor = null;

        private Socket m_socketwave = null;

        private Socket m_socketdoubleccd = null;

        private string m_equipname = null;

        /// <summary>
        /// Auto-run handshake: m_autorundata enables steps, m_motormove1step marks a step awaiting
        /// arrival, and m_queryccd marks an arrival awaiting a CCD record.
        /// </summary>
        private bool m_autorundata = false;

        private bool m_motormove1step = false;

        /// <summary>
        /// Number of valid bytes in m_buffer, kept between wave cycles.
        /// </summary>
        private int m_len = 0;

        /// <summary>
        /// Three frames long, so up to two frames' worth of leftover plus one full read fits.
        /// </summary>
        private byte[] m_buffer = new byte[32640];

        /// <summary>
        /// Holds the last complete frame; its reference is handed out through wavehandle.
        /// </summary>
        private byte[] m_frame = new byte[10880];

        /// <summary>
        /// Waveform channel, 1 by default.
        /// </summary>
        private int m_channel = 1;

        private bool m_queryccd = false;
    }
}
