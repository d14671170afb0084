/*
 * Polls a Modbus device over TCP or a serial port and turns each register reply into named numeric
 * outputs. Opening reads the device's JSON configuration, connects, rebuilds the output list and
 * starts a background thread. Closing only clears the running flag, and that thread then closes
 * the connection itself. The flag m_exit is shared by the caller and the worker: it gates the
 * loop, answers state(), and the worker also sets it when a read fails. Each accepted reply is
 * walked output by output, and each decoded value goes out through dataevent under the output's
 * configured name.
 */
using cynovia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Windows;
using System.Threading;
using System.IO.Ports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace cynovia
{
    /// <summary>
    /// The host must call setequipname before configurationpage or 打开, since both use the name to
    /// find this device's configuration.
    /// </summary>
    public class equip_general_modbus : equip_interface
    {
        #region 字段

        private string m_equipname = null; //设备名字
        private string m_communication = ""; //tcp 或 com
        private SerialPort m_serialport = null; //串口类实例
        private Socket m_socket = null; //套节字类
        /// <summary>
        /// Poll period in milliseconds from the configuration; datareceive splits it into sleeps of
        /// at most one second.
        /// </summary>
        private int m_interval = 0;
        /// <summary>
        /// Modbus unit number, cast to a byte for each request; a reply is decoded only if its
        /// first byte equals it.
        /// </summary>
        private int m_equipnumber = 0;
        private int m_registeraddress = 0;
        /// <summary>
        /// Register count read each poll; it also fixes the reply length that datareceive accepts.
        /// </summary>
        private int m_registernum = 0;
        /// <summary>
        /// Rebuilt on every open from the numbered configuration keys; decoding walks the outputs
        /// in this order through the reply data.
        /// </summary>
        private ObservableCollection<equip_general_modbus_configuration.output> m_outputs = new ObservableCollection<equip_general_modbus_configuration.output>();
 
        private Thread m_thread = null;
        /// <summary>
        /// True while closed. It starts true so the first 打开 is allowed, and state() reports 打开
        /// only while it is false.
        /// </summary>
        private bool m_exit = true; //循环接收的线程退出

        #endregion


        #region 事件
        public event definedelegate.logdelegate logevent; //输出日志的委托
        public event definedelegate.datadelegate dataevent; //转发数据的委托
        public event definedelegate.controlpaneldelegate controlpanelevent; //输出控制消息的委托
        public event definedelegate.statedelegate stateevent; //输出设备状态的委托

        #endregion

        public void setequipname(string equipname) //定义设备名字,重要,必须调用
        {
            m_equipname = equipname;
        }


        public List<string> actions() //设备支持的操作
        {
            // The two names action() recognises: 打开 opens and 关闭 closes.
            return new List<string> { "打开", "关闭" };
        }
        public bool actionhasparameter(string actionname) //操作是否有额外参数
        {
            return false;

        }
        public Window actionparameterpage(string actionname) //如果有额外参数,额外参数页面
        {
            return null;
        }
        public Window configurationpage() //配置页面
        {
            return new equip_general_modbus_configuration(m_equipname);
        }


        /// <summary>
        /// Only logs; the configuration is read again at the next 打开, so a running device keeps its
        /// old settings until it is closed and reopened.
        /// </summary>
        public void updateconfiguration() //配置页面关闭后响应的
        {
            try
            {
                if (logevent != null)
                    logevent(m_equipname + "更新配置成功，重启该设备生效");
            }
            catch (Exception exc)
            {
                if (logevent != null)
                    logevent(exc.Message.ToString()); 
            }

        }
        /// <summary>
        /// Returns false only for 打开 while open or 关闭 while closed; an unknown name, or an open
        /// that fails and is logged, still returns true.
        /// </summary>
        public bool action(string actionname, string actionparameter) //操作的实现
        {
            if (actionname == "打开")
            {
                if (m_exit == false)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法再次打开,因为已经打开");
                    return false;
                }
                // A worker still leaving after a close ends first, so it closes its own connection
                // and not the new one.
                if (m_thread != null) m_thread.Join();
                try
                {
                    JObject root = null;
                    // The file name is the device name plus _configuration.json, resolved against
                    // the current directory, so setequipname must have been called first.
                    using (JsonTextReader jsontextreader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        root = (JObject)JToken.ReadFrom(jsontextreader);
                    }
                    if (root == null)
                        return true;
                   
                       
                    // Any value other than tcp selects the serial port branch.
                    m_communication =  root["communication"].ToString();


                        if (m_communication == "tcp")
                        {
                            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            // IPAddress.Parse and int.Parse throw on malformed values; the catch
                            // below logs the message and the device stays closed because m_exit is
                            // still true.
                            EndPoint point = new IPEndPoint(IPAddress.Parse(root["ip"].ToString()), int.Parse(root["port"].ToString())); //包含目标ip和目标端口 
                            m_socket.Connect(point);
                        }
                        else
                        {
                            m_serialport = new SerialPort(root["com"].ToString(),int.Parse(root["baud"].ToString()));
                            m_serialport.Open();
                        }

                        m_interval = int.Parse(root["interval"].ToString());
                        m_equipnumber = int.Parse(root["equipnumber"].ToString());
                        m_registeraddress = int.Parse(root["registeraddress"].ToString());
                        m_registernum = int.Parse(root["registernum"].ToString());
                        int outputnum = int.Parse(root["outputnum"].ToString());
                        // Cleared before refilling, so a reopen with fewer outputs keeps none of
                        // the old names.
                        m_outputs.Clear();
                        // Keys are numbered from 1, so outputnum 3 reads outputname1 to
                        // outputname3 and the matching outputregisternum and outputcategory keys.
                        for (int i = 1; i <= outputnum; i++)
                        {
                            equip_general_modbus_configuration.output output = new equip_general_modbus_configuration.output();
                            output.outputname = root["outputname"+i].ToString();
                            output.registernum = root["outputregisternum"+i].ToString();
                            output.category = root["outputcategory"+i].ToString();
                            m_outputs.Add(output);
                        }

                        // Set only after every configuration value has parsed, so a failure above
                        // leaves the device closed and no thread started.
                        m_exit = false;
                        m_thread = new Thread(datareceive); //启动线程循环接受
                        m_thread.Start();


                        if (stateevent != null)
                            stateevent(m_equipname, state());
                        if (logevent != null)
                            logevent(m_equipname + "打开");
                }
                catch (Exception exc)
                {
                    if (logevent != null)
                        logevent(exc.Message.ToString());
                }
               

            }
            else if (actionname == "关闭")
            {
                if (m_exit == true)
                {
                    if (logevent != null)
                        logevent(m_equipname + "无法关闭,因为已经处于关闭状态");
                    return false;
                }

                // Only signals the worker. It sees the flag at its next loop check or between
                // sleep slices, then closes the port or socket and logs its exit.
                m_exit = true;
                if (stateevent != null)
                    stateevent(m_equipname, state());
                if (logevent != null)
                    logevent(m_equipname + "关闭");
            }


            return true;
        }
        public bool actionaccomplished(string actionname, string actionparameter) //操作是否完成,完成后,界面才能进行操作
        {
            return true;
        }
        public Window controlpanel() //控制界面
        {
           return new equip_general_modbus_controlpanel(this);
        }


        /// <summary>
        /// Runs on its own thread from 打开 until m_exit is true. Each round sends one read request,
        /// waits, reads once, decodes a matching reply, then sleeps for the interval.
        /// </summary>
        private void datareceive()
        {
            // With interval 500, sleepnum is 0 and sleepdelay stays 500. With interval 3000,
            // sleepdelay becomes 1000 and sleepnum 3, so the wait is cut into one-second slices
            // that each let a close be noticed.
            int sleepdelay = m_interval;
            int sleepcount = 0;
            int sleepnum = m_interval / 1000;
            if (sleepnum >= 1)
            {
                sleepdelay = 1000;
            }


            // Reused every round; only its first bufflen bytes belong to the current reply.
            byte[] buffpiece = new byte[1024];
            while (m_exit == false)
            {
               
                
                try
                {

                    int bufflen = 0;

                    if (m_communication == "tcp")
                    {
                        modbus.modbusviatcp_readmultiregister(m_socket, (byte)m_equipnumber, (short)m_registeraddress, (short)m_registernum);
                        // Fixed wait so the reply can arrive before the single read of what has
                        // arrived. A reply split across reads, or none, fails the length check
                        // below and is dropped.
                        System.Threading.Thread.Sleep(100);
                        bufflen = m_socket.Available > 0 ? m_socket.Receive(buffpiece, 0, 1024, SocketFlags.None) : 0;
                    }
                    else
                    {
                        modbus.modbusviacom_readmultiregister(m_serialport, (byte)m_equipnumber, (short)m_registeraddress, (short)m_registernum);
                        System.Threading.Thread.Sleep(100);
                        bufflen = m_serialport.BytesToRead > 0 ? m_serialport.Read(buffpiece, 0, 1024) : 0;
                    }

                       
                   
                    // Expects a unit byte, a function byte, a byte count, two bytes per register
                    // and a two-byte check, so 4 registers give 4*2+5 = 13 bytes.
                    int standlen = m_registernum * 2 + 5;
                    if (bufflen == standlen)
                    {
                        // Only a reply from the configured unit with function code 3 is decoded;
                        // anything else is skipped for this round.
                        if (buffpiece[0] == m_equipnumber && buffpiece[1] == 3)
                        {
                            // Register data starts after the unit, function and byte-count bytes.
                            int pos = 3;
                            // An output whose registernum is neither 1 nor 2 emits nothing and
                            // does not move pos.
                            for (int i = 0; i < m_outputs.Count(); i++)
                            {
                                double result;
                                //字对象
                                if (int.Parse(m_outputs[i].registernum) == 1)
                                {
                                    // One register is read as an unsigned big-endian 16-bit value,
                                    // so bytes 0x01 0x2C give 300.
                                    result = (buffpiece[pos] << 8) + buffpiece[pos + 1];
                                    if (dataevent != null)
                                        dataevent(m_equipname, m_outputs[i].outputname, (int)definedelegate.datacategory.datadouble, result);
                                    pos = pos + 2;
                                }
                                else if (int.Parse(m_outputs[i].registernum) == 2)
                                {
                                    if (m_outputs[i].category == "float")
                                    {
                                        // Two-register floats are decoded by hand as IEEE 754
                                        // single, high word first. p1 holds the sign bit, the 8
                                        // exponent bits (z) and the top 7 mantissa bits (x); p2
                                        // holds the low 16 mantissa bits. For example, 0x3F80
                                        // 0x0000 gives sign 0, z 127, t 0, so the result is 1.0.
                                        // Exponent 0 holds zero and the denormals, which take
                                        // 2^-126 and no leading 1.
                                        int p1 = ((buffpiece[pos] << 8) + buffpiece[pos + 1]);
                                        int p2 = ((buffpiece[pos + 2] << 8) + buffpiece[pos + 3]);
                                        int sign = p1 / 32768;
                                        int y = p1 % 32768;
                                        int z = y / 128;
                                        int x = y % 128;

                                        float t = (float)(x * Math.Pow(2, 16) + p2) / (float)(Math.Pow(2, 23));

                                        result = (float)Math.Pow(-1, sign) * (float)Math.Pow(2, z == 0 ? -126 : z - 127) * (t + (z == 0 ? 0 : 1));

                                        if (dataevent != null)
                                            dataevent(m_equipname, m_outputs[i].outputname, (int)definedelegate.datacategory.datadouble, result);
                                    }
                                    else if (m_outputs[i].category == "int" || m_outputs[i].category == "add")
                                    {
                                        // The second register becomes the high word, so registers
                                        // 0x0001 then 0x0002 give 0x00020001 = 131073.
                                        result = (buffpiece[pos + 2] << 24) + (buffpiece[pos + 3] << 16) + (buffpiece[pos] << 8) + buffpiece[pos + 1];
                                        if (dataevent != null)
                                            dataevent(m_equipname, m_outputs[i].outputname, (int)definedelegate.datacategory.datadouble, result);
                                    }
                                    // Skips both registers even when the category is not float,
                                    // int or add and nothing was emitted.
                                    pos = pos + 4;
                                }

                               
                            }
                        }
                    }
                    // The first sleep always happens. The loop then adds sleepnum more slices, so
                    // interval 3000 waits one slice plus three, checking m_exit after each added
                    // slice.
                    System.Threading.Thread.Sleep(sleepdelay);
                    sleepcount = 0;
                    while (sleepcount < sleepnum)
                    {
                        System.Threading.Thread.Sleep(sleepdelay);
                        sleepcount++;
                        if (m_exit == true)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A dropped link or failed port ends the loop; the device reports closed.
                    if (logevent != null)
                        logevent(ex.Message.ToString());
                    m_exit = true;
                    if (stateevent != null)
                        stateevent(m_equipname, state());
                }


            }

           


        


            // Cleanup runs only on this thread after the loop exits, after a close or a failure.
            if (m_communication == "tcp")
            {
                // Nulled after closing; the next 打开 joins this thread before it creates a new
                // instance.
                if (m_socket != null)
                {
                    m_socket.Close();
                    m_socket = null;
                }
            }
            else
            {
                if (m_serialport != null)
                {
                    m_serialport.Close();
                    m_serialport = null;
                }
            }
            

            if (logevent != null)
                logevent(m_equipname + "退出循环接收线程");
        }

        public List<string> inputs() //设备支持的输入
        {
            return new List<string> { };
        }
        /// <summary>
        /// Names come from the last 打开, so before the first open the list is empty.
        /// </summary>
        public List<string> outputs() //设备产生的输出
        {
            List<string> outs = new List<string>();
            foreach (equip_general_modbus_configuration.output output in m_outputs)
                outs.Add(output.outputname);
            return outs;
        }
        public void input(string inputname, int category, object value) //输入实现
        {
        }
        /// <summary>
        /// Reads only m_exit, so the answer changes as soon as 关闭 sets the flag, before the worker
        /// has closed the connection.
        /// </summary>
        public string state() //查询当前状态,该函数会被自动调用,用于相应外界对设备状态的查询
        {
            if (m_exit == false)
                return "打开";
            else
                return "关闭";
        }
        /// <summary>
        /// Goes through 关闭, so releasing a device that is already closed logs a refusal. A running
        /// worker still closes the connection itself.
        /// </summary>
        public void release() //释放资源,设备被杀死之前,会自动调用,用于释放资源
        {
            action("关闭",""); 
        }
    }
}
