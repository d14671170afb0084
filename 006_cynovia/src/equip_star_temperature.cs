/*
 * Drives Modbus temperature sensors over one TCP connection. Opening reads the JSON file written
 * by the configuration dialog, connects, and starts a thread that polls each sensor in turn. Each
 * reply is parsed and published through dataevent under an output named prefix plus the 1-based
 * sensor index. The flag m_exitthread is shared between the UI-side calls and that thread: it is
 * false while open. Closing only sets the flag, and the thread then closes the socket itself.
 * Subclasses can override the output prefix and the raw-value conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;

namespace cynovia
{
    public class equip_star_temperature : equip_interface
    {
        /// <summary>
        /// An event may have no subscribers, so each raise checks it for null first.
        /// </summary>
        public event definedelegate.logdelegate logevent;
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }

        /// <summary>
        /// These strings must match the names that action compares against exactly.
        /// </summary>
        public List<string> actions()
        {
            List<string> actions_ = new List<string>();
            actions_.Add("通讯打开");
            actions_.Add("通讯关闭");
            return actions_;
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
            return new equip_star_pressure_configuration(m_equipname);
        }

        /// <summary>
        /// This method only logs; the configuration file is read again on the next open action.
        /// </summary>
        public void updateconfiguration()
        {
            try
            {
                if(null != logevent)
                    logevent(m_equipname + "重启后更新配置");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false only when the device is already in the requested state. A failed open and
        /// an unknown action name both return true.
        /// </summary>
        public bool action(string actionname,string actionparameter)
        {
            if(actionname=="通讯打开")
            {
                if(false == m_exitthread)
                {
                    if(null != logevent)
                        logevent(m_equipname + "无法打开通讯,因为已经打开");
                    return false;
                }
                // A thread still leaving after a close ends first, so it closes its own socket and
                // not the new one, and never polls the new sensor list.
                if (m_threadreceive != null) m_threadreceive.Join();
                try
                {
                    JObject configurationobject = null;

                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        configurationobject = (JObject)JToken.ReadFrom(reader);
                    }

                    if (null != configurationobject)
                    {
                        // Clearing first stops sensors from a previous open from carrying over. It
                        // is done after the Join, so the old thread is no longer reading the list.
                        m_sensors.Clear();
                        int easornumber = int.Parse(configurationobject["sensornumber"].ToString());
                        for(int i=1;i<=easornumber;i++)
                        {
                            sensor sensor_ = new sensor();
                            // Values are stored as strings. A value that is not a number throws
                            // FormatException, which is caught below with the flag still true.
                            sensor_.equipnumber = int.Parse(configurationobject["equipnumber" + i].ToString());
                            sensor_.registeraddress = int.Parse(configurationobject["registeraddress" + i].ToString());
                            m_sensors.Add(sensor_);
                        }

                        m_tcpclient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        EndPoint serverEndPoint = new IPEndPoint(IPAddress.Parse(configurationobject["ip"].ToString()), int.Parse(configurationobject["port"].ToString()));
                        m_tcpclient.Connect(serverEndPoint);
                        // The flag is cleared only after Connect succeeds, so a failed connection
                        // reports closed and the open can be tried again.
                        m_exitthread = false;
                        m_threadreceive = new Thread(receivingdata);
                        m_threadreceive.Name = m_equipname + "星仪温度传感器数据内部接收线程";
                        m_threadreceive.Start();

                        if (null != stateevent)
                            stateevent(m_equipname, state());

                        if (null != logevent)
                            logevent(m_equipname + "打开通讯端口" + configurationobject["ip"].ToString() + ":" + configurationobject["port"].ToString());
                    }
                }
                catch(Exception excp)
                {
                    // When this path is reached, the flag is still true, so state() reports
                    // closed.
                    if (null != stateevent)
                        stateevent(m_equipname, state());

                    if (null != logevent)
                        logevent(excp.Message.ToString());
                }
            }
            else if(actionname=="通讯关闭")
            {
                if(true == m_exitthread)
                {
                    if(null != logevent)
                        logevent(m_equipname + "无法关闭通讯,因为已经处于关闭状态");
                    return false;
                }
                // Only the flag changes here. The thread sees it at its next loop check, which can
                // be several seconds later with many sensors, and then closes the socket.
                m_exitthread = true;
                if (null != stateevent)
                    stateevent(m_equipname, state());

                if (null != logevent)
                    logevent(m_equipname + "关闭通讯端口");
            }
            return true;
        }

        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }

        public Window controlpanel()
        {
            return new equip_star_temperature_controlpanel(this);
        }

        /// <summary>
        /// Requests one register, with the device number narrowed to byte and the address to short.
        /// Errors are ignored, so a failed send just produces no reply in that cycle.
        /// </summary>
        private void sendcommand(int equipnumber,int registeraddress)
        {
            try
            {
                modbus.modbusviatcp_readmultiregister(m_tcpclient, (byte)equipnumber, (short)registeraddress, (short)1);
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each sensor the loop sends a request, waits 300 ms, polls for 5 microseconds, and
        /// reads up to 64 bytes, passing index i so the reply is credited to that sensor. With
        /// three sensors, one pass takes at least 3×300 + 1000 = 1900 ms.
        /// </summary>
        void receivingdata()
        {
            while (false == m_exitthread)
            {
                try
                {
                    for (int i = 0; i < m_sensors.Count(); i++)
                    {
                        sendcommand(m_sensors[i].equipnumber, m_sensors[i].registeraddress);
                        Thread.Sleep((int)(300));
                        if (m_tcpclient.Poll(5, System.Net.Sockets.SelectMode.SelectRead))
                        {
                            byte[] data = new byte[64];
                            int len = m_tcpclient.Receive(data);
                            tackledata(data, len,i);
                        }
                    }
                }
                catch
                {
                }
                Thread.Sleep(1000);
            }
            // Shutdown fails on a link the peer has already dropped; the socket is closed anyway.
            try { m_tcpclient.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            // The socket is closed and cleared by this thread, not by action, once the loop sees
            // the flag.
            m_tcpclient.Close();
            m_tcpclient = null;
        }

        /// <summary>
        /// Accepts only a 7-byte reply from the polled sensor's address with function 3 and a byte
        /// count of 2. The last two bytes are not examined, and any other reply is dropped without
        /// notice.
        /// </summary>
        void tackledata(byte[] bytes,int len,int index)
        {
            if (7 == len)
            {
                if (m_sensors[index].equipnumber == bytes[0] && 3 == bytes[1])
                {
                    if (2 == bytes[2])
                    {
                        // The value is big-endian: bytes 0x02 and 0xEE give 2×256 + 238 = 750,
                        // which converts to 25.0.
                        double temperature = convert(bytes[3] * 256 + bytes[4]);

                        if (null != dataevent)
                            dataevent(m_equipname, outputprefix + (index + 1), 4, temperature);
                    }
                }
            }
        }
        public List<string> inputs()
        {
            List<string> inputs_ = new List<string>();
            return inputs_;
        }

        /// <summary>
        /// The names come from m_sensors, which is filled only when communication opens, so before
        /// the first open the list is empty.
        /// </summary>
        public List<string> outputs()
        {
            List<string> outputs_ = new List<string>();
            for (int i = 1; i <= m_sensors.Count(); i++)
                outputs_.Add(outputprefix + i);
            return outputs_;
        }

        public void input(string inputname, int category, object value)
        {

        }

        public string state()
        {
            if (false == m_exitthread)
                return "打开";
            else
                return "关闭"; 
        }

        /// <summary>
        /// Already closed, this logs and returns false.
        /// </summary>
        public void release()
        {
            action("通讯关闭", "");
        }

        /// <summary>
        /// 输出名前缀
        /// </summary>
        protected virtual string outputprefix { get { return "温度"; } }
        /// <summary>
        /// 寄存器值换算为温度
        /// </summary>
        protected virtual double convert(int raw)
        {
            // The raw value is in tenths with a 50 offset: 0 gives -50.0 and 750 gives 25.0.
            return raw / 10.0 - 50.0;
        }

        private string m_equipname = null;
        /// <summary>
        /// Starts as true, meaning closed, and is also the receive loop's exit condition.
        /// </summary>
        private bool m_exitthread = true;
        private Socket m_tcpclient = null;
        private Thread m_threadreceive = null;
        /// <summary>
        /// Read by the receive thread and by outputs(), and rebuilt only while no receive thread is
        /// running.
        /// </summary>
        private List<sensor> m_sensors = new List<sensor>();
        class sensor
        {
            public int equipnumber { get; set; }
            public int registeraddress { get; set; }
        }
    }//end class star temperature
}//end namespace
