/*
 * A WPF dialog edits a frame head, a data index and a list of named outputs, each with a byte
 * count and a type. It stores them as flat, numbered JSON keys in a file named after the device,
 * and reloads that file when it opens. A driver class reads actions and inputs from a file of the
 * same name and offers the actions by name. It sends a one-shot action's command bytes through its
 * data event, and runs each looped action on its own thread until that action is stopped or
 * released. Its input method turns an incoming value into numbers and packs them into a big-endian
 * frame: head, optional length field, data, tail and an optional two-byte modbus CRC. It then
 * hands the frame to the data event; both classes need the device name set before the file is
 * read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    /// <summary>
    /// equip_general2_analysebyprotocol_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general2_analysebyprotocol_configuration : Window
    {
        //输出类
        public class output : notifybase
        {
            private string m_outputname;
            /// <summary>
            /// Each setter raises change notification under the property's own name, so a list view
            /// bound to these items refreshes; the string passed must stay equal to the property
            /// name.
            /// </summary>
            public string outputname
            {
                get { return m_outputname; }
                set
                {
                    m_outputname = value;
                    OnPropertyChanged("outputname");
                }
            }

            private string m_datanum;
            /// <summary>
            /// Holds the byte count chosen from the data-size combo box as text, "2" or "4"; its
            /// notification string matches this property name, not the field name.
            /// </summary>
            public string datarnum
            {
                get { return m_datanum; }
                set
                {
                    m_datanum = value;
                    OnPropertyChanged("datarnum");
                }
            }
            private string m_category;
            /// <summary>
            /// Holds the chosen type name as text, written to the JSON unchanged.
            /// </summary>
            public string category
            {
                get { return m_category; }
                set
                {
                    m_category = value;
                    OnPropertyChanged("category");
                }
            }
        }
        /// <summary>
        /// Bound as the list view's item source in the constructor, so adding or removing items
        /// here updates the list on screen; its order is the order in which outputs are numbered
        /// when saved.
        /// </summary>
        public ObservableCollection<output> m_outputs = new ObservableCollection<output>();
        private string m_equipname = null;
        /// <summary>
        /// Stores the device name that builds the file name, binds the list and fills both combo
        /// boxes with fixed string items; the selection handler looks saved values up among these
        /// strings, so only values from these lists can be reselected.
        /// </summary>
        public equip_general2_analysebyprotocol_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
            listviewoutputs.ItemsSource = m_outputs;
            comboboxdatanum.Items.Add("2");
            comboboxdatanum.Items.Add("4");

            comboboxcategory.Items.Add("add7");
            comboboxcategory.Items.Add("add8");
            comboboxcategory.Items.Add("short");
            comboboxcategory.Items.Add("int");
            comboboxcategory.Items.Add("float");
        }
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order and only the first failing one is shown; the data index must
            // pass tool.IsInt but is still saved as trimmed text, not as a number.
            if (textboxhead.Text.Trim() == "")
                textBlockmessage.Text = "请输入帧头";
            else if (textboxdataindex.Text.Trim() == "")
                textBlockmessage.Text = "请输入数据位索引";
            else if (!tool.IsInt(textboxdataindex.Text.Trim()))
                textBlockmessage.Text = "数据位索引应该是数字";
            else if (m_outputs.Count() == 0)
                textBlockmessage.Text = "请配置至少一个输出";
            else
            {
                // Builds a flat object of head, dataindex and outputnum, then three keys per
                // output with a suffix counting from 1, so two outputs give outputname1 and
                // outputname2 and so on; Window_Loaded reads back exactly these keys. Every value
                // is stored as a string, outputnum included.
                JObject cddef = new JObject();
                cddef.Add("head", new JValue(textboxhead.Text.Trim()));
                cddef.Add("dataindex", new JValue(textboxdataindex.Text.Trim()));
                cddef.Add("outputnum", new JValue(m_outputs.Count().ToString()));
                //输出
                for (int i = 1; i <= m_outputs.Count(); i++)
                {
                    // The key suffix i runs from 1 while the list is indexed from 0, hence i - 1.
                    cddef.Add("outputname" + i, new JValue(m_outputs[i - 1].outputname));
                    cddef.Add("outputdatanum" + i, new JValue(m_outputs[i - 1].datarnum));
                    cddef.Add("outputcategory" + i, new JValue(m_outputs[i - 1].category));
                }
                try
                {
                    // The file is named after the device and overwrites any earlier file. A failed
                    // write shows its reason and keeps the dialog open.
                    using (StreamWriter file = new StreamWriter(m_equipname + "_configuration.json"))
                    using (JsonTextWriter writer = new JsonTextWriter(file))
                    {
                        writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                        cddef.WriteTo(writer);
                    }
                }
                catch (Exception ex) { textBlockmessage.Text = ex.Message; return; }
                // Setting DialogResult closes a window shown with ShowDialog and makes that call
                // return true; it is reached only after the file has been written.
                DialogResult = true;
            }
        }
        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes with a false result and writes nothing.
            DialogResult = false;
        }
        /// <summary>
        /// Fills the form from the saved file when the window loads. Any failure, such as a missing
        /// file, a missing key or a non-numeric outputnum, is silently ignored, and fields or
        /// outputs read before the failure stay filled.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject cddef = null;
                // Uses the same file name as buttonok_Click, so the dialog reopens with what was
                // last saved for this device.
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    cddef = (JObject)JToken.ReadFrom(reader);
                }
                if (cddef != null)
                {
                    textboxhead.Text = cddef["head"].ToString();
                    textboxdataindex.Text = cddef["dataindex"].ToString();
                    // outputnum sets how many numbered key triples are read; with 0 no outputs are
                    // added.
                    int outputnum = int.Parse(cddef["outputnum"].ToString());
                    for (int i = 1; i <= outputnum; i++)
                    {
                        output c = new output();                        
                        c.outputname = cddef["outputname" + i].ToString();
                        c.datarnum = cddef["outputdatanum" + i].ToString();
                        c.category = cddef["outputcategory"+i].ToString();
                        m_outputs.Add(c);
                    }
                }
            }
            catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed; the empty catch ignores
            // that so a click never ends the program.
            try { DragMove(); } catch { }
        }
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Behaves the same as the cancel button.
            DialogResult = false;
        }

        /// <summary>
        /// Copies the selected output into the editing fields; IndexOf gives -1 for a value that is
        /// not among the combo box items, which clears that combo box's selection. It returns early
        /// when the selection becomes empty, such as after the selected item is removed.
        /// </summary>
        private void listviewoutputs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listviewoutputs.SelectedIndex == -1)
                return;
            output c = listviewoutputs.SelectedItem as output;
            textboxoutputname.Text = c.outputname;
            comboboxdatanum.SelectedIndex = comboboxdatanum.Items.IndexOf(c.datarnum);
            comboboxcategory.SelectedIndex = comboboxcategory.Items.IndexOf(c.category);
        }
        private void buttonaddoutput_Click(object sender, RoutedEventArgs e)
        {
            // New outputs are appended at the end, so they get the next number when saved, and
            // duplicate names are not checked; adding always creates a new item rather than
            // changing the selected one.
            if (textboxoutputname.Text.Trim() == "")
                textBlockmessage.Text = "新建失败,请输入输出名称";
            else if (comboboxdatanum.SelectedIndex == -1)
                textBlockmessage.Text = "新建失败,请选择占字节数";
            else if (comboboxcategory.SelectedIndex == -1)
                textBlockmessage.Text = "新建失败,请选择输出类型";
            else
            {                
                output newoutput = new output();
                newoutput.outputname = textboxoutputname.Text.Trim();
                newoutput.datarnum = comboboxdatanum.SelectedItem.ToString();
                newoutput.category=comboboxcategory.SelectedItem.ToString();
                m_outputs.Add(newoutput);
            }
        }
        /// <summary>
        /// Removes the selected output object itself; with no selection nothing happens.
        /// </summary>
        private void buttondeloutput_Click(object sender, RoutedEventArgs e)
        {
            if (listviewoutputs.SelectedIndex == -1)
                return;
            output c = listviewoutputs.SelectedItem as output;
            m_outputs.Remove(c);
        }
    }
    //通用串口命令
    public class equip_general2_commandbyprotocol : equip_interface
    {
        /// <summary>
        /// Running looped actions keyed by action name without the stop prefix; a present key means
        /// its thread is running, which action uses to refuse a second start or a stop of an action
        /// that is not running.
        /// </summary>
        public Dictionary<string, loopforaction> m_mamagingloopforactions = new Dictionary<string, loopforaction>();
        private string m_equipname = null;
        /// <summary>
        /// Holds what one looping thread needs: the command bytes, the pause in milliseconds, and
        /// the owning driver whose events and device name it uses.
        /// </summary>
        public class loopforaction
        {
            public string actionname;
            public byte[] command;
            public int interval;
            public equip_general2_commandbyprotocol me;
            /// <summary>
            /// Sends the same command through the owner's data event and then sleeps for interval
            /// milliseconds, repeating until exit is set; a stop therefore takes effect only after
            /// the current sleep ends, and the exit log line is written from this thread.
            /// </summary>
            public void execution()
            {
                while (!exit)
                {
                    //向主界面发送数据
                    if (me.dataevent != null)
                        me.dataevent(me.m_equipname, actionname, (int)definedefine.datatype.bytes, command);

                    //等待一定时间
                    Thread.Sleep(interval);
                }
                //退出提示
                if (me.logevent != null)
                    me.logevent(me.m_equipname + actionname + "退出循环执行线程");
            }
            /// <summary>
            /// Starts true, so execution on a fresh object would end at once; action sets it false
            /// just before starting the thread, and a stop or release sets it true again.
            /// </summary>
            public bool exit = true;
        }

        //事件处理
        public event definedelegate.logdelegate logevent;
        /// <summary>
        /// Receives the device name, the action or input name, a data type code and the bytes to
        /// send; it is raised on the caller's thread and also on each loop thread.
        /// </summary>
        public event definedelegate.datadelegate dataevent;
        public event definedelegate.controlpaneldelegate controlpanelevent;
        public event definedelegate.statedelegate stateevent;

        //设置设备名
        public void setequipname(string equipname)
        {
            // Setting the name reads that device's file at once; read errors go to logevent, which
            // only reaches a handler already subscribed at that moment.
            m_equipname = equipname;
            readconfigurationfromlocalfile();
        }

        //提供的动作
        public List<string> actions()
        {
            // Lists each configured action by name and, for actions whose loop value is exactly
            // "yes", also a stop entry made of the two-character stop prefix plus the name; action
            // strips that prefix to find the same entry.
            List<string> s = new List<string>();
            foreach (equip_general2_commandbyprotocol_configuration.actionin c in m_actions)
            {
                s.Add(c.actionname);
                if (c.loop == "yes")
                    s.Add("停止" + c.actionname);
            }
            return s;
        }
        //动作是否需要参数,通过对话框获取参数
        public bool actionhasparameter(string actionname)
        {
            // No action takes parameters, so the parameter dialog below is never needed and
            // returns null.
            return false;
        }
        //动作参数获取对话框
        public Window actionparameterpage(string actionname)
        {
            return null;
        }
        //配置对话框
        public Window configurationpage()
        {
            return new equip_general2_commandbyprotocol_configuration(m_equipname);
        }
        //更新配置 版本更新或设备先执行,驱动后加载
        public void updateconfiguration()
        {
            try
            {
                // Reads the file again for the current device name, refilling the action and input
                // lists if the file parses.
                readconfigurationfromlocalfile();
                if (logevent != null)
                    logevent(m_equipname + "更新配置成功");
            }
            catch (Exception ex)
            {
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }
        //从本地文件读入配置
        private ObservableCollection<equip_general2_commandbyprotocol_configuration.actionin> m_actions = new ObservableCollection<equip_general2_commandbyprotocol_configuration.actionin>();
        /// <summary>
        /// Input definitions read from the file; input uses them to frame outgoing bytes, and
        /// inputs and outputs list their names.
        /// </summary>
        private ObservableCollection<equip_general2_commandbyprotocol_configuration.inputin> m_inputs = new ObservableCollection<equip_general2_commandbyprotocol_configuration.inputin>();

        /// <summary>
        /// Parses the whole file first, then clears and refills the actions and after them the
        /// inputs. A parse failure leaves both lists as they were, while a missing key partway
        /// through leaves the list being filled only partly refilled. Counts come from actionnum
        /// and inputnum, keys are numbered from 1, and every field is kept as a string and parsed
        /// when used.
        /// </summary>
        private void readconfigurationfromlocalfile()
        {
            try
            {
                JObject cddef = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    cddef = (JObject)JToken.ReadFrom(reader);
                }
                if (cddef != null)
                {
                    m_actions.Clear();
                    int actionnum = int.Parse(cddef["actionnum"].ToString());
                    for (int i = 1; i <= actionnum; i++)
                    {
                        equip_general2_commandbyprotocol_configuration.actionin c = new equip_general2_commandbyprotocol_configuration.actionin();
                        c.actionname = cddef["actionname" + i].ToString();
                        c.commandstring = cddef["actioncommandstring" + i].ToString();
                        c.loop = cddef["actionloop" + i].ToString();
                        c.interval = cddef["actioninterval" + i].ToString();
                        m_actions.Add(c);
                    }

                    m_inputs.Clear();
                    // The counter variable is reused here for the input count.
                    actionnum = int.Parse(cddef["inputnum"].ToString());
                    for (int i = 1; i <= actionnum; i++)
                    {
                        equip_general2_commandbyprotocol_configuration.inputin c = new equip_general2_commandbyprotocol_configuration.inputin();
                        c.inputname = cddef["inputname" + i].ToString();
                        c.head = cddef["inputhead" + i].ToString();
                        c.lengthcategory = cddef["inputlengthcategory" + i].ToString();
                        c.bytenumberforlength = cddef["inputbytenumberforlength" + i].ToString();
                        c.bytenumberperdata = cddef["inputbytenumberperdata" + i].ToString();
                        c.category = cddef["inputcategory" + i].ToString();
                        c.tail = cddef["inputtail" + i].ToString();
                        c.check = cddef["inputcheck" + i].ToString();
                        m_inputs.Add(c);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logevent != null)
                    logevent(ex.Message.ToString());
            }
        }
        //执行动作
        public bool action(string actionname, string actionparameter)
        {
            // A name starting with the stop prefix means stop; the prefix is removed so the lookup
            // and the dictionary key use the plain action name. Only the first action with that
            // name is used.
            bool startloop = true;
            string name = actionname;
            if (name.StartsWith("停止"))
            {
                startloop = false;
                name = name.Substring(2);
            }

            IEnumerable<equip_general2_commandbyprotocol_configuration.actionin> acs = m_actions.Where(i => i.actionname == name);
            if (acs.Any())
            {
                // A loop value of "no" sends the command once and any other value is treated as
                // looped; a stop-prefixed name for a one-shot action still sends its command.
                if (acs.First().loop == "no")
                {
                    //转换成命令
                    byte[] command = communicationtool.stringtohexbyte(acs.First().commandstring);
                    //向主界面发送数据
                    if (dataevent != null)
                        dataevent(m_equipname, acs.First().actionname, (int)definedefine.datatype.bytes, command);
                }
                else
                {
                    if (startloop)
                    {
                        //已经存在
                        if (m_mamagingloopforactions.ContainsKey(name))
                        {
                            if (logevent != null)
                                logevent(m_equipname + name + "启动失败,已经启动了!");
                        }
                        else
                        {
                            // exit is cleared before the thread starts; otherwise execution would
                            // see true and end at once.
                            loopforaction ls = new loopforaction();
                            ls.actionname = name;
                            ls.command = communicationtool.stringtohexbyte(acs.First().commandstring);
                            // interval is stored as text in the file and is used as the sleep in
                            // milliseconds.
                            ls.interval = int.Parse(acs.First().interval);
                            ls.me = this;                            
                            ls.exit = false;

                            Thread loopthread = new Thread(new ThreadStart(ls.execution));
                            loopthread.Start();

                            // Recording the entry lets a later stop or release find this object.
                            m_mamagingloopforactions.Add(name, ls);
                        }
                    }
                    else
                    {
                        if (!m_mamagingloopforactions.ContainsKey(name))
                        {
                            if (logevent != null)
                                logevent(m_equipname + name + "停止失败,因为没有启动!");
                        }
                        else
                        {
                            // Setting exit lets the thread end after its current sleep; the entry
                            // is removed at once, so the same action can be started again before
                            // the old thread has ended.
                            m_mamagingloopforactions[name].exit = true;
                            m_mamagingloopforactions.Remove(name);
                        }
                    }
                }
                // True means the action name matched, whether or not a start or stop succeeded;
                // false only when no action has that name.
                return true;
            }
            return false;
        }
        //判断动作是否执行完
        public bool actionaccomplished(string actionname, string actionparameter)
        {
            // Actions count as finished once sent, so this always reports done.
            return true;
        }
        //提供的控制面板
        public Window controlpanel()
        {
            return new equip_general2_commandbyprotocol_controlpanel(this);
        }
        //提供的输入
        public List<string> inputs()
        {
            List<string> s = new List<string>();
            foreach (equip_general2_commandbyprotocol_configuration.inputin c in m_inputs)
                s.Add(c.inputname);
            return s;
        }
        //提供的输出
        public List<string> outputs()
        {
            // Lists input names first, then action names.
            List<string> s = new List<string>();
            foreach (equip_general2_commandbyprotocol_configuration.inputin c in m_inputs)
                s.Add(c.inputname);
            foreach (equip_general2_commandbyprotocol_configuration.actionin c in m_actions)
                s.Add(c.actionname);
            return s;
        }
        //接收输入,通过设备的输入输出连接
        public void input(string inputname, int category, object value)
        {
            //数值
            double[] dvalue = new double[1];
            // Turns the value into an array of doubles: add7 values are taken as bool giving 1 or
            // 0, numeric kinds give one element, text is parsed and stays 0 when parsing fails,
            // and bytes give one element per byte. Any other category leaves a single 0. The cast
            // must match the category code or it throws.
            if (category == (int)definedefine.datatype.add7)
                dvalue[0] = (bool)value ? 1 : 0;
            else if (category == (int)definedefine.datatype.integer)
                dvalue[0] = (int)value;
            else if (category == (int)definedefine.datatype.single)
                dvalue[0] = (float)value;
            else if (category == (int)definedefine.datatype.d_double)
                dvalue[0] = (double)value;
            else if (category == (int)definedefine.datatype.str)
            {
                try { dvalue[0] = double.Parse(value.ToString()); }
                catch { }
            }
            else if (category == (int)definedefine.datatype.bytes)
            {
                byte[] vs = (byte[])value;
                dvalue = new double[vs.Length];
                for (int i = 0; i < dvalue.Length; i++)
                    dvalue[i] = vs[i];
            }
            // A double array replaces the result outright; this check stands apart from the chain
            // above.
            if (category == (int)definedefine.datatype.d_doublearr)
                dvalue = (double[])value;

            // Input names not in the configuration are ignored and nothing is sent.
            IEnumerable<equip_general2_commandbyprotocol_configuration.inputin> cs = m_inputs.Where(i => i.inputname == inputname);
            if (!cs.Any())
                return;
            //数据长度值占多少个字节,0为不占字节
            int colnumberforlength = int.Parse(cs.First().bytenumberforlength);
            // Stays null when no length field is configured; the copy loop below then runs zero
            // times.
            byte[] colforlength = null;
            //每次先计算数据占多少个字节
            if (colnumberforlength > 0)
            {
                //数据值数据
                colforlength = new byte[colnumberforlength];
                int number = 0;
                // With lengthcategory "byte" the field counts data bytes, otherwise it counts
                // values: three values of 2 bytes give 6 or 3.
                if (cs.First().lengthcategory == "byte")
                    number = int.Parse(cs.First().bytenumberperdata) * dvalue.Length;
                else
                    number = dvalue.Length;
                // Writes number big-endian, shifting byte i right by 8 once for each byte after
                // it: with a 2-byte field and 300 (0x012C), byte 0 is 300 >> 8 = 0x01 and byte 1
                // is (byte)300 = 0x2C. Higher bits that do not fit are dropped.
                for (int i = 0; i < colnumberforlength; i++)
                {
                    int temp = number;
                    for (int j = colnumberforlength - i; j > 1; j--)
                        temp = temp >> 8;
                    colforlength[i] = (byte)temp;
                }
            }

            //数据的个数按照类型算,每个数据占字节数从设置数据输出设置里读出来
            byte[] datas = new byte[dvalue.Length * int.Parse(cs.First().bytenumberperdata)];
            // Each value is truncated to int and written big-endian in 1, 2 or 4 bytes, so 258 in
            // 2 bytes gives 0x01, 0x02; any other width leaves its bytes at zero, and values wider
            // than the width lose their high bits.
            for (int i = 0; i < dvalue.Length; i++)
            {
                if (int.Parse(cs.First().bytenumberperdata) == 1)
                {
                    datas[i] = (byte)(int)(dvalue[i]);
                }
                else if (int.Parse(cs.First().bytenumberperdata) == 2)
                {
                    datas[2 * i] = (byte)((int)(dvalue[i]) >> 8);
                    datas[2 * i + 1] = (byte)((int)(dvalue[i]));
                }
                else if (int.Parse(cs.First().bytenumberperdata) == 4)
                {
                    datas[4 * i] = (byte)((int)(dvalue[i]) >> 24);
                    datas[4 * i + 1] = (byte)((int)(dvalue[i]) >> 16);
                    datas[4 * i + 2] = (byte)((int)(dvalue[i]) >> 8);
                    datas[4 * i + 3] = (byte)((int)(dvalue[i]));
                }
            }

            //开始赋值输出
            byte[] headbyte = communicationtool.stringtohexbyte(cs.First().head);
            byte[] tailbyte = communicationtool.stringtohexbyte(cs.First().tail);
            // The frame is head, length field, data, tail, then two check bytes only when check is
            // "modbus": a 2-byte head, 1-byte length, 6 data bytes, 1-byte tail and a modbus check
            // give 12 bytes.
            int outputlength = headbyte.Length + colnumberforlength + datas.Length + tailbyte.Length;
            //如果需要校验为2个字节
            if (cs.First().check=="modbus")
                outputlength += 2;
            byte[] output = new byte[outputlength];

            int index = 0;
            for (int i = 0; i < headbyte.Length; i++)
            {
                output[index + i] = headbyte[i];
            }
            // index is set rather than added here because it started at 0; each later step
            // advances it past the part just copied.
            index = headbyte.Length;
            for (int i = 0; i < colnumberforlength; i++)
            {
                output[index + i] = colforlength[i];
            }
            index += colnumberforlength;
            for (int i = 0; i < datas.Length; i++)
            {
                output[index + i] = datas[i];
            }
            index += datas.Length;
            for (int i = 0; i < tailbyte.Length; i++)
            {
                output[index + i] = tailbyte[i];
            }
            index += tailbyte.Length;
            if (cs.First().check=="modbus")
            {
                // The CRC covers every byte before the last two, the whole frame except the check
                // itself, and is stored high byte first.
                int crcc = modbus.crc16(output, output.Length - 2);
                output[index] = (byte)(crcc >> 8);
                output[index + 1] = (byte)(crcc);
            }

            //向主界面发送数据
            if (dataevent != null)
                dataevent(m_equipname, cs.First().inputname, (int)definedefine.datatype.bytes, output);
        }
        //状态
        public string state()
        {
            // Always reports the same fixed state.
            return "正常";
        }       
        //释放使用的资源
        public void release()
        {
            // Flags every running loop to stop and forgets them all; each thread ends only after
            // its current sleep, so threads may still run briefly after this returns.
            IDictionaryEnumerator iter = m_mamagingloopforactions.GetEnumerator();
            while (iter.MoveNext())
            {
                ((loopforaction)iter.Value).exit = true;
            }
            m_mamagingloopforactions.Clear();
        }
    }
}
