/*
 * Dialog that edits a digit-display device's JSON settings, saved in a file named after the
 * equipment name given to the constructor. On load it lists COM1 to COM80 and restores the saved
 * fields. On OK it validates the chosen link and the two digit fields, rewrites the whole file,
 * and closes with a true result. The keys written on OK are the keys read on load, so a saved file
 * round-trips, while Cancel and the close image both close with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Sockets;

namespace cynovia
{
    /// <summary>
    /// equip_daltetra_led_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_led_configuration : Window
    {
        private string m_equipname = null;

        public equip_daltetra_led_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }

        /// <summary>
        /// Link fields are checked only for the checked radio button. If neither is checked,
        /// nothing is checked here and the else branch below saves tcp with whatever the boxes
        /// hold.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            //判断参数是否合法
            if (radiobuttoncom.IsChecked == true)
            {
                if (comboboxcom.SelectedItem == null) { textBlockmessage.Text = "请选择串口"; return; }
                if (textboxbaud.Text.Trim() == "") { textBlockmessage.Text = "请输入波特率"; return; }
                if (!tool.IsInt(textboxbaud.Text.Trim())) { textBlockmessage.Text = "波特率应该是数字"; return; }
            }
            else if (radiobuttontcp.IsChecked == true)
            {
                if (textboxip.Text.Trim() == "") { textBlockmessage.Text = "请输入IP"; return; }
                if (!tool.IsIpv4(textboxip.Text.Trim())) { textBlockmessage.Text = "IP输入不合法"; return; }

                if (textboxport.Text.Trim() == "") { textBlockmessage.Text = "请输入端口"; return; }
                if (!tool.IsInt(textboxport.Text.Trim())) { textBlockmessage.Text = "端口应该是数字"; return; }
            }

            // Each failure shows one message and keeps the dialog open; the file is written only
            // when every check passes.
            if (textboxtotalnumber.Text.Trim() == "") { textBlockmessage.Text = "请输入数码管位数"; }
            else if (!tool.IsInt(textboxtotalnumber.Text.Trim())) { textBlockmessage.Text = "数码管位数应该是数字"; }
            else if (textboxaccuracy.Text.Trim() == "") { textBlockmessage.Text = "请输入数码管精度"; }
            else if (!tool.IsInt(textboxaccuracy.Text.Trim())) { textBlockmessage.Text = "数码管精度应该是数字"; }
            else
            {
                // The file is rebuilt from the form, so keys of the unselected link are dropped.
                // Numbers are stored as strings, which the loader reads back with ToString.
                JObject jo = new JObject();

                if (radiobuttoncom.IsChecked == true)
                {
                    jo.Add("communication", "com");
                    jo.Add("com", comboboxcom.SelectedItem.ToString());
                    jo.Add("baud", textboxbaud.Text.Trim());
                }
                else
                {
                    jo.Add("communication", "tcp");
                    jo.Add("ip", textboxip.Text.Trim());
                    jo.Add("port", textboxport.Text.Trim());
                }

                // Any choice other than modbus is saved as ascii.
                if (radiobuttonmodbus.IsChecked == true)
                    jo.Add("protocol", "modbus");
                else
                    jo.Add("protocol", "ascii");

                jo.Add("totalnumber", textboxtotalnumber.Text.Trim());
                jo.Add("accuracy", textboxaccuracy.Text.Trim());

                // A failed write shows its reason and keeps the dialog open, so a true result means
                // the file was saved.
                try
                {
                    //参数保存到文件中
                    using (JsonTextWriter jtw = new JsonTextWriter(new StreamWriter(m_equipname + "_configuration.json")))
                    {
                        jtw.Formatting = Formatting.Indented;

                        jo.WriteTo(jtw);
                    }
                }
                catch (Exception ex) { textBlockmessage.Text = ex.Message; return; }
                // Reached only after the write succeeds, so the caller can rely on a true result.
                DialogResult = true;
            }
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Filled before the file is read so the saved port name can be found with IndexOf; a
            // name outside COM1 to COM80 gives -1, which leaves nothing selected.
            for (int i = 1; i <= 80; i++)
                comboboxcom.Items.Add("COM" + i);


            // A missing file or key ends in the empty catch; fields set before the failure stay
            // set and the rest keep their defaults.
            try
            {
                JObject jo = null;
                using (JsonTextReader file =
                    new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    jo = (JObject)JObject.ReadFrom(file);
                }

                if (jo != null)
                {
                    string communication = jo["communication"].ToString();
                    string serialname = null;
                    if (communication == "com")
                    {
                        radiobuttoncom.IsChecked = true;
                        serialname = jo["com"].ToString();
                        comboboxcom.SelectedIndex = comboboxcom.Items.IndexOf(serialname);
                        textboxbaud.Text = jo["baud"].ToString();
                    }
                    else if (communication == "tcp")
                    {
                        radiobuttontcp.IsChecked = true;
                        textboxip.Text = jo["ip"].ToString();
                        textboxport.Text = jo["port"].ToString();
                    }

                    string protocol = jo["protocol"].ToString();
                    if (protocol == "modbus")
                        radiobuttonmodbus.IsChecked = true;
                    else
                        radiobuttonascii.IsChecked = true;

                    textboxtotalnumber.Text = jo["totalnumber"].ToString();
                    textboxaccuracy.Text = jo["accuracy"].ToString();
                }
            }
            catch { }
        }

        /// <summary>
        /// Lets any left press drag the window; DragMove throws if the button is no longer down,
        /// and that is ignored.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }
    }
}
