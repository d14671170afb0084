/*
 * Dialog that lets the user pick one port name from COM1 to COM80 and saves it as the com key of
 * <equipname>_configuration.json, the file the device reads in 通讯打开 and updateconfiguration. On
 * load it preselects the saved name when it is found in the list. OK writes the file and closes
 * with true, while cancel or the close image closes with false.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace cynovia
{
    /// <summary>
    /// equip_talsarix_light_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_talsarix_light_configuration : Window
    {
        /// <summary>
        /// Used only to build the file name; a null name gives _configuration.json.
        /// </summary>
        private string m_equipname = null;

        public equip_talsarix_light_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the dialog stays open and shows a message instead of writing.
            if (comboBoxCom.SelectedIndex == -1)
            {
                textBlockmessage.Text = "请选择串口号";
            }
            else
            {
                //out to json
                JObject o = new JObject();

                // Only the com key is written. The StreamWriter replaces the file as a whole, so
                // any other keys it held are dropped.
                o.Add("com", comboBoxCom.SelectedItem.ToString());

                //write
                try
                {
                    using (StreamWriter file = new StreamWriter(m_equipname + "_configuration.json"))
                    using (JsonTextWriter writer = new JsonTextWriter(file))
                    {
                        writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                        o.WriteTo(writer);
                    }
                }
                catch (Exception ex)
                {
                    // On a write error the message is shown and the dialog stays open, with
                    // DialogResult left unset.
                    textBlockmessage.Text = ex.Message;
                    return;
                }

                // Setting DialogResult closes the window and hands true back to the ShowDialog
                // call.
                DialogResult = true;
            }
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The list is a fixed range from COM1 to COM80 and is not taken from the ports on the
            // machine.
            for (int i = 1; i <= 80; ++i)
            {
                comboBoxCom.Items.Add("COM" + i);
            }
            //read json
            try
            {
                // A missing or unreadable file, as on first use, is swallowed by the empty catch,
                // which leaves no port selected and shows no message.
                JObject o = null; ;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    o = (JObject)JToken.ReadFrom(reader);
                }

                if (o != null)
                {
                    string com = o["com"].ToString();

                    // IndexOf returns -1 for a saved name outside the list, and that index leaves
                    // nothing selected.
                    comboBoxCom.SelectedIndex = comboBoxCom.Items.IndexOf(com);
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
                // Exceptions from DragMove are swallowed, so a press that cannot start a drag does
                // nothing.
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
    }
}
