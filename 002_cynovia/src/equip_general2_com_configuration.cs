/*
 * Edits the serial port settings for one device and the interval between reads, stored in
 * equipname plus "_configuration.json". Window_Loaded first fills the fixed choice lists and then
 * selects the saved values in them. Restoring works by matching item text, so the lists have to be
 * filled first. buttonok_Click checks each field in order and writes the six values as strings. It
 * sets DialogResult to true only after the file is written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    public partial class equip_general2_com_configuration : Window
    {
        private string m_equipname = null;
        
        public equip_general2_com_configuration(string equipname)
        {
            this.InitializeComponent();

            this.m_equipname = equipname;
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // The first failing check shows its message and returns without writing, so the window
            // stays open for correction.
            if (this.comboboxcom.SelectedIndex == -1)
            {
                this.textBlockmessage.Text = "请选择串口号";
                return;
            }
            else if (this.textboxbaud.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入波特率";
                return;
            }
            else if (tool.IsInt(this.textboxbaud.Text.Trim()) == false)
            {
                this.textBlockmessage.Text = "波特率格式不合法,应该是数字";
                return;
            }
            else if (this.comboboxparity.SelectedIndex == -1)
            {
                this.textBlockmessage.Text = "请选择校验";
                return;
            }
            else if (this.comboboxdatabits.SelectedIndex == -1)
            {
                this.textBlockmessage.Text = "请选择数据位";
                return;
            }
            else if (this.comboboxstopbits.SelectedIndex == -1)
            {
                this.textBlockmessage.Text = "请选择停止位";
                return;
            }
            else if (this.textboxinterval.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入读取数据间隔";
                return;
            }
            else if (tool.IsInt(this.textboxinterval.Text.Trim()) == false)
            {
                this.textBlockmessage.Text = "读取数据间隔格式不合法,应该是数字";
                return;
            }

            JObject o = new JObject();
            // The stored values are the displayed item text, such as "COM3", "Even" or "1.5", and
            // not numbers. Window_Loaded restores them by matching that same text.
            o.Add("com", this.comboboxcom.SelectedItem.ToString());
            o.Add("baud", this.textboxbaud.Text.Trim());
            o.Add("parity", this.comboboxparity.SelectedItem.ToString());
            o.Add("databits", this.comboboxdatabits.SelectedItem.ToString());
            o.Add("stopbits", this.comboboxstopbits.SelectedItem.ToString());
            o.Add("interval", this.textboxinterval.Text.Trim());

            try
            {
                // A StreamWriter opened this way replaces the whole file. If it fails, the
                // exception message is shown and the dialog stays open.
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

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Produces the fixed items "COM1" to "COM80". A saved port outside that range cannot
            // be selected again on load.
            for (int i = 1; i <= 80; i++)
            {
                this.comboboxcom.Items.Add("COM" + i);
            }

            this.comboboxparity.Items.Add("None");
            this.comboboxparity.Items.Add("Odd");
            this.comboboxparity.Items.Add("Even");
            this.comboboxparity.Items.Add("Mark");
            this.comboboxparity.Items.Add("Space");

            this.comboboxdatabits.Items.Add("6");
            this.comboboxdatabits.Items.Add("7");
            this.comboboxdatabits.Items.Add("8");

            this.comboboxstopbits.Items.Add("1");
            this.comboboxstopbits.Items.Add("1.5");
            this.comboboxstopbits.Items.Add("2");

            try
            {
                JObject o = null;

                // A missing file or a root that is not a JSON object throws here. The empty catch
                // leaves the form with no selections and empty text boxes.
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(this.m_equipname + "_configuration.json")))
                {
                    o = (JObject)JToken.ReadFrom(reader);
                }

                if (o != null)
                {
                    // IndexOf gives -1 for unknown text, which leaves that combo box unselected. A
                    // missing key throws on ToString, and fields after it stay unrestored.
                    this.comboboxcom.SelectedIndex = this.comboboxcom.Items.IndexOf(o["com"].ToString());
                    this.textboxbaud.Text = o["baud"].ToString();
                    this.comboboxparity.SelectedIndex = this.comboboxparity.Items.IndexOf(o["parity"].ToString());
                    this.comboboxdatabits.SelectedIndex = this.comboboxdatabits.Items.IndexOf(o["databits"].ToString());
                    this.comboboxstopbits.SelectedIndex = this.comboboxstopbits.Items.IndexOf(o["stopbits"].ToString());
                    this.textboxinterval.Text = o["interval"].ToString();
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
                // DragMove throws if the left button is no longer pressed, and the empty catch
                // ignores that.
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
    }
}
