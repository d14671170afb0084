/*
 * A WPF dialog edits one device's connection address, port and list of Modbus sensors, and stores
 * them in a flat JSON file named after the equipment. On load it reads that file, if there is one,
 * into the text boxes and into an observable sensor list bound to the list view. The add, delete
 * and selection handlers edit the list. OK validates everything and writes the same keys back: ip,
 * port, sensornumber, then equipnumberN and registeraddressN numbered from 1. The temperature
 * driver reads that same file when it opens communication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    public partial class equip_star_pressure_configuration : Window
    {
        /// <summary>
        /// Each setter calls OnPropertyChanged with the property's name as a string, so that name
        /// has to match the property exactly for bindings keyed on it.
        /// </summary>
        class sensor : notifybase
        {
            private string m_equipnumber;
            public string equipnumber
            {
                get { return m_equipnumber; }
                set { m_equipnumber = value; OnPropertyChanged("equipnumber"); }
            }
            private string m_registeraddress;
            public string registeraddress
            {
                get { return m_registeraddress; }
                set { m_registeraddress = value; OnPropertyChanged("registeraddress"); }
            }
        }

        /// <summary>
        /// The list order decides the 1-based numbering that is saved, so the first row becomes
        /// equipnumber1 and registeraddress1.
        /// </summary>
        ObservableCollection<sensor> m_sensors = new ObservableCollection<sensor>();

        /// <summary>
        /// The name is the prefix of a relative file name: "boiler1" gives
        /// "boiler1_configuration.json", which is resolved against the process's current directory.
        /// </summary>
        private string m_equipname = null;
        public equip_star_pressure_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
            // The collection is bound once here and filled later in Window_Loaded; the view still
            // shows those rows because ObservableCollection raises change notifications.
            listviewsensors.ItemsSource = m_sensors;
        }

        /// <summary>
        /// The checks run in order, and the first failure shows its message in textBlockmessage and
        /// leaves the dialog open with nothing written.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            if (textboxip.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入通讯地址";
                return;
            }

            if (false == tool.IsIpv4(textboxip.Text.Trim()))
            {
                textBlockmessage.Text = "通讯地址不合法";
                return;
            }

            if (textboxport.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入通讯端口";
                return;
            }

            // The port is only checked with tool.IsInt and is saved as the trimmed text.
            if (false == tool.IsInt(textboxport.Text.Trim()))
            {
                textBlockmessage.Text = "通讯端口应该是数字";
                return;
            }

            if (0 == m_sensors.Count())
            {
                textBlockmessage.Text = "至少应该配置一个传感器";
                return;
            }

            // Every value, including the port and the count, is written as a JSON string, and
            // readers convert the numbers back with ToString and int.Parse.
            JObject jo = new JObject();
            jo.Add("ip", textboxip.Text.Trim());
            jo.Add("port", textboxport.Text.Trim());
            jo.Add("sensornumber", m_sensors.Count().ToString());

            // With two sensors, i runs 1 and 2, reading rows 0 and 1 and producing equipnumber1,
            // registeraddress1, equipnumber2 and registeraddress2.
            for (int i=1;i<=m_sensors.Count();i++)
            {
                jo.Add("equipnumber" + i, m_sensors[i-1].equipnumber);
                jo.Add("registeraddress" + i, m_sensors[i-1].registeraddress);
            }

            try
            {
                // StreamWriter(string) replaces any existing file rather than appending to it.
                using (StreamWriter file = new StreamWriter(m_equipname + "_configuration.json"))
                using (JsonTextWriter writer = new JsonTextWriter(file))
                {
                    writer.Formatting = Formatting.Indented;
                    jo.WriteTo(writer);
                }
            }
            catch (Exception ex)
            {
                // When the write fails, DialogResult stays unset, so the dialog stays open and
                // shows the exception text.
                textBlockmessage.Text = ex.Message;
                return;
            }

            // Setting DialogResult to true closes a window that was opened with ShowDialog, and
            // that call returns true.
            DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Any failure here is swallowed, such as a missing file, a missing key or a count that is
        /// not a number. Whatever was filled before the failure stays: if equipnumber3 is missing,
        /// the address, the port and the first two sensors remain.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject configurationobject = null;

                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    // The cast requires the top-level JSON value to be an object; any other value
                    // throws and is caught below.
                    configurationobject = (JObject)JToken.ReadFrom(reader);
                }

                if (null != configurationobject)
                {
                    textboxip.Text = configurationobject["ip"].ToString();
                    textboxport.Text = configurationobject["port"].ToString();
                    int easornumber = int.Parse(configurationobject["sensornumber"].ToString());
                    for (int i = 1; i <= easornumber; i++)
                    {
                        sensor sensor_ = new sensor();
                        sensor_.equipnumber = configurationobject["equipnumber" + i].ToString();
                        sensor_.registeraddress = configurationobject["registeraddress" + i].ToString();
                        m_sensors.Add(sensor_);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// DragMove lets the borderless window be moved by its body. The catch absorbs the
        /// InvalidOperationException that DragMove throws when the left button is not held.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// The device number and the register address only need to pass tool.IsInt, and an
        /// identical row already in the list does not stop a new one being added.
        /// </summary>
        private void buttonadd_Click(object sender, RoutedEventArgs e)
        {
            if(textboxequipnumber.Text.Trim()=="")
            {
                textBlockmessage.Text = "请输入Modbus设备号";
                return;
            }

            if(false==tool.IsInt(textboxequipnumber.Text.Trim()))
            {
                textBlockmessage.Text = "Modbus设备号应该是数字";
                return;
            }

            if(textBoxregisteraddress.Text.Trim()=="")
            {
                textBlockmessage.Text = "请输入Modbus寄存器地址";
                return;
            }

            if(false==tool.IsInt(textBoxregisteraddress.Text.Trim()))
            {
                textBlockmessage.Text = "Modbus寄存器地址应该是数字";
                return;
            }

            // This always appends a new row, even when an existing row was loaded into the text
            // boxes by selecting it.
            sensor sensor_ = new sensor();
            sensor_.equipnumber = textboxequipnumber.Text.Trim();
            sensor_.registeraddress = textBoxregisteraddress.Text.Trim();
            m_sensors.Add(sensor_);
        }

        private void buttondel_Click(object sender, RoutedEventArgs e)
        {
            if(-1 == listviewsensors.SelectedIndex)
            {
                textBlockmessage.Text = "请选中要删除得传感器";
                return;
            }

            sensor sensor_ = listviewsensors.SelectedItem as sensor;
            // The row is removed by reference, and the rows after it move up, so they take lower
            // numbers in the next save.
            m_sensors.Remove(sensor_);
        }

        private void listviewsensors_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection drops to -1 when the selected row is deleted, and this guard stops the
            // text boxes being filled from a null item.
            if (-1 == listviewsensors.SelectedIndex)
                return;

            sensor sensor_ = listviewsensors.SelectedItem as sensor;
            textboxequipnumber.Text = sensor_.equipnumber;
            textBoxregisteraddress.Text = sensor_.registeraddress;

        }

    }
}
