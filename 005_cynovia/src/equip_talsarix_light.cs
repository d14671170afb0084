/*
 * Drives a signal tower with four outputs named 红灯, 绿灯, 黄灯 and 声音 through named actions. Each on
 * or off action writes one fixed byte frame to the serial port. Each 开一会 action turns an output
 * on, records the time and a number of seconds, and sets a flag. The one-second timer created by
 * 通讯打开 checks those flags and sends the matching off action once the interval has passed, so timed
 * offs need both the port and the timer. The input method maps signal values onto the same
 * actions, the control panel calls action directly, and state reports 打开 or 关闭 depending on
 * whether a port object exists.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO.Ports;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows.Threading;

namespace cynovia
{
    /// <summary>
    /// Signal tower on one serial port at 9600 baud, with the port name taken from
    /// &lt;equipname&gt;_configuration.json. Timed actions are checked by a one-second
    /// DispatcherTimer on the application's dispatcher that exists only while the port is open.
    /// </summary>
    public class equip_talsarix_light:equip_interface
    {
        /// <summary>
        /// Prefix for the configuration file name and for every log message. It stays null until
        /// setequipname runs, and a null prefix gives the file name _configuration.json.
        /// </summary>
        private string m_equipname = null;

        //port
        private SerialPort m_serialport = null;

        //queue
        private DateTime m_timenotchforred;
        /// <summary>
        /// Each output has a triple of fields. The time notch declared just above holds when the on
        /// was sent, the flag says a timed off is pending, and the interval is the number of whole
        /// seconds parsed from actionparameter. The tick handler resets the flag to false and the
        /// interval to 0 after it sends the off.
        /// </summary>
        private bool m_bred = false;
        private int m_intervalred = 0;
        private DateTime m_timenotchforgreen;
        private bool m_bgreen = false;
        private int m_intervalgreen = 0;
        private DateTime m_timenotchforyellow;
        private bool m_byellow = false;
        private int m_intervalyellow = 0;
        private DateTime m_timenotchforsound;
        private bool m_bsound = false;
        private int m_intervalsound = 0;
        /// <summary>
        /// The 全 triple is independent of the four single ones. 全开一会 sets none of the other flags,
        /// and its later 全关 clears none of them.
        /// </summary>
        private DateTime m_timenotchforall;
        private bool m_ball = false;
        private int m_intervalall = 0;

        //time watcher
        private DispatcherTimer m_timer = null;

        //setname
        public void setequipname(string equipname)
        {
            // Must be set before 通讯打开, updateconfiguration or configurationpage, because each of
            // them builds the file name from it.
            m_equipname = equipname;
        }

        //log event
        public event definedelegate.logdelegate logevent;
        //data event
        public event definedelegate.datadelegate dataevent;
        //controle panel event
        public event definedelegate.controlpaneldelegate controlpanelevent;
        //state
        public event definedelegate.statedelegate stateevent;

        //action list
        public List<string> actions()
        {
            // These strings are the exact names that action compares against, and the control
            // panel sends the same literals, so a rename must be made in every place that uses
            // them.
            List<string> strActions = new List<string>();

            strActions.Add("通讯打开");
            strActions.Add("通讯关闭");

            strActions.Add("红灯开");
            strActions.Add("红灯关");
            strActions.Add("红灯开一会");

            strActions.Add("绿灯开");
            strActions.Add("绿灯关");
            strActions.Add("绿灯开一会");

            strActions.Add("黄灯开");
            strActions.Add("黄灯关");
            strActions.Add("黄灯开一会");

            strActions.Add("声音开");
            strActions.Add("声音关");
            strActions.Add("声音开一会");

            strActions.Add("全开");
            strActions.Add("全关");
            strActions.Add("全开一会");

            return strActions;
        }

        //is action has parameter
        public bool actionhasparameter(string actionname)
        {
            // Only the five 开一会 actions take a parameter: a number of seconds, which action parses
            // with int.Parse.
            if (actionname == "红灯开一会" || actionname == "绿灯开一会" || actionname == "黄灯开一会" || actionname == "声音开一会" || actionname == "全开一会")
                return true;
            else
                return false;
        }

        //get parameter page
        public Window actionparameterpage(string actionname)
        {
            // All five timed actions share one parameter window. Any other name gets null.
            if (actionname == "红灯开一会" || actionname == "绿灯开一会" || actionname == "黄灯开一会" || actionname == "声音开一会" || actionname == "全开一会")
                return new equip_talsarix_light_awhile();
            else
                return null;
        }

        //get configuration page
        public Window configurationpage()
        {
            // The window receives only the name and reads and writes the file itself. A changed
            // port reaches an open device only through updateconfiguration.
            return new equip_talsarix_light_configuration(m_equipname);
        }

        //update configuration
        public void updateconfiguration()
        {
            // Reopens only when the port is already open; otherwise the new file takes effect on
            // the next 通讯打开. If reading or opening fails, the device is left closed as 通讯关闭
            // leaves it: no port, no timer, and a state event.
            if (m_serialport != null)
            {
                // The old port is closed before the file is read, so the same port name can be
                // opened again. On success the timer keeps running, so pending timed offs still go
                // out on the new port.
                m_serialport.Close();
                m_serialport = null;

                //read json
                try
                {
                    JObject o = null; ;
                    // A missing file, malformed JSON, a top-level value that is not an object, or
                    // a missing com key all throw here or just below, and each case lands in the
                    // catch.
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        o = (JObject)JToken.ReadFrom(reader);
                    }

                    if (o != null)
                    {
                        // The baud rate is fixed at 9600. Only the port name comes from the file.
                        m_serialport = new SerialPort(o["com"].ToString(), 9600);
                        m_serialport.Open();

                        //log
                        if (logevent != null)
                            logevent(m_equipname + "先关闭,更新配置后重新打开通讯端口" + o["com"].ToString());
                    }
                }
                catch (Exception e1)
                {
                    // With no port, state() reports 关闭 and every write action returns false.
                    // Because the timer is removed, any 开一会 flags stay set until 通讯打开 creates a
                    // new timer.
                    m_serialport = null;
                    if (m_timer != null)
                    {
                        m_timer.Tick -= m_timer_Tick;
                        m_timer.Stop();
                        m_timer = null;
                    }
                    if (stateevent != null)
                        stateevent(m_equipname, state());

                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }
            }
        }

        //do action
        public bool action(string actionname, string actionparameter)
        {
            // Returns false only when the port state blocks the request or a write action finds no
            // port. Every other path returns true, including unknown names, failed opens, caught
            // write errors and ignored repeat timed calls.
            if (actionname == "通讯打开")
            {
                // A non-null port is the only marker for open or closed. A second open is refused,
                // so the port and the timer are never created twice.
                if (m_serialport != null)
                {
                    //log
                    if (logevent != null)
                        logevent(m_equipname + "无法打开通讯,因为已经打开");

                    return false;
                }

                //read json
                try
                {
                    JObject o = null; ;
                    using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                    {
                        o = (JObject)JToken.ReadFrom(reader);
                    }

                    if (o != null)
                    {
                        // The port is opened before the timer is created, so a failed Open leaves
                        // no timer behind.
                        m_serialport = new SerialPort(o["com"].ToString(), 9600);
                        m_serialport.Open();
                        //time watcher
                        m_timer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current.Dispatcher);
                        m_timer.Interval = TimeSpan.FromMilliseconds(1000);
                        m_timer.Tick += m_timer_Tick;
                        m_timer.Start();

                        //state
                        if (stateevent != null)
                            stateevent(m_equipname, state());

                        //log
                        if (logevent != null)
                            logevent(m_equipname + "打开通讯端口" + o["com"].ToString());
                    }
                }
                catch (Exception e1)
                {
                    // A failed open leaves the device closed and is reported through the state
                    // event and the log. Nothing retries it.
                    m_serialport = null;

                    //state
                    if (stateevent != null)
                        stateevent(m_equipname, state());

                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }

            }
            else if (actionname == "通讯关闭")
            {
                if (m_serialport == null)
                {
                    //log
                    if (logevent != null)
                        logevent(m_equipname + "无法关闭通讯,因为已经处于关闭状态");

                    return false;
                }

                if (m_serialport != null)
                {
                    // Closing and clearing the port comes first, so state() already reports 关闭
                    // when the state event fires below.
                    m_serialport.Close();
                    m_serialport = null;
                }

                //time watcher
                if (m_timer != null)
                {
                    // Detaching and stopping the timer ends the timed offs. The 开一会 flags are not
                    // cleared here, so after the next 通讯打开 the new timer sends any pending off
                    // whose interval has passed by then.
                    m_timer.Tick -= m_timer_Tick;
                    m_timer.Stop();
                    m_timer = null;
                }

                //state
                if (stateevent != null)
                    stateevent(m_equipname, state());

                //log
                if (logevent != null)
                    logevent(m_equipname + "关闭通讯端口");
            }
            else if (actionname == "红灯开")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "打开红灯");

                // The log line above is written before the port check, so it appears even when
                // this call returns false because the port is closed.
                try
                {
                    if (m_serialport == null)
                        return false;

                    // The frame is sent exactly as written. The count passed to Write must match
                    // the array length: 8 for every single-output frame here, 10 for the two 全
                    // frames.
                    byte[] message = new byte[8] { 0xfe, 0x05, 0x00, 0x00, 0xff, 0x00, 0x98, 0x35 };



                    // Write exceptions are caught and logged below, and the method still returns
                    // true.
                    m_serialport.Write(message, 0, 8);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }
            }
            else if (actionname == "红灯关")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "关闭红灯");

                try
                {
                    if (m_serialport == null)
                        return false;

                    byte[] message = new byte[8] { 0xfe, 0x05, 0x00, 0x00, 0x00, 0x00, 0xd9, 0xc5 };
                    m_serialport.Write(message, 0, 8);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }

            }
            else if (actionname == "红灯开一会")
            {
                // A second 红灯开一会 while one is pending is ignored, and the first start time and
                // interval stay. Example: calls with "5" at 0 s and "10" at 2 s still switch off
                // about 5 to 6 s after the first call.
                if (m_bred == false)
                {
                    // The nested call runs the normal 红灯开 branch. Its false return for a closed
                    // port is not checked, so the timing and flag are still recorded and the timer
                    // sends the off once one is running.
                    action("红灯开", null);

                    //record time
                    m_timenotchforred = System.DateTime.Now;

                    // Example: "5" gives 5 seconds. int.Parse throws on null or non-numeric text,
                    // which is not caught here, so the exception leaves action after the on frame
                    // was already sent, with m_bred still false.
                    m_intervalred = int.Parse(actionparameter);
                    m_bred = true;
                }
            }
            else if (actionname == "绿灯开")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "打开绿灯");

                try
                {
                    if (m_serialport == null)
                        return false;

                    byte[] message = new byte[8] { 0xfe, 0x05, 0x00, 0x01, 0xff, 0x00, 0xc9, 0xf5 };
                    m_serialport.Write(message, 0, 8);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }
            }
            else if (actionname == "绿灯关")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "关闭绿灯");

                try
                {
                    if (m_serialport == null)
                        return false;

                    byte[] message = new byte[8] { 0xfe, 0x05, 0x00, 0x01, 0x00, 0x00, 0x88, 0x05 };
                    m_serialport.Write(message, 0, 8);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }

            }
            else if (actionname == "绿灯开一会")
            {
                // Same pattern as 红灯开一会: the first call wins, the on goes out through the nested
                // action, and the parse can throw after the on was sent.
                if (m_bgreen == false)
                {
                    action("绿灯开", null);

                    //record time
                    m_timenotchforgreen = System.DateTime.Now;

                    m_intervalgreen = int.Parse(actionparameter);
                    m_bgreen = true;
                }
            }
            else if (actionname == "黄灯开")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "打开黄灯");

                try
                {
                    if (m_serialport == null)
                        return false;

                    byte[] message = new byte[8] { 0xfe, 0x05, 0x00, 0x02, 0xff, 0x00, 0x39, 0xf5 };
                    m_serialport.Write(message, 0, 8);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }
            }
            else if (actionname == "黄灯关")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "关闭黄灯");

                try
                {
                    if (m_serialport == null)
                        return false;

                    byte[] message = new byte[8] { 0xfe, 0x05, 0x00, 0x02, 0x00, 0x00, 0x78, 0x05 };
                    m_serialport.Write(message, 0, 8);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }

            }
            else if (actionname == "黄灯开一会")
            {
                // Same pattern as 红灯开一会, using the yellow triple.
                if (m_byellow == false)
                {
                    action("黄灯开", null);

                    //record time
                    m_timenotchforyellow = System.DateTime.Now;

                    m_intervalyellow = int.Parse(actionparameter);
                    m_byellow = true;
                }
            }
            else if (actionname == "声音开")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "打开声音");

                try
                {
                    if (m_serialport == null)
                        return false;

                    byte[] message = new byte[8] { 0xfe, 0x05, 0x00, 0x03, 0xff, 0x00, 0x68, 0x35 };
                    m_serialport.Write(message, 0, 8);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }
            }
            else if (actionname == "声音关")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "关闭声音");

                try
                {
                    if (m_serialport == null)
                        return false;

                    byte[] message = new byte[8] { 0xfe, 0x05, 0x00, 0x03, 0x00, 0x00, 0x29, 0xc5 };
                    m_serialport.Write(message, 0, 8);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }

            }
            else if (actionname == "声音开一会")
            {
                // Same pattern as 红灯开一会, using the sound triple.
                if (m_bsound == false)
                {
                    action("声音开", null);

                    //record time
                    m_timenotchforsound = System.DateTime.Now;

                    m_intervalsound = int.Parse(actionparameter);
                    m_bsound = true;
                }
            }
            else if (actionname == "全开")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "全部打开");

                try
                {
                    if (m_serialport == null)
                        return false;

                    // The two 全 frames are 10 bytes each and are sent as written.
                    byte[] message = new byte[10] { 0xfe, 0x0f, 0x00, 0x00, 0x00, 0x04, 0x01, 0xff, 0x31, 0xd2 };
                    m_serialport.Write(message, 0, 10);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }
            }
            else if (actionname == "全关")
            {
                //log
                if (logevent != null)
                    logevent(m_equipname + "全部关闭");

                try
                {
                    if (m_serialport == null)
                        return false;

                    byte[] message = new byte[10] { 0xfe, 0x0f, 0x00, 0x00, 0x00, 0x04, 0x01, 0x00, 0x71, 0x92 };
                    m_serialport.Write(message, 0, 10);
                }
                catch (Exception e1)
                {
                    //log
                    if (logevent != null)
                        logevent(e1.Message.ToString());
                }
            }
            else if (actionname == "全开一会")
            {
                // 全开一会 keeps its own flag, so it can run alongside single timed actions. When its
                // 全关 goes out, any output with a pending single timed off is switched off too, and
                // that output's own off is still sent later.
                if (m_ball == false)
                {
                    action("全开", null);

                    //record time
                    m_timenotchforall = System.DateTime.Now;

                    m_intervalall = int.Parse(actionparameter);
                    m_ball = true;
                }
            }

            // Reached by every branch that did not return early.
            return true;
        }

        //action if accomplished
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            // Nothing is tracked for completion. Callers get true at once, even for a timed action
            // whose off is still pending.
            return true;
        }

        //control panel
        public Window controlpanel()
        {
            // The panel keeps this instance and calls action on it directly, so its buttons go
            // through the same port checks.
            return new equip_talsarix_light_controlpanel(this);
        }

        /// <summary>
        /// Runs once a second on the application's dispatcher. The off goes out on
        /// the first tick where elapsed time is strictly above the interval. With 5 it comes 5 to 6
        /// s after the on; with 0 it comes on the first tick.
        /// </summary>
        private void m_timer_Tick(object sender, EventArgs e)
        {
            // All five triples are checked on every tick, so several offs can go out in one tick,
            // in the order red, green, yellow, sound, all.
            if (m_bred == true)
            {
                if ((System.DateTime.Now - m_timenotchforred).TotalSeconds > m_intervalred)
                {
                    // Write errors are caught inside action, so the flag below is cleared whether
                    // or not the off frame was written.
                    action("红灯关", null);

                    // Resetting the flag is what lets the next 红灯开一会 through its check.
                    m_intervalred = 0;
                    m_bred = false;
                }
            }

            if (m_bgreen == true)
            {
                // Same elapsed-time test as red, using the green triple.
                if ((System.DateTime.Now - m_timenotchforgreen).TotalSeconds > m_intervalgreen)
                {
                    action("绿灯关", null);

                    m_intervalgreen = 0;
                    m_bgreen = false;
                }
            }

            if (m_byellow == true)
            {
                if ((System.DateTime.Now - m_timenotchforyellow).TotalSeconds > m_intervalyellow)
                {
                    action("黄灯关", null);

                    m_intervalyellow = 0;
                    m_byellow = false;
                }
            }

            if (m_bsound == true)
            {
                if ((System.DateTime.Now - m_timenotchforsound).TotalSeconds > m_intervalsound)
                {
                    action("声音关", null);

                    m_intervalsound = 0;
                    m_bsound = false;
                }
            }

            if (m_ball == true)
            {
                // Same test for the 全 triple, which sends a single 全关.
                if ((System.DateTime.Now - m_timenotchforall).TotalSeconds > m_intervalall)
                {
                    action("全关", null);

                    m_intervalall = 0;
                    m_ball = false;
                }
            }
        }

        //inputs
        public List<string>inputs()
        {
            // A single input name; input ignores every other name.
            List<string> lstInputs = new List<string>();

            lstInputs.Add("输入信号");

            return lstInputs;
        }

        //outputs
        public List<string> outputs()
        {
            return new List<string>();
        }

        //input
        public void input(string inputname, int category, object value)
        {
            // category selects the runtime type of the boxed value, and each case casts to exactly
            // that type. A value of a different type, such as a boxed int sent as category 3,
            // throws InvalidCastException out of this method.
            if (inputname == "输入信号")
            {
                switch (category)
                {
                    case 1:
                        {
                            // Categories 1 to 4 switch everything with one 全开 or 全关: true or any
                            // value above zero means on, and false, zero or a negative means off.
                            bool bvalue = (bool)value;

                            if (bvalue == true)
                                action("全开", null);
                            else
                                action("全关", null);
                        }
                        break;
                    case 2:
                        {
                            int ivalue = (int)value;

                            if (ivalue > 0)
                                action("全开", null);
                            else
                                action("全关", null);
                        }
                        break;
                    case 3:
                        {
                            float fvalue = (float)value;

                            // Example: 0.5f sends 全开, and 0f or -1f sends 全关. NaN also fails the
                            // test and sends 全关.
                            if (fvalue > 0)
                                action("全开", null);
                            else
                                action("全关", null);
                        }
                        break;
                    case 4:
                        {
                            double dvalue = (double)value;

                            if (dvalue > 0)
                                action("全开", null);
                            else
                                action("全关", null);
                        }
                        break;
                    // Category 5 is accepted and does nothing. Any category outside 1 to 7 also
                    // falls through without an action.
                    case 5:
                        break;
                    case 6:
                        {
                            // Arrays set outputs one by one: index 0 is red, 1 green, 2 yellow, 3
                            // sound. Items past index 3 are ignored, a shorter array leaves the
                            // remaining outputs untouched, and an empty array sends nothing.
                            // Example: {1, 0} sends 红灯开, then 绿灯关.
                            byte[] value1 = (byte[])value;

                            for (int i = 0; i < value1.Length; ++i)
                            {
                                if (i == 0)
                                {
                                    if (value1[i] > 0)
                                        action("红灯开", null);
                                    else
                                        action("红灯关", null);
                                }
                                else if (i == 1)
                                {
                                    if (value1[i] > 0)
                                        action("绿灯开", null);
                                    else
                                        action("绿灯关", null);
                                }
                                else if (i == 2)
                                {
                                    if (value1[i] > 0)
                                        action("黄灯开", null);
                                    else
                                        action("黄灯关", null);
                                }
                                else if (i == 3)
                                {
                                    if (value1[i] > 0)
                                        action("声音开", null);
                                    else
                                        action("声音关", null);
                                }
                            }
                        }
                        break;
                    case 7:
                        {
                            // Same index mapping as category 6; a value above 0.0 means on.
                            double[] value1 = (double[])value;

                            for (int i = 0; i < value1.Length; ++i)
                            {
                                if (i == 0)
                                {
                                    if (value1[i] > 0)
                                        action("红灯开", null);
                                    else
                                        action("红灯关", null);
                                }
                                else if (i == 1)
                                {
                                    if (value1[i] > 0)
                                        action("绿灯开", null);
                                    else
                                        action("绿灯关", null);
                                }
                                else if (i == 2)
                                {
                                    if (value1[i] > 0)
                                        action("黄灯开", null);
                                    else
                                        action("黄灯关", null);
                                }
                                else if (i == 3)
                                {
                                    if (value1[i] > 0)
                                        action("声音开", null);
                                    else
                                        action("声音关", null);
                                }
                            }
                        }
                        break;
                }
            }
        }

        //state
        public string state()
        {
            // Only the existence of a port object is reported. The timer and any pending timed
            // flags do not affect the result.
            if (m_serialport != null)
                return "打开";
            else
                return "关闭";
        }

        //release
        public void release()
        {
            // Reuses the close path, so on a device that is already closed it only logs the
            // refusal. Pending timed flags are left as they are.
            action("通讯关闭", "");
        }
    }
}
