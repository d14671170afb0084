/*
 * Runs a configurable device that reads its settings from a JSON file when opened, connects over
 * TCP or a serial port, and decodes fixed-width numbers from what arrives. action handles "打开",
 * which reads the file, connects and starts the receive thread, and "关闭", which only clears the
 * run flag. datareceive polls the connection, finds the configured header in each read, walks the
 * output list to publish each value through dataevent, and closes the connection itself when it
 * leaves. m_exit is the only flag shared by both threads: it drives the loop and is what state()
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.IO.Ports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace cynovia
{
    public class equip_general_protocol : equip_interface
    {
        #region 设备基本信息
        /// <summary>
        /// 设备名称
        /// </summary>
        private string m_equipname = null;
        #endregion
        #region 设备参数
        private string m_communication = "";            //通信方式，com or tcp
        private SerialPort m_serialport = null;             //串口
        private Socket m_socket = null;                 //tcp
        private int m_interval = 0;
        private byte[] m_head = null;
        private int m_dataindex = 0;
        /// <summary>
        /// Filled from the configuration on each open and read by the receive thread: its order
        /// fixes the order, and so the offsets, in which values are decoded from a read.
        /// </summary>
        private ObservableCollection<equip_general_protocol_configuration.output> m_outputs = new ObservableCollection<equip_general_protocol_configuration.output>();
        #endregion
        #region 设备基本参数
        private Thread m_thread = null;
        /// <summary>
        /// True means closed. It starts true, the receive loop runs only while it is false, and
        /// both open and close test it to refuse a repeated request.
        /// </summary>
        private bool m_exit = true;
        #endregion
        #region 运行参数
        #endregion
        #region 设备事件
        public event definedelegate.logdelegate logevent;
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;
        #endregion
        #region 设备函数
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }
        public List<string> actions()
        {
            // The only two names action acts on; any other name does nothing and returns true.
            return new List<string> { "打开","关闭"};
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
            return new equip_general_protocol_configuration(m_equipname);
        }
        public void updateconfiguration()
        {
            try
            {
                // Only logs: nothing is cached, because each open reads the configuration file
                // again.
                if (logevent != null) logevent(m_equipname+"更新配置成功，重启该设备生效");
            }
            catch (Exception e)
            {
                if (logevent != null) logevent(e.Message.ToString());
            }
        }
        /// <summary>
        /// 执行命令行器
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            // Returns false only for a repeated open or close. A failed open is logged by the
            // catch and still reaches the final return true.
            if (actionname == "打开")
            {
                if (!m_exit)
                {
                    if (logevent != null) logevent(m_equipname + "无法再次打开,因为已经打开");
                    return false;
                }
                // A receive thread still leaving after a close ends first, so it closes its own
                // connection and not the new one.
                if (m_thread != null) m_thread.Join();
                try
                {
                    JObject configurationobject = null;
                    // The file is named after the device, e.g. device "pump1" reads
                    // "pump1_configuration.json", relative to the current directory. A missing
                    // file throws into the catch below.
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        configurationobject = (JObject)JToken.ReadFrom(reader);
                    }
                    if (configurationobject != null)
                    {
                        // A missing key gives a null token, so ToString throws into the catch;
                        // m_exit is cleared only after every key has been read, so such a failure
                        // leaves state() at closed.
                        m_communication = configurationobject["communication"].ToString();
                        // Any value other than "tcp" selects the serial port, read from the "com"
                        // and "baud" keys.
                        if (m_communication == "tcp")
                        {
                            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            EndPoint point = new IPEndPoint(IPAddress.Parse(configurationobject["ip"].ToString()), int.Parse(configurationobject["port"].ToString()));
                            m_socket.Connect(point);
                        }
                        else
                        {
                            m_serialport = new SerialPort(configurationobject["com"].ToString()
                                 , int.Parse(configurationobject["baud"].ToString()));
                            m_serialport.Open();
                        }
                        m_interval=int.Parse(configurationobject["interval"].ToString());
                        // The header is stored as a hex string and turned into bytes by
                        // communicationtool.stringtohexbyte; the receive loop searches each read
                        // for this byte sequence.
                        m_head = communicationtool.stringtohexbyte(configurationobject["head"].ToString());
                        m_dataindex = int.Parse(configurationobject["dataindex"].ToString());
                        int outputnum = int.Parse(configurationobject["outputnum"].ToString());
                        m_outputs.Clear();
                        // Output keys are numbered from 1: with outputnum 2 the keys read are
                        // outputname1, outputdatanum1, outputcategory1, then the same three with
                        // 2.
                        for (int i = 1; i <= outputnum; i++)
                        {
                            equip_general_protocol_configuration.output output = new equip_general_protocol_configuration.output();
                            output.outputname = configurationobject["outputname" + i].ToString();
                            output.datarnum = configurationobject["outputdatanum" + i].ToString();
                            output.category = configurationobject["outputcategory" + i].ToString();
  
                            m_outputs.Add(output);
                        }
                        // Cleared before the thread starts, or datareceive would find the flag set
                        // and leave at once.
                        m_exit = false;
                        m_thread = new Thread(datareceive);
                        m_thread.Start();


                        if (stateevent != null) stateevent(m_equipname, state());
                        if (logevent != null) logevent(m_equipname + "打开");
                    }
                }
                catch (Exception e)
                {
                    if (logevent != null) logevent(e.Message.ToString());
                }
            }
            else if (actionname == "关闭")
            {
                if (m_exit)
                {
                    if (logevent != null) logevent(m_equipname + "无法关闭,因为已经处于关闭状态");
                    return false;
                }
                // This only flags the thread. The socket or port is closed by datareceive once its
                // current sleep returns.
                m_exit = true;
                // Reports closed at once, although the receive thread may still be sleeping and
                // the connection still open.
                if (stateevent != null) stateevent(m_equipname, state());
                if (logevent != null) logevent(m_equipname + "关闭");
            }
           
            return true;
        }
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }
        /// <summary>
        /// 显示控制面板
        /// </summary>
        public Window controlpanel()
        {
            return new equip_general_protocol_controlpanel(this);
        }
        /// <summary>
        /// Runs on its own thread from open until m_exit is set or an exception occurs. Each pass
        /// makes one read of up to 1024 bytes, decodes only that read, with nothing carried over to
        /// the next pass, and then sleeps.
        /// </summary>
        private void datareceive()
        {
            int adjustinterval = m_interval;
            int sleeptimes=0;
            // Long intervals are split into one-second steps so a close is noticed within about a
            // second. For 500 ms the count is 0 and one 500 ms sleep is made; for 2500 ms the step
            // becomes 1000 ms and the count 2, so one fixed sleep is followed by up to two more,
            // each followed by an exit check.
            int adjustsleeptimes=m_interval/1000; //sleep scale for m_interval
            if(adjustsleeptimes>=1) adjustinterval=1000;

            // One buffer is reused for every read; bytes past recvbytes are left over from earlier
            // reads and are never decoded, because every width check below is against recvbytes.
            Byte[] data = new Byte[1024];
            try
            {
                while (!m_exit)
                {
                    int recvbytes = 0;
                    if(m_communication=="tcp")
                    {
                         // Only what has arrived is read, so a close is seen on a quiet line too.
                         recvbytes = m_socket.Available > 0 ? m_socket.Receive(data, 0, 1024, SocketFlags.None) : 0;
                    }
                    else
                    {
                         recvbytes = m_serialport.BytesToRead > 0 ? m_serialport.Read(data,0, 1024) : 0;
                    }
                    
                    
                    // -1 until the header is found: a read without the header publishes nothing.
                    int readindex = -1;
                    // With no header the values start at m_dataindex in each read; the per-output
                    // checks still stop decoding when that lies past recvbytes, e.g. on an empty
                    // read.
                    if (m_head.Length == 0) readindex = m_dataindex;
                    else
                    {
                        // Tries every start position where the whole header still fits and keeps
                        // the first full match. E.g. header AA 55 in the read 01 AA 55 07 gives
                        // readindex 1.
                        for (int i = 0; i + m_head.Length <= recvbytes; i++)
                        {
                            int k = 0;
                            while (k < m_head.Length)
                            {
                                if (data[i + k] != m_head[k])
                                {
                                    break;
                                }
                                k++;
                            }
                            if (k >= m_head.Length)//一致
                            {
                                readindex = i;
                                break;
                            }
                        }
                        // m_dataindex counts from the start of the header, not its end: with a
                        // 2-byte header found at 1 and dataindex 2, decoding starts at 3, right
                        // after the header.
                        if (readindex >= 0) readindex += m_dataindex;
                    }
                    // Outputs are taken in list order, each moving readindex past its width; the
                    // first one that does not fit stops the rest for this read.
                    for (int i = 0; i < m_outputs.Count(); i++)
                    {
                        // The width is parsed from text on every pass; a non-numeric value throws
                        // and ends the thread through the catch. Widths other than 2 and 4 are
                        // skipped without moving readindex.
                        if (int.Parse(m_outputs[i].datarnum) == 2)//short
                        {
                            if (readindex < 0 || readindex + 2 > recvbytes) break;
                            
                            if (m_outputs[i].category == "add")
                            {
                                // Big-endian and unsigned: bytes 01 02 give 258.
                                double v = (data[readindex]<<8) + data[readindex+1];

                                if (dataevent != null) dataevent(m_equipname, m_outputs[i].outputname, 4, v);
                            }
                            else if (m_outputs[i].category == "short")
                            {
                                // Uses the machine's byte order, little-endian on x86/x64, and is
                                // signed: bytes 01 02 give 513, FF FF gives -1.
                                double v = BitConverter.ToInt16(data, readindex);

                                if (dataevent != null) dataevent(m_equipname, m_outputs[i].outputname, 4, v);
                            }
                            // Advances even when the category matched neither case, so an unknown
                            // category skips its two bytes without publishing.
                            readindex+=2;
                        }
                        else if (int.Parse(m_outputs[i].datarnum) == 4)//32bit
                        {
                            if (readindex < 0 || readindex + 4 > recvbytes) break;
                            if (m_outputs[i].category == "add")
                            {
                                // Little-endian, built in a signed int: bytes 01 00 00 00 give 1,
                                // and FF FF FF FF give -1, since the top shift lands in the sign
                                // bit.
                                double v = (  data[readindex+3] << 24) + (data[readindex+2]<<16)+(data[readindex+1]<<8) + data[readindex];
                             
                                if (dataevent != null) dataevent(m_equipname, m_outputs[i].outputname, 4, v);
                            }
                            else if (m_outputs[i].category == "float")
                            {
                                // Reads the four bytes as an IEEE single in the machine's byte
                                // order.
                                double v = BitConverter.ToSingle(data, readindex);

                                if (dataevent != null) dataevent(m_equipname, m_outputs[i].outputname, 4, v);
                            }
                            else if (m_outputs[i].category == "int")
                            {
                                double v = BitConverter.ToInt32(data, readindex);

                                if (dataevent != null) dataevent(m_equipname, m_outputs[i].outputname, 4, v);
                            }
                            readindex+=4;
                        }
                    }
                    // One sleep always runs, so a pass takes at least one step even when the count
                    // is 0.
                    Thread.Sleep(adjustinterval);
                    sleeptimes=0;
                    while(sleeptimes< adjustsleeptimes)
                    {
                        Thread.Sleep(adjustinterval);
                        sleeptimes++;
                        if (m_exit)
                        {
                            break;
                        }
                    }
                }
                                         
            }
            catch (Exception ee)
            {
                if (logevent != null) logevent(ee.Message.ToString());
                // A failed thread leaves the device closed, so it can be opened again.
                m_exit = true;
                if (stateevent != null) stateevent(m_equipname, state());
            }
            // Reached both after a close and after an error. m_communication, set by the last
            // open, picks which connection to close.
            if(m_communication=="tcp")
            {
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
            if (logevent != null) logevent(m_equipname + "退出循环接收线程");
        }
        public List<string> inputs()
        {
            return new List<string>();
        }
        /// <summary>
        /// Names come from the last successful read of the configuration and are empty before the
        /// first open.
        /// </summary>
        public List<string> outputs()
        {
            List<string> outputname = new List<string>();
            foreach (var output in m_outputs) outputname.Add(output.outputname);
            return outputname;
        }
        public void input(string inputname, int category, object value)
        {
            
        }
        public string state()
        {
            if (!m_exit) return ("打开");
            else return ("关闭");
        }
        /// <summary>
        /// Goes through the normal close, so on a device already closed it only logs and returns
        /// false.
        /// </summary>
        public void release()
        {
            action("关闭", "");
        }
        #endregion
    }
}
