/*
 * Edits a per-equipment list of register actions and register inputs and keeps them in a JSON file
 * named after the equipment. Window_Loaded reads that file into the two observable collections,
 * which the constructor binds to the two list views. The add and delete buttons check the
 * textboxes and change those collections, and selecting a row copies its values back into the
 * textboxes. The OK button flattens both collections into numbered keys with a count, writes the
 * file and closes with a true result. Saving and loading must use the same key names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using System.IO;
using System.Collections.ObjectModel;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace cynovia
{
    /// <summary>
    /// equip_general2_commandbymodbus_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general2_commandbymodbus_configuration : Window
    {
        /// <summary>
        /// Both collections are the list views' item sources, so each Add or Remove here shows up
        /// in the lists without further code.
        /// </summary>
        public ObservableCollection<actionin> m_actions = new ObservableCollection<actionin>();
        public ObservableCollection<inputin> m_inputs = new ObservableCollection<inputin>();
          
        /// <summary>
        /// Used as the file name prefix, so equipment "pump1" reads and writes
        /// "pump1_configuration.json", a relative path resolved against the process's current
        /// directory.
        /// </summary>
        private string m_equipname = null;
        public equip_general2_commandbymodbus_configuration(string equipname)
        {
            this.InitializeComponent();            
            this.m_equipname = equipname;  

            this.listviewactions.ItemsSource = this.m_actions;
            this.listviewinputs.ItemsSource = this.m_inputs;

            // An input's category stores the selected string, and listviewinputs_SelectionChanged
            // finds it again by IndexOf, so these strings must match what saved files contain.
            this.comboboxprotocol.Items.Add("add7");
            this.comboboxprotocol.Items.Add("add8");
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // The JSON is flat, with no arrays: each item's fields get a 1-based index suffix, and
            // a separate count key tells the loader how many indices to read.
            JObject jo1 = new JObject();
              
            // The count is stored as a string and read back with int.Parse. With two actions it
            // writes actionnum "2", then actionname1 from m_actions[0] and actionname2 from
            // m_actions[1].
            jo1.Add("actionnum", m_actions.Count().ToString());
            for (int i = 1; i <= m_actions.Count(); i++)
            {
                jo1.Add("actionname" + i, m_actions[i-1].actionname);
                jo1.Add("actionequipnumber" + i, m_actions[i-1].equipnumber);
                jo1.Add("actionregisteraddress" + i, m_actions[i-1].registeraddress);
                jo1.Add("actionregisternumber" + i, m_actions[i-1].registernumber);
                jo1.Add("actionloop" + i, m_actions[i-1].loop);
                jo1.Add("actioninterval" + i, m_actions[i-1].interval);
            }

            jo1.Add("inputnum", m_inputs.Count().ToString());
            for (int i = 1; i <= m_inputs.Count(); i++)
            {
                jo1.Add("inputname" + i, m_inputs[i - 1].inputname);
                jo1.Add("inputequipnumber" + i, m_inputs[i - 1].equipnumber);
                jo1.Add("inputregisteraddress" + i, m_inputs[i - 1].registeraddress);
                // The key is inputregisternumber but the value is registernumperdata;
                // Window_Loaded maps the same key back to the same property.
                jo1.Add("inputregisternumber" + i, m_inputs[i - 1].registernumperdata);
                jo1.Add("inputcategory" + i, m_inputs[i - 1].category);
            }
             
            // A write failure shows its reason and keeps the dialog open, so a true result means
            // the file was saved.
            try
            {
                // StreamWriter replaces any existing file with this name, and disposing the two
                // writers flushes the JSON before DialogResult is set.
                using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                    jo1.WriteTo(writer);
                }
            }
            catch (Exception ex)
            {
                textBlockmessage.Text = ex.Message;
                return;
            }

            // DialogResult is set only after the file is saved, which closes the window.
            this.DialogResult = true;
        }

        /// <summary>
        /// Nothing is written, so adds and deletes made in this window are dropped with it.
        /// </summary>
        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Any failure is swallowed: a missing file, a root that is not an object, a missing key or
        /// a non-integer count. Items added before the failure stay. For example, with actionnum 3
        /// and no actionname3, the list shows two actions and no inputs.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject jo2 = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    // The cast throws InvalidCastException if the file's root is, for example, an
                    // array, and the empty catch ignores it.
                    jo2 = (JObject)JToken.ReadFrom(reader);
                }

                if (jo2 != null)
                {
                    // A missing key makes the indexer return null, so ToString throws and the rest
                    // of the loading stops.
                    int actionnum = int.Parse(jo2["actionnum"].ToString());
                    for (int i = 1; i <= actionnum; i++)
                    {
                        actionin action = new actionin();
                        // ToString on a string JValue gives its text without quotes, so the values
                        // come back as they were saved.
                        action.actionname = jo2["actionname" + i].ToString();
                        action.equipnumber = jo2["actionequipnumber" + i].ToString();
                        action.registeraddress = jo2["actionregisteraddress" + i].ToString();
                        action.registernumber = jo2["actionregisternumber" + i].ToString();
                        action.loop = jo2["actionloop" + i].ToString();
                        action.interval = jo2["actioninterval" + i].ToString();

                        this.m_actions.Add(action);
                    }

                    int inputnum = int.Parse(jo2["inputnum"].ToString());
                    for (int i = 1; i <= inputnum; i++)
                    {
                        inputin input = new inputin();
                        input.inputname = jo2["inputname" + i].ToString();
                        input.equipnumber = jo2["inputequipnumber" + i].ToString();
                        input.registeraddress = jo2["inputregisteraddress" + i].ToString();
                        input.registernumperdata = jo2["inputregisternumber" + i].ToString();
                        input.category = jo2["inputcategory" + i].ToString();

                        this.m_inputs.Add(input);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// DragMove throws if the left button is no longer down, and the empty catch ignores that.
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

        /// <summary>
        /// The close image acts as cancel. Setting DialogResult only works while the window is
        /// shown with ShowDialog, and WPF throws otherwise.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// The textboxes get copies, not bindings, so editing them and pressing add makes a new
        /// action and leaves the selected one unchanged.
        /// </summary>
        private void listviewactions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, as after the selected row is deleted.
            if (listviewactions.SelectedIndex == -1) return;

            actionin action = listviewactions.SelectedItem as actionin;

            this.textboxactionname.Text = action.actionname;
            this.textboxequipnumber.Text = action.equipnumber;
            this.textboxregiteraddress.Text = action.registeraddress;
            this.textboxregisternumber.Text = action.registernumber;
            // loop holds the strings "yes" or "no", and any other value unchecks the box.
            if (action.loop == "yes")
                this.checkboxloop.IsChecked = true;
            else
                this.checkboxloop.IsChecked = false;
            this.textboxinterval.Text = action.interval;
        }
        private void listviewinputs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (listviewinputs.SelectedIndex == -1) return;

            inputin input = listviewinputs.SelectedItem as inputin;

            this.textboxinputname.Text = input.inputname;
            this.textboxequipnumberwithinput.Text = input.equipnumber;
            this.textboxregisteraddresswithinput.Text = input.registeraddress;
            this.textboxregisternumberperdata.Text = input.registernumperdata;

            // A category that is not in the combobox gives IndexOf -1, which clears the protocol
            // selection.
            this.comboboxprotocol.SelectedIndex = this.comboboxprotocol.Items.IndexOf(input.category);

        } 

        /// <summary>
        /// The checks run in order and the first one that fails writes its message and returns
        /// without adding. The register address only has to be non-empty, while the equipment
        /// number and register count must pass tool.IsInt.
        /// </summary>
        private void buttonaddaction_Click(object sender, RoutedEventArgs e)
        {
            if (this.textboxactionname.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入动作名称";
                return;
            }

            if (this.textboxequipnumber.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入设备号";
                return;
            }
            if (!tool.IsInt(this.textboxequipnumber.Text.Trim()))
            {
                this.textBlockmessage.Text = "新建失败,设备号应该是数字";
                return;
            }

            if (this.textboxregiteraddress.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入寄存器地址";
                return;
            }

            if (this.textboxregisternumber.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入寄存器数量";
                return;
            }
            if (!tool.IsInt(this.textboxregisternumber.Text.Trim()))
            {
                this.textBlockmessage.Text = "新建失败,寄存器数量应该是数字";
                return;
            }

            // The interval is checked only when looping is on; otherwise its textbox is ignored.
            if (this.checkboxloop.IsChecked.GetValueOrDefault() == true)
            {
                if (this.textboxinterval.Text.Trim() == "")
                {
                    this.textBlockmessage.Text = "新建失败,请输入发送间隔";
                    return;
                }
                if (!tool.IsInt(this.textboxinterval.Text.Trim()))
                {
                    this.textBlockmessage.Text = "新建失败,发送间隔应该是数字";
                    return;
                }
            }


            actionin action = new actionin();
            action.actionname = this.textboxactionname.Text.Trim();
            action.equipnumber = this.textboxequipnumber.Text.Trim();
            action.registeraddress = this.textboxregiteraddress.Text.Trim();
            action.registernumber = this.textboxregisternumber.Text.Trim();
            // With the box unchecked, the action stores loop "no" and interval "0", whatever the
            // interval textbox holds.
            action.loop = this.checkboxloop.IsChecked.GetValueOrDefault() == true ? "yes" : "no";
            action.interval = this.checkboxloop.IsChecked.GetValueOrDefault() == true ? this.textboxinterval.Text.Trim() : "0";

            this.m_actions.Add(action);
        }

        /// <summary>
        /// Removes the selected object by reference, and the list view drops it through the
        /// collection's change notification.
        /// </summary>
        private void buttondelaction_Click(object sender, RoutedEventArgs e)
        {
            if (listviewactions.SelectedIndex == -1) return;

            actionin action = listviewactions.SelectedItem as actionin;

            this.m_actions.Remove(action);
        }

        private void buttonaddinput_Click(object sender, RoutedEventArgs e)
        {
            if (this.textboxinputname.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入输入名称";
                return;
            }

            if (this.textboxequipnumberwithinput.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入设备号";
                return;
            }
            if (!tool.IsInt(this.textboxequipnumberwithinput.Text.Trim()))
            {
                this.textBlockmessage.Text = "新建失败,设备号应该是数字";
                return;
            }

            if (this.textboxregisteraddresswithinput.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入寄存器地址";
                return;
            }

            if (this.textboxregisternumberperdata.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入数据占寄存器数量";
                return;
            }
            if (!tool.IsInt(this.textboxregisternumberperdata.Text.Trim()))
            {
                this.textBlockmessage.Text = "新建失败,数据占寄存器数量应该是数字";
                return;
            }

            // A protocol must be chosen because SelectedItem is read and stored as the category
            // string below.
            if (comboboxprotocol.SelectedIndex == -1)
            {
                this.textBlockmessage.Text = "新建失败,请选择解析协议";
                return;
            }

            inputin input = new inputin();
            input.inputname = this.textboxinputname.Text.Trim();
            input.equipnumber = this.textboxequipnumberwithinput.Text.Trim();
            input.registeraddress = this.textboxregisteraddresswithinput.Text.Trim();
            input.registernumperdata = this.textboxregisternumberperdata.Text.Trim();
            input.category = comboboxprotocol.SelectedItem.ToString();

            this.m_inputs.Add(input);
        }

        private void buttondelinput_Click(object sender, RoutedEventArgs e)
        {
            if (listviewinputs.SelectedIndex == -1) return;

            inputin input = listviewinputs.SelectedItem as inputin;

            this.m_inputs.Remove(input);
        }
               

        /// <summary>
        /// Each setter stores the value and calls OnPropertyChanged with the property's own name,
        /// so the string passed must match the property name exactly.
        /// </summary>
        public class actionin : notifybase
        {
            private string m_actionname;
            private string m_equipnumber;
            private string m_registeraddress;
            private string m_registernumber;
            private string m_loop;
            private string m_interval;

            public string actionname
            {
                get
                {
                    return this.m_actionname;
                }
                set
                {
                    this.m_actionname = value;
                    OnPropertyChanged("actionname");
                }
            }
            public string equipnumber
            {
                get
                {
                    return this.m_equipnumber;
                }
                set
                {
                    this.m_equipnumber = value;
                    OnPropertyChanged("equipnumber");
                }
            }
            public string registeraddress
            {
                get
                {
                    return this.m_registeraddress;
                }
                set
                {
                    this.m_registeraddress = value;
                    OnPropertyChanged("registeraddress");
                }
            }
            public string registernumber
            {
                get
                {
                    return this.m_registernumber;
                }
                set
                {
                    this.m_registernumber = value;
                    OnPropertyChanged("registernumber");
                }
            }
            public string loop
            {
                get
                {
                    return this.m_loop;
                }
                set
                {
                    this.m_loop = value;
                    OnPropertyChanged("loop");
                }
            }
            public string interval
            {
                get
                {
                    return this.m_interval;
                }
                set
                {
                    this.m_interval = value;
                    OnPropertyChanged("interval");
                }
            }
        }
        /// <summary>
        /// registernumperdata is saved and loaded under the key inputregisternumber, not under its
        /// own name.
        /// </summary>
        public class inputin : notifybase
        {
            private string m_inputname;
            private string m_equipnumber;
            private string m_registeraddress;
            private string m_registernumperdata;
            private string m_category;

            public string inputname
            {
                get
                {
                    return this.m_inputname;
                }
                set
                {
                    this.m_inputname = value;
                    OnPropertyChanged("inputname");
                }
            }
            public string equipnumber
            {
                get
                {
                    return this.m_equipnumber;
                }
                set
                {
                    this.m_equipnumber = value;
                    OnPropertyChanged("equipnumber");
                }
            }
            public string registeraddress
            {
                get
                {
                    return this.m_registeraddress;
                }
                set
                {
                    this.m_registeraddress = value;
                    OnPropertyChanged("registeraddress");
                }
            }
            public string registernumperdata
            {
                get
                {
                    return this.m_registernumperdata;
                }
                set
                {
                    this.m_registernumperdata = value;
                    OnPropertyChanged("registernumperdata");
                }
            }
            public string category
            {
                get
                {
                    return this.m_category;
                }
                set
                {
                    this.m_category = value;
                    OnPropertyChanged("category");
                }
            }
        }
    }
}
