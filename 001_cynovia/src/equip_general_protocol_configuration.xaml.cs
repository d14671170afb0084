/*
 * Implements a dialog that edits a protocol device's settings and stores them as a flat JSON file
 * named after the device. On load it fills the serial-port list and pre-fills the fields from any
 * existing file. The user then builds a list of named outputs, each with a byte count and a type.
 * The OK handler checks the fields in a fixed order, stops at the first problem with a message,
 * and otherwise writes every value as a string and closes the dialog with a true result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_general_protocol_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general_protocol_configuration : Window
    {
        /// <summary>
        /// One row of the outputs list. Each setter raises a change notification under the
        /// property's own name so the bound list view refreshes.
        /// </summary>
        public class output : notifybase
        {
            private string m_outputname;
            private string m_datanum;
            private string m_category;
            public string outputname { get { return m_outputname; } set { m_outputname = value; OnPropertyChanged("outputname"); } }
            public string datarnum { get { return m_datanum; } set { m_datanum = value; OnPropertyChanged("datarnum"); } }
            public string category { get { return m_category; } set { m_category = value; OnPropertyChanged("category"); } }
        }
        /// <summary>
        /// Bound to the list view, and its order fixes the numbering of outputs in the saved file.
        /// </summary>
        public ObservableCollection<output> m_outputs = new ObservableCollection<output>();
        private string m_equipname = null;
        public equip_general_protocol_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
            listviewoutputs.ItemsSource = m_outputs;
            // Byte-count choices "2" and "4", then the output types; both start on their first
            // entry.
            comboboxdatanum.Items.Add("2");
            comboboxdatanum.Items.Add("4");
            comboboxdatanum.SelectedIndex = 0;
            comboboxcategory.Items.Add("add");
            comboboxcategory.Items.Add("short");
            comboboxcategory.Items.Add("int");
            comboboxcategory.Items.Add("float");
            comboboxcategory.SelectedIndex = 0;
        }

        /// <summary>
        /// Each check that fails writes a message and returns, leaving the dialog open with nothing
        /// saved.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so the comparison with true treats an unset state as
            // serial mode.
            if(radiobuttontcp.IsChecked==true)
            {
                if (textboxip.Text.Trim() == "")
                {
                    textBlockmessage.Text = "请输入IP地址";
                    return;
                }
                if (!tool.IsIpv4(textboxip.Text.Trim()))
                {
                    textBlockmessage.Text = "IP地址不合法";
                    return;
                }
                if (textboxport.Text.Trim() == "")
                {
                    textBlockmessage.Text = "请输入端口";
                    return;
                }
                if (!tool.IsInt(textboxport.Text.Trim()))
                {
                    textBlockmessage.Text = "端口应该是数字";
                    return;
                }
            }
            else
            {
                if (comboboxcom.SelectedIndex == -1)
                {
                    textBlockmessage.Text = "请选择串口号";
                    return;
                }
                if (textboxbaud.Text.Trim() == "")
                {
                    textBlockmessage.Text = "请输入波特率";
                    return;
                }
                if (!tool.IsInt(textboxbaud.Text.Trim()))
                {
                    textBlockmessage.Text = "波特率应该是数字";
                    return;
                }
            }
            // Fields checked in both modes.
            if (textboxinterval.Text.Trim()=="")
            {
                textBlockmessage.Text = "请输入时间间隔";
                return;
            }
            if (!tool.IsInt(textboxinterval.Text.Trim()))
            {
                textBlockmessage.Text = "时间间隔应该是数字";
                return;
            }
            if (textboxhead.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入帧头";
                return;
            }
            if (textboxdataindex.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入数据位索引";
                return;
            }
            if (!tool.IsInt(textboxdataindex.Text.Trim()))
            {
                textBlockmessage.Text = "数据位索引应该是数字";
                return;
            }
            if(m_outputs.Count()==0)
            {
                textBlockmessage.Text = "请配置至少一个输出";
                return;
            }

            #region 写配置文件
            // Every value, numbers included, is stored as a JSON string, which is also how
            // Window_Loaded reads them back.
            JObject obj = new JObject();
            if (radiobuttontcp.IsChecked==true)
            {
                obj.Add("communication", "tcp");
                obj.Add("ip", textboxip.Text.Trim());
                obj.Add("port", textboxport.Text.Trim());
            }
            else
            {
                obj.Add("communication", "com");
                obj.Add("com", comboboxcom.SelectedItem.ToString());
                obj.Add("baud", textboxbaud.Text.Trim());
            }
            obj.Add("interval", textboxinterval.Text.Trim());
            obj.Add("head", textboxhead.Text.Trim());
            obj.Add("dataindex", textboxdataindex.Text.Trim());
            obj.Add("outputnum", m_outputs.Count().ToString());
            // Keys are numbered from 1, so two outputs give outputnum "2" and the keys
            // outputname1, outputdatanum1, outputcategory1, outputname2 and so on.
            for(int i=1;i<= m_outputs.Count();i++)
            {
                obj.Add("outputname" + i, m_outputs[i-1].outputname);
                obj.Add("outputdatanum" + i, m_outputs[i - 1].datarnum);
                obj.Add("outputcategory" + i, m_outputs[i - 1].category);
            }
            try
            {
                // The path is relative to the working directory, and an existing file of that name
                // is overwritten.
                using (StreamWriter file = new StreamWriter(m_equipname+"_configuration.json"))
                using (JsonTextWriter writer = new JsonTextWriter(file))
                {
                    writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                    obj.WriteTo(writer);
                }
            }
            catch (System.Exception ex)
            {
                textBlockmessage.Text = ex.Message;
                return;
            }
            // Set only after the write succeeded. Setting it closes a window shown with
            // ShowDialog.
            DialogResult = true;
            #endregion
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Offers the fixed names COM1 to COM80 and selects COM1 by default.
            for (int i=1;i<=80;i++)
            {
                comboboxcom.Items.Add("COM" + i);
            }
            comboboxcom.SelectedIndex = 0;

            // A missing file, a missing key or a bad number ends loading silently. Fields and
            // outputs already filled stay filled, and the rest keep their defaults.
            try
            {
                JObject obj = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    obj = JToken.ReadFrom(reader) as JObject;
                }
                if (obj != null)
                {
                    string commtype = obj["communication"].ToString();
                    // Any value other than "tcp" is treated as serial.
                    if (commtype=="tcp")
                    {
                        radiobuttontcp.IsChecked = true;
                        textboxip.Text = obj["ip"].ToString();
                        textboxport.Text = obj["port"].ToString();
                    }
                    else
                    {
                        radiobuttoncom.IsChecked = true;
                        // A stored name outside COM1 to COM80 gives index -1 and no selection, so
                        // OK then asks for a port.
                        comboboxcom.SelectedIndex=comboboxcom.Items.IndexOf(obj["com"].ToString());
                        textboxbaud.Text = obj["baud"].ToString();
                    }
                    textboxinterval.Text = obj["interval"].ToString();
                    textboxhead.Text = obj["head"].ToString();
                    textboxdataindex.Text = obj["dataindex"].ToString();
                    int outputnum = int.Parse(obj["outputnum"].ToString());
                    for (int i = 1; i <= outputnum; i++)
                    {
                        output op = new output();
                        op.outputname = obj["outputname" + i].ToString();
                        op.datarnum= obj["outputdatanum" + i].ToString();
                        op.category= obj["outputcategory" + i].ToString();
                        m_outputs.Add(op);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// DragMove throws when the left button is no longer down, and the empty catch keeps that
        /// from escaping the handler.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Copies the selected output into the edit fields. A stored value not in a combo box gives
        /// index -1 and clears that selection.
        /// </summary>
        private void listviewoutputs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(listviewoutputs.SelectedIndex==-1)
            {
                return;
            }
            output op = listviewoutputs.SelectedItem as output;
            textboxoutputname.Text = op.outputname;
            comboboxdatanum.SelectedIndex = comboboxdatanum.Items.IndexOf(op.datarnum);
            comboboxcategory.SelectedIndex = comboboxcategory.Items.IndexOf(op.category);
        }
        /// <summary>
        /// Adds a new row from the edit fields. Names are not checked for duplicates.
        /// </summary>
        private void buttonaddoutput_Click(object sender, RoutedEventArgs e)
        {
            if (textboxoutputname.Text.Trim() == "")
            {
                textBlockmessage.Text = "新建失败,请输入输出名称";
                return;
            }
            if (comboboxdatanum.SelectedIndex == -1)
            {
                textBlockmessage.Text = "新建失败,请选择占字节个数";
                return;
            }
            if (comboboxcategory.SelectedIndex == -1)
            {
                textBlockmessage.Text = "新建失败,请选择输出类型";
                return;
            }
            output output = new output();
            output.outputname = textboxoutputname.Text.Trim();
            output.datarnum = comboboxdatanum.SelectedItem.ToString();
            output.category = comboboxcategory.SelectedItem.ToString();
            m_outputs.Add(output);
        }

        /// <summary>
        /// Removes the selected row, and the bound list view updates through the collection's
        /// change notification.
        /// </summary>
        private void buttondeloutput_Click(object sender, RoutedEventArgs e)
        {
            if(listviewoutputs.SelectedIndex==-1)
            {
                return;
            }
            output output = listviewoutputs.SelectedItem as output;
            m_outputs.Remove(output);
        }
    }
}
