/*
 * Exposes Modbus register reads and writes as named actions and inputs, defined in the device's
 * JSON configuration file. setequipname loads that file into m_actions and m_inputs, and
 * actions(), inputs() and outputs() list names from those two collections. A one-shot action reads
 * registers once and raises the data event with the reply. A looping action runs a loopforaction
 * on its own thread, tracked by name in m_mamagingloopforactions until "停止" plus that name signals
 * it to stop. input() turns the incoming value into doubles, packs them high byte first into
 * 16-bit registers, calls a single- or multi-register write and raises the data event with the
 * result.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace cynovia
{
    public class equip_general2_commandbymodbus : equip_interface
    {
        //写日志、更新数据、更新控制面板，更新状态事件
        private definedelegate.logdelegate m_logevent = null;
        /// <summary>
        /// Custom add/remove accessors keep each handler chain in a private field, so this class
        /// and loopforaction can invoke it directly.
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

        /// <summary>
        /// Keyed by action name. An entry exists only from a successful start until a stop or
        /// release; loop threads never touch this dictionary.
        /// </summary>
        public Dictionary<string, loopforaction> m_mamagingloopforactions = new Dictionary<string, loopforaction>();

        //设置设备名称
        private string m_equipname = null;
        /// <summary>
        /// The configuration is loaded here, so the file "&lt;name&gt;_configuration.json" must
        /// already exist when the name is set; a failure is logged and leaves the lists as they
        /// were.
        /// </summary>
        public void setequipname(string equipname)
        {
            m_equipname = equipname;
            readconfigurationfromlocalfile();
        }//设置设备名称，在加载之前设置，只需加载时设置这一次

        //执行动作
        public List<string> actions()
        {
            List<string> actions = new List<string>();
            foreach (equip_general2_commandbymodbus_configuration.actionin actioninf in m_actions)
            {
                actions.Add(actioninf.actionname);
                // Each looping action adds a second name, so an action "A" with loop "yes" lists
                // "A" and "停止A"; action() recognises that prefix.
                if(actioninf.loop=="yes") actions.Add("停止"+actioninf.actionname);
            }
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
            return new equip_general2_commandbymodbus_configuration(m_equipname);
        }
        public void updateconfiguration()
        {
            try
            {
                // Success is logged only when the reread returns true;
                // readconfigurationfromlocalfile logs its own failures.
                if (readconfigurationfromlocalfile() && m_logevent != null) m_logevent(m_equipname + "更新配置成功");   //更新配置
            }
            catch (Exception ex)
            {
                if (m_logevent != null) m_logevent(ex.Message.ToString());
            }
        }//从系统配置界面返回时，弹出一个设置界面，设置完成后可以设置1、请求重新启动；2、更新配置
        private ObservableCollection<equip_general2_commandbymodbus_configuration.actionin> m_actions = new ObservableCollection<equip_general2_commandbymodbus_configuration.actionin>();
        private ObservableCollection<equip_general2_commandbymodbus_configuration.inputin> m_inputs = new ObservableCollection<equip_general2_commandbymodbus_configuration.inputin>();
        /// <summary>
        /// Entries are numbered from 1 up to the count: an actionnum of 2 reads actionname1 and
        /// actionname2 with their matching keys. A missing key throws, the method logs and returns
        /// false, and any entries added before the failure stay in the list.
        /// </summary>
        private bool readconfigurationfromlocalfile()
        {
            try
            {
                //读设备后缀名为_configuration.json的文件
                JObject root = null;
                using (JsonTextReader reader = new JsonTextReader(System.IO.File.OpenText(m_equipname + "_configuration.json")))
                {
                    root = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                }

                if (root != null)
                {
                    //解析actions
                    this.m_actions.Clear();
                    int actionnum = int.Parse(root["actionnum"].ToString());
                    for (int i = 1; i <= actionnum; ++i)
                    {
                        equip_general2_commandbymodbus_configuration.actionin actioninf = new equip_general2_commandbymodbus_configuration.actionin();
                        actioninf.actionname = root["actionname" + i].ToString();
                        actioninf.equipnumber = root["actionequipnumber" + i].ToString();
                        actioninf.registeraddress = root["actionregisteraddress" + i].ToString();
                        actioninf.registernumber = root["actionregisternumber" + i].ToString();
                        actioninf.loop = root["actionloop" + i].ToString();
                        actioninf.interval = root["actioninterval" + i].ToString();
                        this.m_actions.Add(actioninf);
                    }
                    //解析inputs
                    this.m_inputs.Clear();
                    int inputnum = int.Parse(root["inputnum"].ToString());
                    for (int i = 1; i <= inputnum; ++i)
                    {
                        equip_general2_commandbymodbus_configuration.inputin inputinf = new equip_general2_commandbymodbus_configuration.inputin();
                        inputinf.inputname = root["inputname" + i].ToString();
                        inputinf.equipnumber = root["inputequipnumber" + i].ToString();
                        inputinf.registeraddress = root["inputregisteraddress" + i].ToString();
                        // The inputregisternumber value is kept as text; input() accepts "1" or
                        // "2" registers per value.
                        inputinf.registernumperdata = root["inputregisternumber" + i].ToString();
                        inputinf.category = root["inputcategory" + i].ToString();
                        this.m_inputs.Add(inputinf);
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_logevent != null) m_logevent(ex.Message.ToString());
                return false;
            }
            return true;
        }//实际读配置的函数

        /// <summary>
        /// A name starting with "停止" is always taken as a stop request: the two characters are cut
        /// off, so "停止A" becomes "A" with mode false.
        /// </summary>
        public bool action(string actionname, string actionparameter)
        {
            //需要从配置文件里面读取actionname的内容
            bool mode = true ;
            if(actionname.StartsWith("停止"))
            {
                mode = false;
                actionname = actionname.Substring(2);
            }
            var actioiterable = m_actions.Where(i => i.actionname == actionname);
            // An unknown name is the only case that returns false. A failed start or stop is just
            // logged and still returns true.
            if (actioiterable.Any() == false) return false;

            if (actioiterable.First().loop == "no") //一次性执行
            {
                // byte.Parse and int.Parse throw on bad text, or on an equipnumber above 255 such
                // as "300", and nothing in this method catches it.
                byte[] data = modbus.modbus_readmultiregister(byte.Parse(actioiterable.First().equipnumber)
                    , communicationtool.stringtohexbyte(actioiterable.First().registeraddress), int.Parse(actioiterable.First().registernumber));
                if (m_dataevent != null) m_dataevent(m_equipname, actioiterable.First().actionname, (int)data_type.single_bytes, data);
            }
            else    //循环执行
            {
                if (mode)    //启动循环执行
                {
                    // A second start of a running loop only logs; it does not create another
                    // thread.
                    if (m_mamagingloopforactions.ContainsKey(actionname))    //已经启动
                    {
                        if (m_logevent != null) m_logevent(m_equipname + actionname + "启动失败,已经启动了!");
                    }
                    else
                    {
                        // The loop parameters are parsed once here, so later configuration updates
                        // do not affect a loop that is already running.
                        loopforaction loopforactioninstance = new loopforaction();
                        loopforactioninstance.actionname = actionname;
                        loopforactioninstance.equipnumber = byte.Parse(actioiterable.First().equipnumber);
                        loopforactioninstance.registeraddress = communicationtool.stringtohexbyte(actioiterable.First().registeraddress);
                        loopforactioninstance.registernumber = int.Parse(actioiterable.First().registernumber);
                        loopforactioninstance.interval = int.Parse(actioiterable.First().interval);
                        loopforactioninstance.me = this;
                        loopforactioninstance.exit = false;
                        System.Threading.Thread thread = new System.Threading.Thread(loopforactioninstance.execution);
                        thread.Start();
                        // The entry is added after the thread has started, and the thread never
                        // reads the dictionary.
                        m_mamagingloopforactions.Add(actionname, loopforactioninstance);
                    }
                }
                else    //停止循环执行
                {
                    if (m_mamagingloopforactions.ContainsKey(actionname) == false)  //未启动
                    {
                        if (m_logevent != null) m_logevent(m_equipname + actionname + "停止失败,因为没有启动!");
                    }
                    else    //有启动行为
                    {
                        // The thread sees the flag only after its current sleep. Because the entry
                        // is removed right away, the same action can be started again before the
                        // old thread has exited.
                        m_mamagingloopforactions[actionname].exit = true;
                        m_mamagingloopforactions.Remove(actionname);
                    }
                }
            }
            return true;
        }//mode true为启动循环动作，false为停止循环动作
        /// <summary>
        /// Holds one looping action's parsed parameters and a back reference to the device, so its
        /// thread can raise the device's data and log events. exit starts true, so execution
        /// returns at once unless action() clears it first.
        /// </summary>
        public class loopforaction
        {
            public string actionname;
            public byte equipnumber;
            public byte[] registeraddress;
            public int registernumber;
            public int interval;
            public bool exit = true;
            public equip_general2_commandbymodbus me;
            public void execution()
            {
                while (!exit)
                {
                    byte[] data = modbus.modbus_readmultiregister(equipnumber, registeraddress, registernumber);
                    if (me.m_dataevent != null) me.m_dataevent(me.m_equipname, actionname, (int)data_type.single_bytes, data);
                    // The pause in milliseconds between reads. exit is checked only after it, so a
                    // stop can take up to one interval.
                    System.Threading.Thread.Sleep(interval);
                }
                if (me.m_logevent != null) me.m_logevent(me.m_equipname + actionname + "退出循环执行线程");
            }
        }
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            return true;
        }

        //control panel 
        public Window controlpanel()
        {
            return new equip_general2_commandbymodbus_controlpanel(this);
        }

        //数据IO
        public List<string> inputs()
        {
            List<string> inputs = new List<string>();
            foreach (equip_general2_commandbymodbus_configuration.inputin inputinf in m_inputs) inputs.Add(inputinf.inputname);
            return inputs;
        }
        public List<string> outputs()
        {
            List<string> outputs = new List<string>();
            foreach (equip_general2_commandbymodbus_configuration.inputin inputinf in m_inputs) outputs.Add(inputinf.inputname);
            foreach (equip_general2_commandbymodbus_configuration.actionin actioninf in m_actions) outputs.Add(actioninf.actionname);
            return outputs;
        }
        /// <summary>
        /// Each accepted category becomes a double array: true gives {1}, 7 gives {7}, "2.5" gives
        /// {2.5}, and bytes {3, 4} give {3, 4}.
        /// </summary>
        public void input(string inputname, int category, object value)
        {
            //将数据转换为double
            double[] data = new double[1];
            // Every accepted type is converted to a double array before encoding. A string that does
            // not parse is logged and nothing is written.
            if (category == (int)data_type.single_boolean) data = new double[] { (bool)value == true ? 1 : 0 };
            else if (category == (int)data_type.single_int) data = new double[] { (int)value };
            else if (category == (int)data_type.single_float) data = new double[] { (float)value };
            else if (category == (int)data_type.single_double) data = new double[] { (double)value };
            else if (category == (int)data_type.single_string) { try { data = new double[] { double.Parse(value.ToString()) }; } catch (Exception ex) { if (m_logevent != null) m_logevent(ex.Message.ToString()); return; } }
            else if (category == (int)data_type.single_bytes) { byte[] values = (byte[])value; data = new double[values.Length]; for (int i = 0; i < data.Length; ++i) data[i] = values[i]; }   //写入byte[]按照系统格式来
            // This is a separate if rather than part of the chain. A double-array value is used as
            // passed, and any category not listed leaves the single 0 set above.
            if (category == (int)data_type.single_doublestring) data = (double[])value;

            var inputiterable = m_inputs.Where(i => i.inputname == inputname);

            // An unknown input name writes nothing; the return comes only after the value has been
            // converted.
            if (inputiterable.Any() == false) return;

            // A single value with one register per value uses the single-register write. Doubles
            // are truncated to int, and 300 becomes bytes 0x01, 0x2C, high byte first.
            if (data.Length == 1 && inputiterable.First().registernumperdata == "1")
            {
                byte[] input_byte = new byte[2];
                input_byte[0] = (byte)((int)data[0] >> 8);
                input_byte[1] = (byte)((int)data[0]);
                byte[] result = modbus.modbus_writesingleregister(byte.Parse(inputiterable.First().equipnumber),
                    communicationtool.stringtohexbyte(inputiterable.First().registeraddress),
                    input_byte);
                if (m_dataevent != null) m_dataevent(m_equipname, inputiterable.First().inputname, (int)data_type.single_bytes, result);
            }
            else
            {
                // Every other case uses the multi-register write: three values at "2" registers
                // each give 6 registers and a 12-byte buffer.
                int registernumberperelement = int.Parse(inputiterable.First().registernumperdata);
                int totalregisternumber = registernumberperelement * data.Length;
                //数据转换为byte
                byte[] input_byte = new byte[totalregisternumber * 2];
                for (int i = 0; i < data.Length; ++i)
                {
                    // At "1", each value takes 2 bytes at offset 2i. At "2", it takes 4 bytes at
                    // offset 4i, most significant first, so 70000 becomes 00 01 11 70. Any other
                    // count leaves the buffer sized but zero-filled.
                    if (inputiterable.First().registernumperdata == "1")    //1+1位数数据
                    {
                        input_byte[2 * i] = (byte)((int)data[i] >> 8);
                        input_byte[2 * i + 1] = (byte)((int)data[i]);
                    }
                    else if (inputiterable.First().registernumperdata == "2") //2+2位数数据
                    {
                        input_byte[4 * i] = (byte)((int)data[i] >> 24);
                        input_byte[4 * i + 1] = (byte)((int)data[i] >> 16);
                        input_byte[4 * i + 2] = (byte)((int)data[i] >> 8);
                        input_byte[4 * i + 3] = (byte)((int)data[i]);
                    }
                }

                byte[] result = modbus.modbus_writemultiregister(byte.Parse(inputiterable.First().equipnumber),
                    communicationtool.stringtohexbyte(inputiterable.First().registeraddress),
                    input_byte, totalregisternumber);
                if (m_dataevent != null) m_dataevent(m_equipname, inputiterable.First().inputname, (int)data_type.single_bytes, result);
            }
        }

        public string state()
        {
            // Always the same text; it does not reflect whether any loop is running.
            return "正常";
        }//返回停止或者运行或者异常
        /// <summary>
        /// Signals every running loop to stop and empties the dictionary without waiting. Each
        /// thread exits after its current sleep and logs as it leaves.
        /// </summary>
        public void release()
        {
            System.Collections.IDictionaryEnumerator enumerator = m_mamagingloopforactions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                loopforaction action = (loopforaction)enumerator.Value;
                action.exit = true;
            }
            m_mamagingloopforactions.Clear();
        }
    }

}
