/*
 * Drives a sensor over TCP and turns its front and end position frames into one measured value.
 * The open action reads the device's _configuration.json file and connects. It then starts
 * receivingdata on its own thread and loads the two coefficient files. The receive thread parses
 * each chunk with tackledata and raises dataevent on channel 通道1. m_exitthread is the shared
 * closed flag: the close action only sets it, and the receive thread then shuts the socket and
 * clears m_tcpclient. Calibration changes m_modifyvalue from the latest reading and writes it back
 * into the configuration file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Collections.Generic;

namespace cynovia
{
    public class equip_daltetra_2918ccddouble : equip_interface
    {
        public event definedelegate.logdelegate logevent = null;
        public event definedelegate.datadelegate dataevent = null;
        public event definedelegate.controlpaneldelegate controlpanelevent = null;
        public event definedelegate.statedelegate stateevent = null;
        private string m_equipname = null;
        private System.Net.Sockets.Socket m_tcpclient = null;
        /// <summary>
        /// True while closed. It starts true, so the device begins closed, and state() reports from
        /// this flag alone.
        /// </summary>
        private bool m_exitthread = true;
        private Thread m_threadreceive = null;
        /// <summary>
        /// Polynomial coefficients for the front and end positions, constant term first; tackledata
        /// indexes five of each.
        /// </summary>
        private List<double> m_front = new List<double>();
        private List<double> m_end = new List<double>();
        /// <summary>
        /// Rolling history of computed values, trimmed to the newest 4000.
        /// </summary>
        private List<double> m_values = new List<double>();
        /// <summary>
        /// Added to end minus front; replaced by the gauge field on open.
        /// </summary>
        private double m_gauge = 10.0;
        /// <summary>
        /// Calibration offset added to every nonzero result; persisted as the modify field.
        /// </summary>
        private double m_modifyvalue = 0.0;
        /// <summary>
        /// Latest value from tackledata, where 0 means no valid reading; the calibrate action works
        /// from it.
        /// </summary>
        private double m_currentvalue = 0.0;

        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }
        /// <summary>
        /// These are the only names action() handles: open, close, calibrate to, and clear
        /// calibration.
        /// </summary>
        public List<string> actions()
        {
            List<string> actions = new List<string>() { "通讯打开", "通讯关闭", "校准到", "清除校准" };
            return actions;
        }
        public bool actionhasparameter(string actionname)
        {
            if (actionname == "校准到") return true;
            return false;
        }
        /// <summary>
        /// Only the calibrate action takes a parameter, the target value, which is entered in the
        /// window returned here; any other name gets null.
        /// </summary>
        public Window actionparameterpage(string actionname)
        {
            if (actionname == "校准到") return new equip_daltetra_1708ccddouble_modifyto();
            return null;
        }
        public Window configurationpage()
        {
            return new equip_daltetra_2918ccddouble_configuration(m_equipname);
        }
        /// <summary>
        /// Rereads the configuration and applies coefficients, gauge and modify only while a socket
        /// exists. The ip and port are only logged and take effect on the next open. A missing
        /// field or a parse error is logged, and any values not yet reached stay as they were.
        /// </summary>
        public void updateconfiguration()
        {
            try
            {
                JObject joconfiguration = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    joconfiguration = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                }
                if (joconfiguration != null)
                {
                    if (m_tcpclient != null)
                    {
                        readcofficient(joconfiguration["front"].ToString(), joconfiguration["end"].ToString());
                        m_gauge = double.Parse(joconfiguration["gauge"].ToString());
                        m_modifyvalue = double.Parse(joconfiguration["modify"].ToString());
                        if (logevent != null)logevent(m_equipname + "先关闭,更新配置后重新打开通讯端口" + joconfiguration["ip"].ToString() + ":" + joconfiguration["port"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                if (logevent != null) logevent(ex.Message.ToString());
            }
        }
        /// <summary>
        /// Runs one named action. It returns false only when opening an open link or closing a
        /// closed one. Other failures are logged and still return true, as do unknown names.
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "通讯打开")
            {
                if (!m_exitthread)//不是关闭状态
                {
                    if (logevent != null) logevent(m_equipname + "无法打开通讯,因为已经打开");
                    return false;
                }
                // A receive thread still leaving after a close ends first, so it closes its own
                // socket and not the new one.
                if (m_threadreceive != null) m_threadreceive.Join();
                try
                {
                    JObject joconfiguration = null;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        joconfiguration = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                    }
                    if (joconfiguration != null)
                    {
                        // Connect blocks. If it throws, m_exitthread stays true, so the catch
                        // below reports the closed state.
                        m_tcpclient = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                        System.Net.EndPoint iep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(joconfiguration["ip"].ToString()), int.Parse(joconfiguration["port"].ToString()));
                        m_tcpclient.Connect(iep);

                        // The flag is cleared before the thread starts; otherwise receivingdata
                        // would see it set and exit at once.
                        m_exitthread = false;
                        m_threadreceive = new Thread(new ThreadStart(receivingdata));
                        m_threadreceive.Name = m_equipname + "双沿CCD内部接收线程";
                        m_threadreceive.Start();

                        readcofficient(joconfiguration["front"].ToString(), joconfiguration["end"].ToString());
                        m_gauge = double.Parse(joconfiguration["gauge"].ToString());
                        m_modifyvalue = double.Parse(joconfiguration["modify"].ToString());
                        if (stateevent != null) stateevent(m_equipname, state());
                        if (logevent != null)logevent(m_equipname + "打开通讯端口" + joconfiguration["ip"].ToString() + ":" + joconfiguration["port"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    if (stateevent != null) stateevent(m_equipname, state());
                    if (logevent != null)logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "通讯关闭")
            {
                if (m_exitthread)//已经关闭状态
                {
                    if (logevent != null) logevent(m_equipname + "无法关闭通讯,因为已经处于关闭状态");
                    return false;
                }
                m_exitthread = true;
                // state() already reports closed from the flag, so listeners hear closed before
                // the receive thread has exited.
                if (stateevent != null) stateevent(m_equipname, state());
                if (logevent != null) logevent(m_equipname + "关闭通讯端口");
            }
            else if (actionname == "校准到")
            {
                if (logevent != null) logevent(m_equipname + "校准到" + actionparameter);
                try
                {
                    // Shifts the offset so the latest reading becomes the target, e.g. reading
                    // 12.340 with target 12.300 changes modify by -0.040.
                    // A reading of 0 is no reading; calibrating against it is refused.
                    if (m_currentvalue == 0) throw new Exception(m_equipname + "没有读数,无法校准");
                    double delta = double.Parse(actionparameter) - m_currentvalue;
                    m_modifyvalue += delta;

                    // The new offset is kept in memory even if rewriting the file below fails.
                    JObject joconfiguration = null;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        joconfiguration = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                    }
                    if (joconfiguration != null)
                    {
                        // Stored as a string with three decimals, e.g. a delta of -0.04 from zero
                        // becomes "-0.040"; double.Parse reads it back on open.
                        joconfiguration["modify"] = m_modifyvalue.ToString("f3");
                        // StreamWriter overwrites the whole file with the edited object, which
                        // still holds all the other fields.
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        using (JsonTextWriter writer = new JsonTextWriter(sw))
                        {
                            writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                            joconfiguration.WriteTo(writer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logevent != null) logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "清除校准")
            {
                if (logevent != null) logevent(m_equipname + "清除校准");
                try
                {
                    // The in-memory offset resets first, so readings lose the offset even if the
                    // file write fails.
                    m_modifyvalue = 0.0;

                    JObject joconfiguration = null;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        joconfiguration = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                    }
                    if (joconfiguration != null)
                    {
                        joconfiguration["modify"] = m_modifyvalue.ToString("f3");
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        using (JsonTextWriter writer = new JsonTextWriter(sw))
                        {
                            writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                            joconfiguration.WriteTo(writer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logevent != null) logevent(ex.Message.ToString());
                }
            }
            return true;
        }
        /// <summary>
        /// Every action completes inside action(), so nothing is ever pending.
        /// </summary>
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }
        public Window controlpanel()
        {
            // Each call builds a new window bound to this device.
            return new equip_daltetra_2918ccddouble_controlpanel(this);
        }

        /// <summary>
        /// Receive loop: it polls for 5 microseconds, reads up to 4096 bytes, then sleeps 10 ms,
        /// until m_exitthread is set or the peer closes. Exceptions inside the loop, including
        /// those from tackledata, are swallowed and the loop keeps going.
        /// </summary>
        private void receivingdata()
        {
            while(!m_exitthread)
            {
                try
                {
                    if (m_tcpclient.Poll(5, System.Net.Sockets.SelectMode.SelectRead))
                    {
                        byte[] btsrecv = new byte[4096];
                        int nrecv = m_tcpclient.Receive(btsrecv);
                        // Readable with nothing to read: the sensor has closed the link.
                        if (nrecv == 0) break;
                        tackledata(btsrecv, nrecv);
                    }
                }
                catch
                { }
                Thread.Sleep(10);
            }
            // The socket is closed here on the receive thread, not in the close action, so the
            // close action returns before the socket is actually closed. A link the sensor closed
            // leaves the device reporting closed.
            if (!m_exitthread)
            {
                m_exitthread = true;
                if (stateevent != null) stateevent(m_equipname, state());
            }
            // Shutdown can throw when the link is already gone; Close still runs after it.
            try { m_tcpclient.Shutdown(System.Net.Sockets.SocketShutdown.Both); }
            catch (System.Net.Sockets.SocketException) { }
            m_tcpclient.Close();
            // With m_tcpclient cleared, updateconfiguration treats the device as closed.
            m_tcpclient = null;
        }
        /// <summary>
        /// Scans one received chunk for frames led by 0xff and converts each to a value. It raises
        /// dataevent once per chunk with the last value, even when the chunk held no frame.
        /// </summary>
        private void tackledata(byte[] bytes, int len)
        {
            // Frames are 8 bytes starting with 0xff; stopping 7 short keeps a whole frame, and the
            // reads of bytes i+1 to i+4, inside the received data.
            len -= 7;
            for (int i = 0; i < len; ++i)
            {
                if (bytes[i] == 0xff)
                {
                    // Each position is two bytes weighted by 128, e.g. 0x02 then 0x10 give
                    // 2*128+16 = 272.
                    int posfront = (int)(bytes[i + 1] * 128 + bytes[i + 2]);
                    int posend = (int)(bytes[i + 3] * 128 + bytes[i + 4]);

                    // Fourth-degree polynomial c0 + c1*p + c2*p^2 + c3*p^3 + c4*p^4. Fewer than
                    // five coefficients throw here, which abandons the rest of the chunk without a
                    // dataevent.
                    double xfront = Math.Pow((double)posfront, 0f) * m_front[0] + Math.Pow((double)posfront, 1f) * m_front[1] + Math.Pow((double)posfront, 2f) * m_front[2] + Math.Pow((double)posfront, 3f) * m_front[3] + Math.Pow((double)posfront, 4f) * m_front[4];
                    double xend = Math.Pow((double)posend, 0f) * m_end[0] + Math.Pow((double)posend, 1f) * m_end[1] + Math.Pow((double)posend, 2f) * m_end[2] + Math.Pow((double)posend, 3f) * m_end[3] + Math.Pow((double)posend, 4f) * m_end[4];

                    // Example: xend 15.2, xfront 4.0 and gauge 10 give 21.2; with modify -0.04 the
                    // stored value is 21.16.
                    double result = xend - xfront + m_gauge;
                    // Results under 2 count as no reading and become 0, which skips the offset and
                    // blocks calibration.
                    if (result < 2f) result = 0.0;
                    if (result > 0.0) result += m_modifyvalue;
                    m_currentvalue = result;

                    m_values.Add(m_currentvalue);
                    // The oldest value is dropped, so at most 4000 are kept.
                    if (m_values.Count() > 4000) m_values.RemoveAt(0);

                    // Together with the loop's ++i this steps 8 bytes, past the whole frame.
                    i += 7;
                }
            }
            if (dataevent != null) dataevent(m_equipname, "通道1", 4, m_currentvalue);//数据通知
        }
        /// <summary>
        /// Loads one coefficient per line from the two file paths named in the configuration,
        /// constant term first. Each list is cleared just before its file is read. A parse error
        /// therefore leaves that list partly filled, and an error in the front file leaves the end
        /// list untouched.
        /// </summary>
        private void readcofficient(string front, string end)
        {
            try
            {
                using (StreamReader sr = new StreamReader(front))
                {
                    m_front.Clear();
                    // Peek returns -1 at end of file, which ends the loop.
                    while (sr.Peek() > 0)
                    {
                        string temp = sr.ReadLine();
                        m_front.Add(double.Parse(temp));
                    }
                }
                using (StreamReader sr = new StreamReader(end))
                {
                    m_end.Clear();
                    while (sr.Peek() > 0)
                    {
                        string temp = sr.ReadLine();
                        m_end.Add(double.Parse(temp));
                    }
                }
            }
            catch (Exception ex)
            {
                if (logevent != null) logevent(ex.Message.ToString());
            }
        }

        public List<string> inputs()
        {
            return new List<string>();
        }
        public List<string> outputs()
        {
            // The only output; dataevent reports under the same channel name.
            return new List<string>() { "通道1" };
        }
        /// <summary>
        /// Inputs are ignored, and inputs() lists none.
        /// </summary>
        public void input(string inputname,int category,object value)
        {
        }
        /// <summary>
        /// A socket still closing on the receive thread already counts as closed here.
        /// </summary>
        public string state()
        {
            if (m_exitthread) return "关闭";
            return "打开";
        }
        public void release()
        {
            // Closing goes through the close action; if the device is already closed, that action
            // only logs.
            action("通讯关闭", "");
        }
    }
}
