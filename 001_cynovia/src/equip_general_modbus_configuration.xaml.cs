/*
 * Edits one device's Modbus polling settings and keeps them in a JSON file named after the device.
 * On load it fills the COM port choices, then reads that file if it exists and restores the
 * connection fields, the polling fields and the output list. The add and delete buttons change an
 * observable collection that the list view shows, and selecting an entry copies its values back
 * into the editor fields. OK checks the form one field at a time and stops at the first problem
 * with a message. It then writes a flat JSON object and ends the dialog with true; cancel and the
 * close image end it with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using System.IO;
using Newtonsoft.Json;

namespace cynovia
{
    /// <summary>
    /// equip_general_modbus_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general_modbus_configuration : Window
    {
        /// <summary>
        /// Shown by the list view through ItemsSource, so adding or removing entries updates the
        /// list. The order of entries sets the numbering of the output keys in the saved JSON.
        /// </summary>
        public ObservableCollection<output> m_outputs = new ObservableCollection<output>();
        /// <summary>
        /// Prefix of the settings file name, used by both saving and loading.
        /// </summary>
        private string m_equipname = null;
        /// <summary>
        /// Keeps the device name and binds the output list. It fills the register-count choices
        /// with the strings "1" and "2" and the category choices with three strings, then selects
        /// the first of each.
        /// </summary>
        public equip_general_modbus_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
            listviewoutputs.ItemsSource = m_outputs;
            comboboxregisternum.Items.Add("1");  
            comboboxregisternum.Items.Add("2");                     
            comboboxregisternum.SelectedIndex = 0;
            comboboxcategory.Items.Add("add");
            comboboxcategory.Items.Add("int");
            comboboxcategory.Items.Add("float");            
            comboboxcategory.SelectedIndex = 0;
        }

        /// <summary>
        /// Validates the form, checks register totals against the outputs, then saves. Any failed
        /// check writes a message into textBlockmessage and returns without saving.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true treats an unset state as the
            // serial-port branch.
            if (radiobuttontcp.IsChecked == true)
            {
                if (textboxip.Text.Trim() == "")
                {
                    textBlockmessage.Text = "请输入IP地址"; return;
                }
                if (!tool.IsIpv4(textboxip.Text.Trim()))
                {
                    textBlockmessage.Text = "IP地址不合法"; return;
                }
                if (textboxport.Text.Trim() == "")
                {
                    textBlockmessage.Text = "请输入端口"; return;
                }
                if (!tool.IsInt(textboxport.Text.Trim()))
                {
                    textBlockmessage.Text = "端口应该是数字"; return;
                }
            }
            else
            {
                if (comboboxcom.SelectedIndex == -1)
                {
                    textBlockmessage.Text = "请选择串口号"; return;
                }
                if (textboxbaud.Text.Trim() == "")
                {
                    textBlockmessage.Text = "请输入波特率"; return;
                }
                if (!tool.IsInt(textboxbaud.Text.Trim()))
                {
                    textBlockmessage.Text = "波特率应该是数字"; return;
                }
            }
            if (textboxinterval.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入时间间隔"; return;
            }
            if (!tool.IsInt(textboxinterval.Text.Trim()))
            {
                textBlockmessage.Text = "时间间隔应该是数字"; return;
            }
            if (textboxequipnumber.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入设备号"; return;
            }
            if (!tool.IsInt(textboxequipnumber.Text.Trim()))
            {
                textBlockmessage.Text = "设备号应该是数字"; return;
            }
            if (textboxregisteraddress.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入寄存器首地址"; return;
            }
            if (!tool.IsInt(textboxregisteraddress.Text.Trim()))
            {
                textBlockmessage.Text = "寄存器首地址应该是数字"; return;
            }
            if (textboxregisternum.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入寄存器个数"; return;
            }
            if (!tool.IsInt(textboxregisternum.Text.Trim()))
            {
                textBlockmessage.Text = "寄存器个数应该是数字"; return;
            }
            // A configuration needs at least one output.
            if (m_outputs.Count() == 0)
            {
                textBlockmessage.Text = "请配置至少一个输出"; return;
            }
            // Adds up the registers used by all outputs. Outputs created in this form carry "1" or
            // "2".
            int registernumtotal = 0;
            foreach (output o in m_outputs)
            {
                registernumtotal = registernumtotal + int.Parse(o.registernum);
            }
            // The read count must cover every output. For example, outputs using "1" and "2" need
            // 3, so a read count of 2 is rejected.
            if (int.Parse(textboxregisternum.Text.Trim()) < registernumtotal)
            {
                textBlockmessage.Text = "读取寄存器个数不能小于输出所占用寄存器个数"; return;
            }

            // Every value is stored as a JSON string, numbers included, because each one is copied
            // straight from text.
            JObject jo = new JObject();
            if (radiobuttontcp.IsChecked == true)
            {
                jo.Add("communication", "tcp");
                jo.Add("ip", textboxip.Text.Trim());
                jo.Add("port", textboxport.Text.Trim());
            }
            else 
            {
                jo.Add("communication", "com");
                jo.Add("com", comboboxcom.SelectedItem.ToString());
                jo.Add("baud", textboxbaud.Text.Trim());                
            }
            jo.Add("interval", textboxinterval.Text.Trim());            
            jo.Add("equipnumber", textboxequipnumber.Text.Trim());
            jo.Add("registeraddress", textboxregisteraddress.Text.Trim());
            jo.Add("registernum", textboxregisternum.Text.Trim());
            jo.Add("outputnum", m_outputs.Count().ToString());
            // Keys are numbered from 1, so the first output becomes outputname1,
            // outputregisternum1 and outputcategory1. outputnum tells the loader how many numbered
            // sets to read.
            for (int i = 1; i <= m_outputs.Count(); i++)
            {               
                jo.Add("outputname" + i, m_outputs[i - 1].outputname);
                jo.Add("outputregisternum" + i, m_outputs[i - 1].registernum);
                jo.Add("outputcategory" + i, m_outputs[i - 1].category);
            }
            try
            {
                // The path is relative to the current working directory, and an existing file is
                // overwritten. Write errors are shown in the message area, and the dialog stays
                // open.
                using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                using (JsonTextWriter jw = new JsonTextWriter(sw))
                {
                    jw.Formatting = Formatting.Indented;
                    jo.WriteTo(jw);
                }
            }
            catch (Exception ex) { textBlockmessage.Text = ex.Message; return; }
            // When the window is shown as a modal dialog, setting DialogResult closes it and makes
            // ShowDialog return this value.
            DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Fills COM1 to COM80 before loading, so a saved port name can be matched to its index.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {            
            for (int i = 1; i <= 80; i++) comboboxcom.Items.Add("COM"+i);
            comboboxcom.SelectedIndex = 0;
            // Any exception is ignored, such as a missing file, a missing key or a non-numeric
            // outputnum. Fields filled before that point keep their values.
            try
            {
                JObject jo = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    jo = (JObject)JToken.ReadFrom(reader);
                }
                if (jo != null)
                {
                    string communication = jo["communication"].ToString();
                    if (communication == "tcp")
                    {
                        radiobuttontcp.IsChecked = true;
                        textboxip.Text = jo["ip"].ToString();
                        textboxport.Text = jo["port"].ToString();
                    }
                    else 
                    {
                        radiobuttoncom.IsChecked = true;
                        // If the saved name is not among the items, IndexOf gives -1 and the
                        // selection is cleared. OK then asks for a serial port.
                        comboboxcom.SelectedIndex = comboboxcom.Items.IndexOf(jo["com"].ToString());
                        textboxbaud.Text = jo["baud"].ToString();
                    }
                    textboxinterval.Text = jo["interval"].ToString();                    
                    textboxequipnumber.Text = jo["equipnumber"].ToString();
                    textboxregisteraddress.Text = jo["registeraddress"].ToString();
                    textboxregisternum.Text = jo["registernum"].ToString();
                    // Mirrors the save: it reads the count, then the numbered key sets from 1 to
                    // outputnum.
                    int outputnum = int.Parse(jo["outputnum"].ToString());
                    for (int i = 1; i <= outputnum; i++)
                    {
                        output o = new output();
                        o.outputname = jo["outputname" + i].ToString();
                        o.registernum = jo["outputregisternum" + i].ToString();
                        o.category = jo["outputcategory" + i].ToString();
                        m_outputs.Add(o);
                    }
                }
            }
            catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer pressed, and the empty catch ignores
            // that.
            try { this.DragMove(); }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Loads the selected output into the editor fields. IndexOf matches the stored strings
        /// against the combo items, so an unknown value clears that selection.
        /// </summary>
        private void listviewoutputs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (listviewoutputs.SelectedIndex == -1) return;
            var selectoutput = listviewoutputs.SelectedItem as output;
            textboxoutputname.Text = selectoutput.outputname;
            comboboxregisternum.SelectedIndex = comboboxregisternum.Items.IndexOf(selectoutput.registernum);
            comboboxcategory.SelectedIndex = comboboxcategory.Items.IndexOf(selectoutput.category);
        }

        /// <summary>
        /// Each click appends a new entry, even when one with the same name already exists. Editing
        /// fields after selecting an entry does not change that entry.
        /// </summary>
        private void buttonaddoutput_Click(object sender, RoutedEventArgs e)
        {
            if (textboxoutputname.Text.Trim() == "")
            {
                textBlockmessage.Text = "新建失败,请输入输出名称"; return;
            }
            if (comboboxregisternum.SelectedIndex == -1)
            {
                textBlockmessage.Text = "新建失败,请选择寄存器数"; return;
            }
            if (comboboxcategory.SelectedIndex == -1)
            {
                textBlockmessage.Text = "新建失败,请选择输出类型"; return;
            }
            output o = new output();
            o.outputname = textboxoutputname.Text.Trim();
            o.registernum = comboboxregisternum.SelectedItem.ToString();
            o.category = comboboxcategory.SelectedItem.ToString();
            m_outputs.Add(o);
        }

        private void buttondeloutput_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no entry is selected. Remove matches the selected object by
            // reference, and the list view updates.
            if (listviewoutputs.SelectedIndex == -1) return;
            var selectoutput = listviewoutputs.SelectedItem as output;
            m_outputs.Remove(selectoutput);
        }

        /// <summary>
        /// One output as shown in the list view. It has a name, a register count and a category,
        /// all kept as strings. Each setter stores the value and then calls OnPropertyChanged with
        /// the property's name.
        /// </summary>
        public class output : notifybase
        {
            private string m_outputname = null;         
            private string m_registernum = null;
            private string m_category = null;

            public string outputname
            {
                get
                {
                    return m_outputname;
                }
                set
                {
                    m_outputname = value;
                    OnPropertyChanged("outputname");
                }
            }

            public string registernum
            {
                get
                {
                    return m_registernum;
                }
                set
                {
                    m_registernum = value;
                    OnPropertyChanged("registernum");
                }
            }

            public string category
            {
                get
                {
                    return m_category;
                }
                set
                {
                    m_category = value;
                    OnPropertyChanged("category");
                }
            }
        }
    }
}
