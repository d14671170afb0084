/*
 * Opens a serial port with settings read from the device's JSON configuration file. A background
 * thread polls the port and raises the data event with whatever bytes have arrived, and input()
 * writes byte arrays to the same port. setequipname has to run before any action, because the
 * device name forms the configuration file path. Opening and closing only change the m_isopen and
 * m_exit flags and start the thread; the thread itself checks m_exit and releases the port. After
 * each change a state event reports "打开" or "关闭".
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace cynovia
{
    public class equip_general2_com : equip_interface
    {
        //写日志、更新数据、更新控制面板，更新状态事件
        private definedelegate.logdelegate m_logevent = null;
        /// <summary>
        /// Custom add/remove accessors keep each handler chain in a private field, so the class can
        /// invoke it directly after a null check.
        /// </summary>
        public event definedelegate.logdelegate logevent
        {
            add { m_logevent += value; }
            remove { m_logevent -= value; }
        }//写日志
        private definedelegate.datadelegate m_dataevent = null;
        public event definedelegate.datadelegate dataevent
        {
            add { m_dataevent += value; }
            remove { m_dataevent -= value; }
        }//接收数据
        private definedelegate.controlpaneldelegate m_controlpaneldelegate = null;
        public event definedelegate.controlpaneldelegate controlpanelevent
        {
            add { m_controlpaneldelegate += value; }
            remove { m_controlpaneldelegate -= value; }
        }//更新控制面板
        private definedelegate.statedelegate m_stateevent = null;
        public event definedelegate.statedelegate stateevent
        {
            add { m_stateevent += value; }
            remove { m_stateevent -= value; }
        }//更新状态事件

        //设置设备名称
        private string m_equipname = null;
        /// <summary>
        /// The name is the prefix of the configuration file read at open, so name "com1" reads
        /// "com1_configuration.json" from the working directory.
        /// </summary>
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }//设置设备名称，在加载之前设置，只需加载时设置这一次

        //执行动作
        public List<string> actions()
        {
            // Only these two names do anything in action(); any other name skips both branches and
            // still returns true.
            List<string> actions = new List<string>();
            actions.Add("打开串口");
            actions.Add("关闭串口");
            return actions;
        }//列出该设备能做的动作
        public bool actionhasparameter(string actionname)
        {
            return false;
        }//动作中是否存在参数
        public Window actionparameterpage(string actionname)
        {
            return null;
        }//只有个别存在的时候使用，否则返回null
        public System.Windows.Window configurationpage()
        {
            return new equip_general2_com_configuration(m_equipname);
        }
        public void updateconfiguration()
        {
            try
            {
                // Nothing is reread here. The file is read only in the open branch of action(), so
                // edited settings apply at the next open.
                if (m_logevent != null) m_logevent(m_equipname + "更新配置成功，重启该设备生效");
            }
            catch (Exception ex)
            {
                if (m_logevent != null) m_logevent(ex.Message.ToString());
            }
        }//从系统配置界面返回时，弹出一个设置界面，设置完成后可以设置1、请求重新启动；2、更新配置
        /// <summary>
        /// Null until an open succeeds, and set back to null by the receive thread after it closes
        /// the port; both the thread and input() lock on this object.
        /// </summary>
        private SerialPort m_serialport = null;
        private bool m_isopen = false;
        private System.Threading.Thread m_thread = null;
        /// <summary>
        /// True means the receive loop must stop. It starts true and becomes false only after the
        /// port has opened.
        /// </summary>
        private bool m_exit = true;
        /// <summary>
        /// Milliseconds the receive thread sleeps between polls, replaced by the "interval" value
        /// at each open.
        /// </summary>
        private int m_interval = 1000;
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "打开串口")
            {
                if (m_isopen)
                {
                    if (m_logevent != null) m_logevent(m_equipname + "无法再次打开串口,因为已经打开");
                    return false;
                }
                // A receive thread still leaving after a close ends first, so it closes its own
                // port and not the new one.
                if (m_thread != null) m_thread.Join();
                try
                {
                    JObject root = null;
                    // A missing file or malformed JSON throws, and the catch below leaves the
                    // device closed.
                    using (JsonTextReader reader = new JsonTextReader(System.IO.File.OpenText(m_equipname + "_configuration.json")))
                    {
                        root = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                    }
                    if (root != null)
                    {
                        // A missing key yields null here and throws on ToString, which also lands
                        // in the catch.
                        string com = root["com"].ToString();
                        int baud = int.Parse(root["baud"].ToString());
                        string parity_string = root["parity"].ToString();
                        Parity parity = Parity.None;
                        // Any string other than the four names listed selects Space, so "" or
                        // "none" in lowercase both give Parity.Space.
                        if (parity_string == "None") parity = Parity.None;
                        else if (parity_string == "Odd") parity = Parity.Odd;
                        else if (parity_string == "Even") parity = Parity.Even;
                        else if (parity_string == "Mark") parity = Parity.Mark;
                        else parity = Parity.Space;

                        int databits = int.Parse(root["databits"].ToString());
                        string stopbits_string = root["stopbits"].ToString();
                        // "1" gives One and "1.5" gives OnePointFive. Anything else, including "2"
                        // or "0", gives Two, so the initial None never reaches the port.
                        StopBits stopbits = StopBits.None;
                        if (stopbits_string == "1") stopbits = StopBits.One;
                        else if (stopbits_string == "1.5") stopbits = StopBits.OnePointFive;
                        else stopbits = StopBits.Two;

                        m_interval = int.Parse(root["interval"].ToString());    //刷新频率

                        m_serialport = new SerialPort(com, baud, parity, databits, stopbits);
                        // Open runs before the flags are set, so a port that fails to open leaves
                        // m_isopen false and m_exit true.
                        m_serialport.Open();
                        m_isopen = true;
                        m_exit = false; //状态已经设置为打开

                        // The thread starts only after m_exit is false; otherwise datareceive
                        // would skip its loop and close the port at once.
                        m_thread = new System.Threading.Thread(datareceive);
                        m_thread.Start();

                        if (m_stateevent != null) m_stateevent(m_equipname, state());
                        if (m_logevent != null) m_logevent(m_equipname + "打开通讯端口" + com + ":" + baud + ":" + parity.ToString() + ":" + databits + ":" + stopbits.ToString());
                    }
                }
                catch (Exception ex)
                {
                    m_isopen = false;
                    m_exit = true;
                    m_serialport = null;
                    if (m_stateevent != null) m_stateevent(m_equipname, state());
                    if (m_logevent != null) m_logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "关闭串口")
            {
                if(m_isopen==false)
                {
                    if (m_logevent != null) m_logevent(m_equipname + "无法关闭串口,因为已经处于关闭状态");
                    return false;
                }
                // The port is not closed here. It is closed by the receive thread at its next
                // pass, within one interval.
                m_exit = true;
                // Clearing this at once makes input() drop further writes, and lets a new open
                // proceed; that open then waits on the old thread.
                m_isopen = false;
                if (m_stateevent != null) m_stateevent(m_equipname, state());
                if (m_logevent != null) m_logevent(m_equipname + "关闭串口");
            }
            return true;
        }
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }

        //control panel 
        public Window controlpanel()
        {
            return new equip_general2_tcpclient_controlpanel(this);
        }

        /// <summary>
        /// Runs on its own thread from open until m_exit is seen true after a sleep. It reuses one
        /// 40960-byte buffer for every read.
        /// </summary>
        private void datareceive()
        {
            byte[] buffer = new byte[40960];
            while (m_exit == false)
            {
                int count = 0;
                // Locks on the same object that input() locks on, so a write and a read never run
                // on the port at the same time. Only what has arrived is read, so the lock is
                // never held while waiting for the device.
                lock (m_serialport)
                {
                    if (m_serialport.BytesToRead > 0) count = m_serialport.Read(buffer, 0, 40960);
                }
                // Subscribers get a new array sized to the bytes read, not the shared buffer; for
                // example, 12 bytes waiting gives a 12-byte array.
                byte[] isuse = new byte[count];

                for (int i = 0; i < count; ++i)
                {
                    isuse[i] = buffer[i];
                }

                if (count > 0 && m_dataevent != null) m_dataevent(m_equipname, "串口数据", (int)data_type.single_bytes, isuse); //回复是字节型

                // The sleep sets the polling rate and also the delay before a close is noticed.
                // Bytes that arrive in the meantime pile up and come out in one read of up to
                // 40960 bytes.
                System.Threading.Thread.Sleep(m_interval);
            }
            //关闭串口
            if (m_serialport != null)
            {
                // The port is closed on this thread, after the loop has stopped using it.
                m_serialport.Close();
                m_serialport = null;
            }
            if (m_logevent != null) m_logevent(m_equipname + "退出接收数据线程,关闭串口");
        }

        //数据IO
        public List<string> inputs()
        {
            List<string> inputs = new List<string>();
            inputs.Add("写入串口");
            return inputs;
        }
        public List<string> outputs()
        {
            List<string> outputs = new List<string>();
            outputs.Add("串口数据");
            return outputs;
        }
        /// <summary>
        /// Writes only while open, only for the input "写入串口", and only for the byte category; every
        /// other case returns silently.
        /// </summary>
        public void input(string inputname, int category, object value)
        {
            if (m_isopen == false) return;
            if (inputname != "写入串口") return;
            if(category==(int)data_type.single_bytes)
            {
                lock(m_serialport)
                {
                    byte[] data = (byte[])value;
                    m_serialport.Write(data, 0, data.Length);
                }
            }
            //其余都不予以考虑
        }

        public string state()
        {
            // Follows m_isopen, which changes at once on close even though the port itself is
            // closed later by the thread.
            if(m_isopen) return "打开";
            return "关闭";
        }//返回停止或者运行或者异常
        public void release()
        {
            // Goes through the normal close path, so releasing an already closed device only logs
            // and returns false.
            action("关闭串口", "");
        }
    }
}
