/*
 * Wraps a serial port as a device that is driven by named text actions. The setter actions store
 * the port settings. The open action builds and opens the port from those settings and starts a
 * background receive thread. That thread polls the port once a second and passes received data and
 * counts to listeners through the control-panel event. Closing only raises a flag. The receive
 * thread then leaves its loop and closes the port itself, so the next open joins that thread
 * before creating a new port.
 */
using cynovia;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Windows;

namespace cynovia
{
    /// <summary>
    /// Settings changed by the setter actions while the port is open take effect only at the next
    /// open, because the port object is built from them only there.
    /// </summary>
    public class equip_general_com :equip_interface
    {
        private string m_equipname = null;
        private SerialPort m_serialport = null;
        private string m_port;

        private int m_baudrate = 9600;
        private int m_databit = 8;
        /// <summary>
        /// Parity index read at open: 0 None, 1 Odd, 2 Even, 3 Mark, and any other value Space.
        /// </summary>
        private int m_checkmode = 0;
        /// <summary>
        /// Stop-bit index read at open: 0 One, 1 OnePointFive, and any other value Two.
        /// </summary>
        private int m_stopbit = 0;
        /// <summary>
        /// m_isopen is the state reported to listeners and turns false at once on close. m_exit
        /// tells the receive thread to stop, and it starts true so that no loop runs before the
        /// first open.
        /// </summary>
        private bool m_isopen = false;
        private bool m_16send = false;
        private bool m_16receive = false;
        private bool m_crc = false;
        /// <summary>
        /// Running totals shown on the control panel; only the clear actions reset them.
        /// </summary>
        private int m_sendcount = 0;
        private int m_receivecount = 0;
        private Thread m_thread = null;
        private bool m_exit = true;

        public event definedelegate.logdelegate logevent;
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;
       
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
        }
        public List<string>actions()
        {
            return new List<string>();
        }
        public bool actionhasparameter(string actionname)
        {
            return true;
        }
        public Window actionparameterpage(string actionname)
        {
            return null;
        }
        public Window configurationpage()
        {
            return new equip_general_com_configuration(m_equipname);
        }
        /// <summary>
        /// Only logs a message and re-reads nothing, so new settings apply after the device is
        /// closed and opened again.
        /// </summary>
        public void updateconfiguration()
        {
            try
            {
                if (logevent != null) logevent(m_equipname + "更新配置成功，重启该设备生效");
            }
            catch (Exception ex)
            {
                if (logevent != null) logevent(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Dispatches on the action name. It returns false only for opening an already open port or
        /// closing an already closed one, and every other name, including unknown ones, returns
        /// true. The setter actions use int.Parse, so a non-integer parameter throws out of this
        /// method.
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            if (actionname == "打开串口")
            {
                if(m_isopen)
                {
                    if (logevent != null) logevent(m_equipname + "无法再次打开串口,因为已经打开");
                    return false;
                }
                // A receive thread still leaving after a close ends first, so it closes its own
                // port and not the new one.
                if (m_thread != null) m_thread.Join();
                try
                {
                    Parity checkmode = Parity.None;
                    checkmode = m_checkmode == 0 ? Parity.None : (m_checkmode == 1 ? Parity.Odd : (m_checkmode == 2 ? Parity.Even : ( m_checkmode == 3 ? Parity.Mark: Parity.Space)));
                    StopBits stopbit = StopBits.One;
                    stopbit = m_stopbit == 0 ? StopBits.One : (m_stopbit == 1 ? StopBits.OnePointFive : StopBits.Two);
                    m_serialport = new SerialPort(m_port, m_baudrate, checkmode, m_databit, stopbit);
                    m_serialport.Open();
                    // If Open succeeds without the port reporting open, the port is dropped and
                    // the device stays closed.
                    if (m_serialport.IsOpen)
                    {
                        m_isopen = true;
                        m_exit = false;
                        m_thread = new Thread(datareceive);
                        m_thread.Start();
                    }
                    else
                    {
                        m_isopen = false;
                        m_serialport = null;
                    }
                    // State, panel and log events fire whether the open succeeded or not, so
                    // listeners always learn the outcome.
                    if(stateevent!=null) stateevent(m_equipname,state());
                    if (controlpanelevent != null) controlpanelevent("statue", m_isopen);
                    if (logevent != null) logevent(m_equipname + "打开串口" + m_port + (m_isopen ? "成功" : "失败") + "[" + m_baudrate + "-" + checkmode.ToString() + "-" + m_databit + "-" + stopbit.ToString() + "]");

                }
                catch (Exception ex)
                {
                    // Any failure in constructing or opening the port resets to the closed state
                    // and raises the same events as a normal attempt.
                    m_isopen = false;
                    m_serialport = null;
                    if (stateevent != null) stateevent(m_equipname, state());
                    if (controlpanelevent != null) controlpanelevent("statue", m_isopen);
                    if (logevent != null) logevent(ex.Message.ToString());
                }
            }
            else if (actionname == "关闭串口")
            {
                if(m_isopen==false)
                {
                    if (logevent != null) logevent(m_equipname + "无法关闭串口,因为已经处于关闭状态");
                    return false;
                }

                if(m_isopen)
                {
                    // The port is not closed here; the receive thread sees m_exit on its next loop
                    // pass and closes it, so the close lags by at most the one-second sleep.
                    m_exit = true;
                    m_isopen = false;
                }
                if (stateevent != null) stateevent(m_equipname, state());
                if (controlpanelevent != null) controlpanelevent("statue", m_isopen);
                if (logevent != null) logevent(m_equipname + "关闭串口" );
            }
            else if (actionname == "设置串口号")
            {
                m_port = actionparameter;
            }
            else if (actionname == "设置波特率")
            {
                m_baudrate = int.Parse(actionparameter);
            }
            else if(actionname=="设置校验模式")
            {
                m_checkmode = int.Parse(actionparameter);
            }
            else if (actionname == "设置数据位")
            {
                m_databit = int.Parse(actionparameter);
            }
            else if (actionname == "设置停止位")
            {
                m_stopbit = int.Parse(actionparameter);
            }
            else if(actionname=="设置16进制发送")
            {
                // Any nonzero integer turns the option on, and 0 turns it off.
                m_16send =  int.Parse(actionparameter) == 0 ? false : true;
            }
            else if (actionname == "设置16进制接收")
            {
                m_16receive = int.Parse(actionparameter) == 0 ? false : true;
            }
            else if (actionname == "设置crc校验")
            {
                m_crc = int.Parse(actionparameter) == 0 ? false : true;
            }
            else if (actionname == "清空发送")
            {
                m_sendcount = 0;
                if (controlpanelevent != null) controlpanelevent("sendcount", m_sendcount);
            }
            else if(actionname=="清空接收")
            {
                m_receivecount = 0;
                if (controlpanelevent != null) controlpanelevent("receivecount", m_receivecount);
            }
            else if(actionname=="发送数据")
            {
                // When the port is closed, nothing is sent and the action still returns true.
                if(m_isopen)
                {
                    if(m_16send)
                    {
                        byte[] data = communicationtool.stringtohexbyte(actionparameter);
                        if(!m_crc)
                        {
                            m_serialport.Write(data, 0, data.Length);
                            m_sendcount += data.Length;
                        }
                        else
                        {
                            // The 16-bit check is appended high byte first. A check of 0x1234 adds
                            // 0x12 then 0x34, so three data bytes go out as five and the send
                            // count grows by five.
                            int check = modbus.crc16(data, data.Length);
                            byte[] data1 = new byte[data.Length + 2];
                            for (int i = 0; i < data.Length; i++)
                                data1[i] = data[i];
                            data1[data.Length] = (byte)(check >> 8);
                            data1[data.Length+1] = (byte)(check);
                            m_serialport.Write(data1, 0, data1.Length);
                            m_sendcount += data1.Length;
                        }
                    }
                    else
                    {
                        // In text mode the count grows by the string's character count.
                        m_serialport.Write(actionparameter);
                        m_sendcount += actionparameter.Length;
                    }
                    if (controlpanelevent != null) controlpanelevent("sendcount", m_sendcount);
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
            return new equip_general_com_controlpanel(this);
        }
        /// <summary>
        /// Runs on its own thread from open until m_exit is set, then closes and clears the port it
        /// used.
        /// </summary>
        private void datareceive()
        {
            byte[] buffer = new byte[40960];
            while(!m_exit)
            {
                // Only what has arrived is read, so exit is noticed on a quiet line too.
                int len = m_serialport.BytesToRead > 0 ? m_serialport.Read(buffer, 0, 40960) : 0;
                // Added on every pass, including passes where nothing arrived and len is 0.
                m_receivecount += len;
                string hexstr = null;
                if(m_16receive)
                {
                    System.Text.StringBuilder strb = new System.Text.StringBuilder();
                    for (int i = 0; i < len; i++)
                        strb.AppendFormat("{0:X2} ", buffer[i]);
                    hexstr = strb.ToString();
                }
                else
                {
                    // ASCII decoding turns bytes above 0x7F into '?'.
                    hexstr = System.Text.Encoding.ASCII.GetString(buffer, 0, len);
                }
                // Listeners hear nothing on quiet passes, because both events require at least one
                // byte.
                if (len > 0 && controlpanelevent != null) controlpanelevent("receivecount", m_receivecount);
                if (len > 0 && controlpanelevent != null) controlpanelevent("receivedata", hexstr);

                // Limits reads to one per second and also bounds how long a close takes to reach
                // the port.
                Thread.Sleep(1000);
            }
            // The close happens here on the receive thread, after the loop ends.
            if (m_serialport != null)
            {
                m_serialport.Close();
                m_serialport = null;
            }
        }
 
        public List<string> inputs()
        {
            return new List<string>();
        }

        public List<string> outputs()
        {
            return new List<string>();
        }

        public void input(string inputname, int category, object value)
        {

        }
        public string state()
        {
            if (m_isopen) return "打开";
            else return "关闭";
        }
        /// <summary>
        /// Goes through the close action, so releasing an already closed device only logs a
        /// message.
        /// </summary>
        public void release()
        {
            action("关闭串口","");
        }     
    }
}
