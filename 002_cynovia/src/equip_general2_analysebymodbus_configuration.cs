/*
 * Edits and saves the list of outputs for one Modbus device, together with its device number.
 * Window_Loaded fills m_outputs from the file named equipname plus "_configuration.json". The add,
 * delete and selection handlers then change that list, and the list view shows it through binding.
 * buttonok_Click checks the inputs and flattens the list into numbered JSON keys. It overwrites
 * the same file and sets DialogResult to true only after the write succeeds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    public partial class equip_general2_analysebymodbus_configuration : Window
    {
        /// <summary>
        /// Bound as the list view's ItemsSource, so each Add or Remove here updates the view. The
        /// position of an item in this collection sets the number on its keys in the saved file:
        /// item 0 becomes key 1.
        /// </summary>
        public ObservableCollection<output> m_outputs = new ObservableCollection<output>();
        private string m_equipname = null;

        public equip_general2_analysebymodbus_configuration(string equipname)
        {
            this.InitializeComponent();

            this.m_equipname = equipname;

            this.listviewoutputs.ItemsSource = this.m_outputs;

            // The items are strings so that IndexOf can match the string held in
            // output.registernum when an entry is selected. SelectedItem.ToString() then yields
            // "1" or "2" unchanged.
            this.comboboxregisternum.Items.Add((1).ToString());
            this.comboboxregisternum.Items.Add((2).ToString());
            this.comboboxregisternum.SelectedIndex = 0;

            this.comboboxcategory.Items.Add("add");
            this.comboboxcategory.Items.Add("int");
            this.comboboxcategory.Items.Add("float");
            this.comboboxcategory.SelectedIndex = 0;
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order, and the first one that fails shows its message and returns.
            // Nothing is written in that case, and the window stays open.
            if (this.textboxequipnumber.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入设备号";
                return;
            }
            else if (tool.IsInt(this.textboxequipnumber.Text.Trim()) == false)
            {
                this.textBlockmessage.Text = "设备号应该是数字";
                return;
            }
            else if (this.m_outputs.Count() == 0)
            {
                this.textBlockmessage.Text = "请配置至少一个输出";
                return;
            }

            // All values are stored as strings. For example, two outputs give "outputnum": "2",
            // then outputname1, outputregisternum1, outputcategory1, outputname2, and so on.
            // Window_Loaded reads these same keys back.
            JObject o = new JObject();
            o.Add("equipnumber", this.textboxequipnumber.Text.Trim());
            o.Add("outputnum", this.m_outputs.Count().ToString());

            for (int i = 1; i <= this.m_outputs.Count(); i++)
            {
                o.Add("outputname" + i, this.m_outputs[i - 1].outputname);
                o.Add("outputregisternum" + i, this.m_outputs[i - 1].registernum);
                o.Add("outputcategory" + i, this.m_outputs[i - 1].category);
            }

            try
            {
                // The relative path resolves against the process's current directory. A
                // StreamWriter built this way replaces any existing file. If the write fails, the
                // exception text is shown and DialogResult stays unset, so the dialog does not
                // close.
                using (StreamWriter writer = new StreamWriter(this.m_equipname + "_configuration.json"))
                {
                    using (JsonTextWriter jsonwriter = new JsonTextWriter(writer))
                    {
                        jsonwriter.Formatting = Formatting.Indented;
                        o.WriteTo(jsonwriter);
                    }
                }
            }
            catch (Exception ex)
            {
                textBlockmessage.Text = ex.Message;
                return;
            }

            this.DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Each setter raises OnPropertyChanged with its own property name, and that string has to
        /// match the property for a bound view to refresh.
        /// </summary>
        public class output : notifybase
        {
            private string m_outputname;
            private string m_registernum;
            private string m_category;

            public string outputname
            {
                get
                {
                    return this.m_outputname;
                }
                set
                {
                    this.m_outputname = value;
                    this.OnPropertyChanged("outputname");
                }
            }

            public string registernum
            {
                get
                {
                    return this.m_registernum;
                }
                set
                {
                    this.m_registernum = value;
                    this.OnPropertyChanged("registernum");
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
                    this.OnPropertyChanged("category");
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject o = null;

                // A missing file makes File.OpenText throw. A root that is not a JSON object makes
                // the cast throw. The empty catch swallows both and leaves the list empty.
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(this.m_equipname + "_configuration.json")))
                {
                    o = (JObject)JToken.ReadFrom(reader);
                }

                if (o != null)
                {
                    this.textboxequipnumber.Text = o["equipnumber"].ToString();

                    // If a numbered key is missing, the ToString call on the null result throws,
                    // and the catch ends the loop. Outputs already added stay in the list.
                    int num = int.Parse(o["outputnum"].ToString());

                    for (int i = 1; i <= num; i++)
                    {
                        output m_output = new output();

                        m_output.outputname = o["outputname" + i].ToString();
                        m_output.registernum = o["outputregisternum" + i].ToString();
                        m_output.category = o["outputcategory" + i].ToString();

                        this.m_outputs.Add(m_output);
                    }
                }
            }
            catch
            {
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }

        private void listviewoutputs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.listviewoutputs.SelectedIndex == -1)
            {
                return;
            }

            output m_output = this.listviewoutputs.SelectedItem as output;
            this.textboxoutputname.Text = m_output.outputname;
            // IndexOf returns -1 for a stored value that is not among the items, and that clears
            // the combo box selection. Selecting an item only copies its values into the editor
            // and never changes the item.
            this.comboboxregisternum.SelectedIndex = this.comboboxregisternum.Items.IndexOf(m_output.registernum);
            this.comboboxcategory.SelectedIndex = this.comboboxcategory.Items.IndexOf(m_output.category);
        }

        /// <summary>
        /// Always appends a new entry, even when one with the same name already exists. Editing the
        /// fields of a selected entry and pressing add makes a copy rather than updating it.
        /// </summary>
        private void buttonaddoutput_Click(object sender, RoutedEventArgs e)
        {
            if (this.textboxoutputname.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "新建失败,请输入输出名称";
                return;
            }
            else if (this.comboboxregisternum.SelectedIndex == -1)
            {
                this.textBlockmessage.Text = "新建失败,请选择寄存器数";
                return;
            }
            else if (this.comboboxcategory.SelectedIndex == -1)
            {
                this.textBlockmessage.Text = "新建失败,请选择输出类型";
                return;
            }

            output m_output = new output();
            m_output.outputname = this.textboxoutputname.Text.Trim();
            m_output.registernum = this.comboboxregisternum.SelectedItem.ToString();
            m_output.category = this.comboboxcategory.SelectedItem.ToString();

            this.m_outputs.Add(m_output);
        }

        private void buttondeloutput_Click(object sender, RoutedEventArgs e)
        {
            if (this.listviewoutputs.SelectedIndex == -1)
            {
                return;
            }

            output m_output = this.listviewoutputs.SelectedItem as output;
            // Removes the entry by reference. The selection then becomes -1, so the selection
            // handler returns early and the editor fields keep the last values shown.
            this.m_outputs.Remove(m_output);
        }
    }
}
