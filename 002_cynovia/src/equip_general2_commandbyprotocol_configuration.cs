/*
 * Edits and persists per-equipment command configuration: a list of outgoing actions and a list of
 * input parsing rules, each shown in its own list view. On load, the window reads a flat JSON file
 * named after the equipment and fills both observable collections. The add, delete and selection
 * handlers then change those collections or copy a selected item into the editor controls. OK
 * writes both collections back to the same file and closes with a true dialog result only if the
 * write succeeds. Cancel and the close image both return false without saving.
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
    /// <summary>
    /// equip_general2_commandbyprotocol_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general2_commandbyprotocol_configuration : Window
    {
        /// <summary>
        /// Bound as the actions list view's ItemsSource in the constructor, so adds and removes
        /// show up at once; its order is the order written to and read from the file.
        /// </summary>
        public ObservableCollection<actionin> m_actions = new ObservableCollection<actionin>();
        public ObservableCollection<inputin> m_inputs = new ObservableCollection<inputin>();
        /// <summary>
        /// Used only as the prefix of the relative file name; for example, "pump" gives
        /// "pump_configuration.json" in the current working directory.
        /// </summary>
        private string m_equipname = null;

        /// <summary>
        /// Row model for one action; every field is text, and each setter raises change
        /// notification. Handlers here store loop as "yes" or "no" and interval as integer text, or
        /// "0" when not looping.
        /// </summary>
        public class actionin : notifybase
        {
            private string m_actionname;
            private string m_commandstring;
            private string m_loop;
            private string m_interval;
            public string actionname
            {
                get { return m_actionname; }
                set 
                { 
                    m_actionname = value; 
                    OnPropertyChanged("actionname");
                }
            }
            public string commandstring
            {
                get { return m_commandstring; }
                set 
                { 
                    m_commandstring = value;
                    OnPropertyChanged("commandstring");
                }
            }
            public string loop
            {
                get { return m_loop; }
                set 
                { 
                    m_loop = value;
                    OnPropertyChanged("loop");
                }
            }
            public string interval
            {
                get { return m_interval; }
                set 
                { 
                    m_interval = value;
                    OnPropertyChanged("interval");
                }
            }
        }

        /// <summary>
        /// Row model for one input rule, stored entirely as text. The handlers here keep
        /// lengthcategory as "byte" or "number", category as one of the protocol combo box items,
        /// and check as "modbus" or "none".
        /// </summary>
        public class inputin : notifybase
        {
            private string m_inputname;
            private string m_head;
            private string m_lengthcategory;//"byte" or "number"
            private string m_bytenumberforlength;

            private string m_bytenumberperdata;
            private string m_category;
            private string m_tail;
            private string m_check;

            public string inputname
            {
                get { return m_inputname; }
                set 
                { 
                    m_inputname = value;
                    OnPropertyChanged("inputname");
                }
            }
            public string head
            {
                get { return m_head; }
                set 
                { 
                    m_head = value;
                    OnPropertyChanged("head");
                }
            }
            public string lengthcategory 
            {
                get { return m_lengthcategory; }
                set 
                { 
                    m_lengthcategory = value;
                    OnPropertyChanged("lengthcategory");
                }
            }
            public string bytenumberforlength
            {
                get { return m_bytenumberforlength; }
                set 
                { 
                    m_bytenumberforlength = value;
                    OnPropertyChanged("bytenumberforlength");
                }
            }
            public string bytenumberperdata
            {
                get { return m_bytenumberperdata; }
                set 
                { 
                    m_bytenumberperdata = value;
                    OnPropertyChanged("bytenumberperdata");
                }
            }
            public string category
            {
                get { return m_category; }
                set 
                { 
                    m_category = value;
                    OnPropertyChanged("category");
                }
            }
            public string tail
            {
                get { return m_tail; }
                set 
                { 
                    m_tail = value;
                    OnPropertyChanged("tail");
                }
            }
            public string check
            {
                get { return m_check; }
                set 
                { 
                    m_check = value;
                    OnPropertyChanged("check");
                }
            }
        }

        /// <summary>
        /// InitializeComponent must run first because the named controls are used right after it.
        /// The six protocol strings added here are the only values category can take through the
        /// add handler, and they are what IndexOf matches against when an input is selected.
        /// </summary>
        public equip_general2_commandbyprotocol_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
            listviewactions.ItemsSource = m_actions;
            listviewinputs.ItemsSource = m_inputs;
            comboboxprotocol.Items.Add("add7");
            comboboxprotocol.Items.Add("add8");
            comboboxprotocol.Items.Add("short");
            comboboxprotocol.Items.Add("int");
            comboboxprotocol.Items.Add("float");
            comboboxprotocol.Items.Add("double");
        }

        /// <summary>
        /// Serializes both collections into a single flat JObject rather than arrays; the keys
        /// written here must match exactly the keys that Window_Loaded reads.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            //save
            JObject jo = new JObject();
            // Counts are stored as strings; the loader turns them back into numbers with
            // int.Parse.
            jo.Add("actionnum", m_actions.Count().ToString());
            // Keys use a 1-based suffix while the collection index is 0-based, so two actions
            // produce actionname1 and actionname2 from m_actions[0] and m_actions[1].
            for (int i = 1; i <= m_actions.Count(); ++i)
            {
                jo.Add("actionname" + i, m_actions[i - 1].actionname);
                jo.Add("actioncommandstring" + i, m_actions[i - 1].commandstring);
                jo.Add("actionloop" + i, m_actions[i - 1].loop);
                jo.Add("actioninterval" + i, m_actions[i - 1].interval);
            }
            jo.Add("inputnum", m_inputs.Count().ToString());
            for (int i = 1; i <= m_inputs.Count(); ++i)
            {
                jo.Add("inputname" + i, m_inputs[i - 1].inputname);
                jo.Add("inputhead" + i, m_inputs[i - 1].head);
                jo.Add("inputlengthcategory" + i, m_inputs[i - 1].lengthcategory);
                jo.Add("inputbytenumberforlength" + i, m_inputs[i -1].bytenumberforlength);
                jo.Add("inputbytenumberperdata" + i, m_inputs[i - 1].bytenumberperdata);
                jo.Add("inputcategory" + i, m_inputs[i - 1].category);
                jo.Add("inputtail" + i, m_inputs[i - 1].tail);
                jo.Add("inputcheck" + i, m_inputs[i - 1].check);
            }

            try
            {
                // StreamWriter creates the file or overwrites it completely, so records deleted
                // from the lists are gone from disk after a save.
                using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                {
                    using (JsonTextWriter jw = new JsonTextWriter(sw))
                    {
                        jw.Formatting = Formatting.Indented;
                        jo.WriteTo(jw);
                    }
                }
            }
            catch (Exception ee)
            {
                // On a write failure, the error text is shown and the window stays open with its
                // edits intact, so the user can retry.
                textBlockmessage.Text = ee.Message;
                return;
            }
            // Reached only after the file was written without an exception; in WPF, setting
            // DialogResult also closes the window.
            this.DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Rebuilds both collections from the saved file. Any exception is caught and ignored, so a
        /// missing file leaves both lists empty. A missing key or unparsable count stops loading at
        /// that point and keeps the items already added.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject jo = null;
                using (JsonTextReader jr = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    // The cast requires the file's root to be a JSON object; an array or scalar
                    // root throws and is caught below.
                    jo = (JObject)JToken.ReadFrom(jr);
                }
                if (jo != null)
                {
                    // jo[key] returns null for an absent key, so ToString throws and loading stops
                    // here if actionnum is missing.
                    int num = int.Parse(jo["actionnum"].ToString());
                    for (int i = 1; i <= num; ++i)
                    {
                        actionin ai = new actionin();
                        ai.actionname = jo["actionname" + i].ToString();
                        ai.commandstring = jo["actioncommandstring" + i].ToString();
                        ai.loop = jo["actionloop" + i].ToString();
                        ai.interval = jo["actioninterval" + i].ToString();
                        m_actions.Add(ai);
                    }

                    // Inputs load only after every action record has been read, so a failure among
                    // the actions leaves the inputs list empty.
                    num = int.Parse(jo["inputnum"].ToString());
                    for (int i = 1; i <= num; ++i)
                    {
                        inputin inin = new inputin();
                        inin.inputname = jo["inputname" + i].ToString();
                        inin.head = jo["inputhead" + i].ToString();
                        inin.lengthcategory = jo["inputlengthcategory" + i].ToString();
                        inin.bytenumberforlength = jo["inputbytenumberforlength" + i].ToString();
                        inin.bytenumberperdata = jo["inputbytenumberperdata" + i].ToString();
                        inin.category = jo["inputcategory" + i].ToString();
                        inin.tail = jo["inputtail" + i].ToString();
                        inin.check = jo["inputcheck" + i].ToString();
                        m_inputs.Add(inin);
                    }
                }
            }
            catch(Exception ee)
            {

            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any exception from DragMove is caught and discarded.
                this.DragMove();
            }
            catch(Exception ee)
            { 
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }

        private void listviewactions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, which includes the moment right after
            // the selected action is deleted.
            if (listviewactions.SelectedIndex == -1) return;
            actionin i = listviewactions.SelectedItem as actionin;
            textboxactionname.Text = i.actionname;
            textboxcommandstring.Text = i.commandstring;
            // Only the exact string "yes" checks the box; any other value, such as "no" or null,
            // clears it.
            if (i.loop == "yes") checkboxloop.IsChecked = true;
            else checkboxloop.IsChecked = false;
            textboxinterval.Text = i.interval;
        }

        private void buttonaddaction_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order, and the first one that fails writes its message; nothing is
            // added in that case.
            if (textboxactionname.Text.Trim() == "")
            {
                textBlockmessage.Text = "新建失败,请输入动作名称";
            }
            else if (textboxcommandstring.Text.Trim() == "")
            {
                textBlockmessage.Text = "新建失败,请输入命令串";
            }
            else
            {
                // An interval is required only when looping is checked, and then it must pass
                // tool.IsInt.
                if (checkboxloop.IsChecked == true)
                {
                    if (textboxinterval.Text.Trim() == "")
                    {
                        textBlockmessage.Text = "新建失败,请输入发送间隔";
                        return;
                    }
                    else 
                    {
                        if (!tool.IsInt(textboxinterval.Text.Trim()))
                        {
                            textBlockmessage.Text = "新建失败,发送间隔应该是数字";
                            return;
                        }
                    }
                }
                
                actionin ai = new actionin();
                ai.actionname = textboxactionname.Text.Trim();
                ai.commandstring = textboxcommandstring.Text.Trim();
                ai.loop = (checkboxloop.IsChecked == true) ? "yes" : "no";
                // A non-looping action always stores "0", whatever text is in the interval box.
                ai.interval = (checkboxloop.IsChecked == true) ? textboxinterval.Text.Trim() : "0";
                m_actions.Add(ai);
            }
        }

        private void buttondelaction_Click(object sender, RoutedEventArgs e)
        {
            // With no selection there is nothing to remove; otherwise Remove takes out that exact
            // instance.
            if (listviewactions.SelectedIndex == -1) return;
            actionin i = listviewactions.SelectedItem as actionin;
            m_actions.Remove(i);
        }

        private void listviewinputs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listviewinputs.SelectedIndex == -1) return;
            inputin i = listviewinputs.SelectedItem as inputin;
            textboxinputname.Text = i.inputname;
            textboxhead.Text = i.head;
            // Any value other than "byte" selects the number radio button, including null.
            if (i.lengthcategory == "byte") radiobuttonbyte.IsChecked = true;
            else radiobuttonnumber.IsChecked = true;
            textboxbytenumberforlength.Text = i.bytenumberforlength;
            textboxbytenumberperdata.Text = i.bytenumberperdata;
            // If the stored category is not one of the six combo box items, IndexOf returns -1 and
            // the combo box is left with no selection.
            comboboxprotocol.SelectedIndex = comboboxprotocol.Items.IndexOf(i.category);
            textboxtail.Text = i.tail;
            // Only "none" clears the box; every other value, including null, checks it.
            if (i.check == "none") checkboxmodbus.IsChecked = false;
            else checkboxmodbus.IsChecked = true;
        }

        private void buttonaddinput_Click(object sender, RoutedEventArgs e)
        {
            // Name, both byte counts and a protocol choice are required, while head and tail may
            // be empty and are stored as trimmed text.
            if (textboxinputname.Text.Trim() == "")
            {
                textBlockmessage.Text = "新建失败,请输入输入名称";
            }
            else if (textboxbytenumberforlength.Text.Trim()=="")
            {
                textBlockmessage.Text = "新建失败,请输入长度字节数";
            }
            else if (!tool.IsInt(textboxbytenumberforlength.Text.Trim()))
            {
                textBlockmessage.Text = "新建失败,长度字节数应该是数字";
            }
            else if (textboxbytenumberperdata.Text.Trim() == "")
            {
                textBlockmessage.Text = "新建失败,请输入数据字节数";
            }
            else if (!tool.IsInt(textboxbytenumberperdata.Text.Trim()))
            {
                textBlockmessage.Text = "新建失败,数据字节数应该是数字";
            }
            else if (comboboxprotocol.SelectedIndex == -1)
            {
                textBlockmessage.Text = "新建失败,请选择解析协议";
            }
            else
            {
                inputin inin = new inputin();
                inin.inputname = textboxinputname.Text.Trim();
                inin.head = textboxhead.Text.Trim();
                // Reading only the byte radio button means the rule falls back to "number"
                // whenever byte is not checked.
                if (radiobuttonbyte.IsChecked == true) inin.lengthcategory = "byte";
                else inin.lengthcategory = "number";
                inin.bytenumberforlength = textboxbytenumberforlength.Text.Trim();
                inin.bytenumberperdata = textboxbytenumberperdata.Text.Trim();
                // SelectedItem is one of the strings added in the constructor, so category stays
                // within that set.
                inin.category = comboboxprotocol.SelectedItem.ToString();
                inin.tail = textboxtail.Text.Trim();
                if (checkboxmodbus.IsChecked == true) inin.check = "modbus";
                else inin.check = "none";
                m_inputs.Add(inin);
            }
        }

        private void buttondelinput_Click(object sender, RoutedEventArgs e)
        {
            // Removing by instance removes the selected object itself, even if another input has
            // identical field values.
            if (listviewinputs.SelectedIndex == -1) return;
            inputin inin = listviewinputs.SelectedItem as inputin;
            m_inputs.Remove(inin);
        }
    }
}
