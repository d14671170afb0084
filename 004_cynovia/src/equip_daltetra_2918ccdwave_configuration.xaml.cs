/*
 * A modal dialog edits only an IP address and a port for one piece of equipment, stored in a JSON
 * file named after the equipment. When the window loads it fills both fields from that file if the
 * file can be read. OK validates the two fields, rewrites the file with just these two keys and
 * closes with a true result. Cancel and the close image close the dialog without saving.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace cynovia
{
    /// <summary>
    /// equip_daltetra_2918ccdwave_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_2918ccdwave_configuration : Window
    {
        /// <summary>
        /// The name is stored for Window_Loaded and buttonok_Click, which both build the file name
        /// as the name plus "_configuration.json", relative to the current working directory.
        /// </summary>
        public equip_daltetra_2918ccdwave_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }
        private string m_equipname = null;
        //////////////////////////////////////////////////////////////
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            if (textboxip.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入IP地址";
            }
            else if (!tool.IsIpv4(textboxip.Text.Trim()))
            {
                textBlockmessage.Text = "IP地址不合法";
            }
            else if (textboxport.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入端口号";
            }
            else if (!tool.IsInt(textboxport.Text.Trim()))
            {
                textBlockmessage.Text = "端口号应该是数字";
            }
            else
            {
                // Only "ip" and "port" are written, both as trimmed text; the port is stored as a
                // string, not a number, and these are the keys Window_Loaded reads.
                JObject jtarefer = new JObject();
                jtarefer.Add("ip", textboxip.Text.Trim());
                jtarefer.Add("port", textboxport.Text.Trim());
                try
                {
                    // The file is created or overwritten, so any other keys it held before are
                    // dropped.
                    using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                    {
                        using (JsonTextWriter writer = new JsonTextWriter(sw))
                        {
                            writer.Formatting = Formatting.Indented;
                            jtarefer.WriteTo(writer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    textBlockmessage.Text = ex.Message;
                    return;
                }
                DialogResult = true;
            }
        }
        //////////////////////////////////////////////////////////////
        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        /// <summary>
        /// Any failure to open or parse the file, or to read a key, is swallowed and leaves the
        /// fields unchanged; because keys are read in order, a missing "port" still lets the IP
        /// fill first.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject jtarefer = null;
                using (JsonTextReader sr = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    jtarefer = (JObject)JToken.ReadFrom(sr);
                }
                if (jtarefer != null)
                {
                    textboxip.Text = jtarefer["ip"].ToString();
                    textboxport.Text = jtarefer["port"].ToString();
                }
            }
            catch
            {
            }
        }
        ////////////////////////////////////////////////////////////////////////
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

        /// <summary>
        /// The close image closes the dialog with a false result and saves nothing, the same as
        /// cancel.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }
    }
}
