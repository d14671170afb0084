/*
 * Drives a two-edge sensor over TCP. The open action reads a per-device JSON settings file,
 * connects, starts a background receive thread, then loads two coefficient tables and the gauge
 * and offset values. The receive thread polls the socket and hands each chunk to tackledata, which
 * turns frames that begin with a header byte into readings. When the thread exits it closes the
 * socket itself. The exit flag is shared by the caller's thread and the receive thread: false
 * means open, and the close action only sets it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;

namespace cynovia
{
    public class equip_daltetra_1708ccddouble : equip_interface
    {
        /// <summary>
        /// Also forms the settings file name, the device name plus _configuration.json, which open
        /// reads and both calibration actions rewrite.
        /// </summary>
        string m_equipname = null;

        Socket m_tcpclient = null;
        /// <summary>
        /// Starts true, so a new instance reports closed. A successful open clears it; close sets
        /// it again, and so does the receive thread when the link drops.
        /// </summary>
        bool m_exitthread = true;
        Thread m_threadreceive = null;

        /// <summary>
        /// Polynomial coefficients, constant term first, read one per line from the files named by
        /// the front and end settings; tackledata uses the first five of each.
        /// </summary>
        List<double> m_front = new List<double>();
        List<double> m_end = new List<double>();

        /// <summary>
        /// Rolling history of readings, kept at 4000 entries at most by dropping the oldest.
        /// </summary>
        List<double> m_values = new List<double>();

        /// <summary>
        /// Added to every end-minus-front difference; replaced by the gauge setting on open.
        /// </summary>
        double m_gauge = 10.0;
        /// <summary>
        /// Calibration offset added to readings above zero. It is loaded on open and changed by the
        /// two calibration actions.
        /// </summary>
        double m_modifyvalue = 0.0;

        /// <summary>
        /// Last reading from tackledata. Here 0 means no valid reading, and it blocks calibration.
        /// </summary>
        double m_currentvalue = 0.0;

        //事件声明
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
            return new List<string>
            {
                "通讯打开",
                "通讯关闭",
                "校准到",
                "清除校准"
            };
        }
        /// <summary>
        /// Only the calibrate action takes a parameter, and actionparameterpage supplies the window
        /// for entering it.
        /// </summary>
        public bool actionhasparameter(string actionname)
        {
            if (actionname == "校准到") return true;
            return false;
        }
        public Window actionparameterpage(string actionname)
        {
            if (actionname == "校准到") return new equip_daltetra_1708ccddouble_modifyto();
            return null;
        }

        public Window configurationpage()
        {
            return new equip_daltetra_1708ccddouble_configuration(m_equipname);
        }

        public void updateconfiguration()
        {
            try
            {
                logevent?.Invoke(m_equipname + "重启后更新配置");
            }
            catch { }
        }

        /// <summary>
        /// Returns false only for open while already open or close while already closed. Every
        /// other outcome, failures included, is logged and returns true.
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "通讯打开")
            {
                if (m_exitthread == false)
                {
                    logevent?.Invoke(m_equipname + "无法打开通讯,因为已经打开");
                    return false;
                }
                // A receive thread still leaving after a close ends first, so it closes its own
                // socket and not the new one.
                m_threadreceive?.Join();
                try
                {
                    JObject configuration = null;
                    using (JsonTextReader input = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                        configuration = (JObject)JToken.ReadFrom(input);
                    if (configuration != null)
                    {
                        // The socket and thread are created only after the settings file parses; a
                        // missing file or key throws into the catch below.
                        m_tcpclient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        EndPoint point = new IPEndPoint(System.Net.IPAddress.Parse(configuration["ip"].ToString()), int.Parse(configuration["port"].ToString()));
                        m_tcpclient.Connect(point);
                        m_exitthread = false;
                        m_threadreceive = new Thread(receivingdata) { Name = m_equipname + "双沿CCD内部接收线程" };
                        m_threadreceive.Start();
                        readcofficient(configuration["front"].ToString(), configuration["end"].ToString());
                        // Gauge and modify are stored as text in the settings file and parsed
                        // here.
                        m_gauge = double.Parse(configuration["gauge"].ToString());
                        m_modifyvalue = double.Parse(configuration["modify"].ToString());
                        stateevent?.Invoke(m_equipname, state());
                        logevent?.Invoke(m_equipname + "打开通讯端口" + configuration["ip"].ToString() + ":" + configuration["port"].ToString());
                    }
                }
                catch (Exception ex)
                {
                    // State is reported on failure too, so listeners learn whether the flag was
                    // cleared before the error.
                    stateevent?.Invoke(m_equipname, state());
                    logevent?.Invoke(ex.Message.ToString());
                }
            }
            else if (actionname == "通讯关闭")
            {
                if (m_exitthread == true)
                {
                    logevent?.Invoke(m_equipname + "无法关闭通讯,因为已经处于关闭状态");
                    return false;
                }
                // Only signals the receive thread, which closes the socket once its loop next
                // checks the flag, roughly every 10 ms.
                m_exitthread = true;
                stateevent?.Invoke(m_equipname, state());
                logevent?.Invoke(m_equipname + "关闭通讯端口");
            }
            else if (actionname == "校准到")
            {
                logevent?.Invoke(m_equipname + "校准到" + actionparameter);
                try
                {
                    // The correction adds the gap between the requested value and the current
                    // reading, e.g. target 10.000 with reading 9.985 adds 0.015 to the offset.
                    // A reading of 0 is no reading; calibrating against it is refused.
                    if (m_currentvalue == 0) throw new Exception(m_equipname + "没有读数,无法校准");
                    double savemodibyvalue = double.Parse(actionparameter) - m_currentvalue;
                    m_modifyvalue += savemodibyvalue;
                    JObject configuration = null;
                    using (JsonTextReader input = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                        configuration = (JObject)JToken.ReadFrom(input);
                    if (configuration != null)
                    {
                        // Saved with three decimals: an offset of 0.0153 is written as 0.015,
                        // while the in-memory value keeps full precision until the next open
                        // reloads it.
                        configuration["modify"] = m_modifyvalue.ToString("f3");
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        using (JsonTextWriter jw = new JsonTextWriter(sw))
                        {
                            jw.Formatting = Formatting.Indented;
                            configuration.WriteTo(jw);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logevent?.Invoke(ex.Message.ToString());
                }
            }
            else if (actionname == "清除校准")
            {
                logevent?.Invoke(m_equipname + "清除校准");
                try
                {
                    // Reset in memory first, so readings lose the offset even if rewriting the
                    // file fails.
                    m_modifyvalue = 0.0;
                    JObject configuration = null;
                    using (JsonTextReader input = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                        configuration = (JObject)JToken.ReadFrom(input);
                    if (configuration != null)
                    {
                        configuration["modify"] = m_modifyvalue.ToString("f3");
                        using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                        using (JsonTextWriter jw = new JsonTextWriter(sw))
                        {
                            jw.Formatting = Formatting.Indented;
                            configuration.WriteTo(jw);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logevent?.Invoke(ex.Message.ToString());
                }
            }

            return true;
        }
        /// <summary>
        /// Every action counts as finished as soon as action returns.
        /// </summary>
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }
        public Window controlpanel()
        {
            return new equip_daltetra_1708ccddouble_controlpanel(this);
        }

        private void receivingdata()
        {
            while (m_exitthread == false)
            {
                try
                {
                    // Waits at most 5 microseconds; the 10 ms sleep below paces the loop.
                    if (m_tcpclient.Poll(5, SelectMode.SelectRead) == true)
                    {
                        // Bytes are not kept between reads, so each chunk is parsed on its own.
                        byte[] bytes = new byte[4096];
                        int len = m_tcpclient.Receive(bytes);
                        // Readable with nothing to read: the sensor has closed the link.
                        if (len == 0) break;
                        tackledata(bytes, len);
                    }
                }
                catch { }
                Thread.Sleep(10);
            }
            // Cleanup runs on this thread, after the loop sees the exit flag or the sensor closed
            // the link; in the latter case the device reports closed.
            if (m_exitthread == false)
            {
                m_exitthread = true;
                stateevent?.Invoke(m_equipname, state());
            }
            try { m_tcpclient.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            m_tcpclient.Close();
            m_tcpclient = null;
        }
        /// <summary>
        /// Scans for frame headers; a header is followed by six bytes, and the last six bytes of
        /// the buffer are never taken as a header so indexes up to i+6 stay inside the buffer.
        /// </summary>
        private void tackledata(byte[] bytes, int len)
        {
            len = len - 6;
            for (int i = 0; i < len; ++i)
            {
                if (bytes[i] == 0xFA || bytes[i] == 0xFD || bytes[i] == 0xFE)
                {
                    // Each edge position is two bytes, the first weighted by 128; for example,
                    // 0x03 then 0x10 gives 3*128+16 = 400.
                    int lf = (int)bytes[i + 1] * 128 + (int)bytes[i + 2];
                    int rt = (int)bytes[i + 3] * 128 + (int)bytes[i + 4];
                    // Evaluates c0 + c1*x + c2*x^2 + c3*x^3 + c4*x^4 over the table. A table with
                    // fewer than five coefficients throws, and the receive loop's catch swallows
                    // it.
                    var calresultfront = (Math.Pow(lf, 0) * m_front[0]) +
                                         (Math.Pow(lf, 1) * m_front[1]) +
                                         (Math.Pow(lf, 2) * m_front[2]) +
                                         (Math.Pow(lf, 3) * m_front[3]) +
                                         (Math.Pow(lf, 4) * m_front[4]);
                    var calresultend = (Math.Pow(rt, 0) * m_end[0]) +
                                       (Math.Pow(rt, 1) * m_end[1]) +
                                       (Math.Pow(rt, 2) * m_end[2]) +
                                       (Math.Pow(rt, 3) * m_end[3]) +
                                       (Math.Pow(rt, 4) * m_end[4]);
                    // For example, front 1.2, end 3.5 and gauge 10 give 12.3. A result under 2.0
                    // counts as no reading and is forced to 0, and only results above zero get the
                    // offset.
                    double calresult = calresultend - calresultfront + m_gauge;
                    if (calresult < 2.0) calresult = 0.0;
                    if (calresult > 0) calresult += m_modifyvalue;
                    m_currentvalue = calresult;
                    m_values.Add(m_currentvalue);
                    if (m_values.Count() > 4000) m_values.RemoveAt(0);
                    // Together with the loop's ++i, this steps past the header and its six bytes.
                    i += 6;
                }
                else if (bytes[i] == 0xFB || bytes[i] == 0xFC || bytes[i] == 0xF8)
                {
                    // These headers record a zero reading without decoding the following bytes.
                    m_currentvalue = 0;
                    m_values.Add(m_currentvalue);
                    if (m_values.Count() > 4000) m_values.RemoveAt(0);
                    i += 6;
                }
            }
            // Fires once per chunk with the last reading. A chunk without any header repeats the
            // previous value.
            dataevent?.Invoke(this.m_equipname, "通道1",4, m_currentvalue);
         }
        /// <summary>
        /// Replaces each table with the numbers in its file, front first, then end. The first line
        /// that fails to parse stops reading and is logged.
        /// </summary>
        private void readcofficient(string front, string end)
        {
            try
            {
                using (StreamReader sr = new StreamReader(front))
                {
                    m_front.Clear();
                    // Peek returns -1 at the end of the stream, which ends the loop.
                    while (sr.Peek() > 0)
                    {
                        string line = sr.ReadLine();
                        m_front.Add(double.Parse(line));
                    }
                }
                using (StreamReader sr = new StreamReader(end))
                {
                    m_end.Clear();
                    while (sr.Peek() > 0)
                    {
                        string line = sr.ReadLine();
                        m_end.Add(double.Parse(line));
                    }
                }
            }
            catch (Exception ex)
            {
                logevent?.Invoke(ex.Message.ToString());
            }
        }
        /// <summary>
        /// No inputs are declared, and input ignores whatever it receives.
        /// </summary>
        public List<string> inputs()
        {
            List<string> names = new List<string>();
            return names;
        }
        /// <summary>
        /// The single output matches the channel name that dataevent reports.
        /// </summary>
        public List<string> outputs()
        {
            List<string> names = new List<string>()
            {
                "通道1"
            };
            return names;
        }
        public void input(string inputname, int category, object value)
        {
        }
        /// <summary>
        /// Reports open whenever the exit flag is false.
        /// </summary>
        public string state()
        {
            if (m_exitthread != true)
                return "打开";
            else
                return "关闭";
        }
        /// <summary>
        /// If already closed, this only logs the refusal.
        /// </summary>
        public void release()
        {
            action("通讯关闭", "");
        }
    }
}
