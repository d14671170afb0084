/*
 * Dialog that edits a device's JSON settings file, named after the device plus _configuration.json
 * in the working directory. On load it fills the form from that file. OK validates the fields,
 * builds a fresh object with the keys ip, port, front, end, gauge and modify, and overwrites the
 * file before closing with a true result. The two browse buttons pick the paths of the coefficient
 * tables. Cancel and the close image end the dialog with a false result.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace cynovia
{
    public partial class equip_daltetra_2918ccddouble_configuration : Window
    {
        string m_equipname = null;
        public equip_daltetra_2918ccddouble_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, showing its message and leaving the
        /// dialog open. Gauge is only checked for being non-empty.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            if (textboxip.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入IP地址";
                return;
            }
            if (!tool.IsIpv4(textboxip.Text.Trim()))
            {
                textBlockmessage.Text = "IP地址格式不正确";
                return;
            }
            if (textboxport.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入端口号";
                return;
            }
            if (!tool.IsInt(textboxport.Text.Trim()))
            {
                textBlockmessage.Text = "端口号应该是数字";
                return;
            }
            if (textBlockfront.Text.Trim() == "")
            {
                textBlockmessage.Text = "请选择系数表";
                return;
            }
            if (textBlockend.Text.Trim() == "")
            {
                textBlockmessage.Text = "请选择系数表";
                return;
            }
            if (textBoxgauge.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入针规值";
                return;
            }
            // The file is rebuilt from the form alone, so keys the form does not carry are not
            // written. Every value, port included, is saved as a string.
            JObject config = new JObject();
            config.Add("ip", textboxip.Text.Trim());
            config.Add("port", textboxport.Text.Trim());
            config.Add("front", textBlockfront.Text);
            config.Add("end", textBlockend.Text);
            config.Add("gauge", textBoxgauge.Text.Trim());
            // An empty offset is saved as 0.0, so the modify key is always present with a number.
            if (textboxmodify.Text.Trim() == "")
                config.Add("modify", "0.0");
            else
                config.Add("modify", textboxmodify.Text.Trim());
            // A write failure shows its reason and keeps the dialog open.
            try
            {
                using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                using (JsonTextWriter jw = new JsonTextWriter(sw))
                {
                    jw.Formatting = Formatting.Indented;
                    config.WriteTo(jw);
                }
            }
            catch (Exception ex)
            {
                textBlockmessage.Text = ex.Message;
                return;
            }
            // The running device picks up new settings on its next communication open.
            this.DialogResult = true;
        }

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog and hands the result to its
        /// caller.
        /// </summary>
        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// A missing file, bad JSON or missing key is swallowed. Fields filled before the failing
        /// key keep their loaded values, and the rest stay as the form left them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject configuration = null;
                using (JsonTextReader input = new JsonTextReader(System.IO.File.OpenText(m_equipname + "_configuration.json")))
                    configuration = (JObject)JToken.ReadFrom(input);
                if (configuration != null)
                {
                    textboxip.Text = configuration["ip"].ToString();
                    textboxport.Text = configuration["port"].ToString();
                    textBlockfront.Text = configuration["front"].ToString();
                    textBlockend.Text = configuration["end"].ToString();
                    textBoxgauge.Text = configuration["gauge"].ToString();
                    textboxmodify.Text = configuration["modify"].ToString();
                }
            }
            catch
            {
            }
        }

        private void buttonfront_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            // Browsing starts in the application folder, whatever the current working directory
            // is.
            of.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The working directory stays where it was, so the settings file is written and read
            // there and not beside the chosen table.
            of.RestoreDirectory = true;
            if (of.ShowDialog() == true)
            {
                textBlockfront.Text = of.FileName;
            }
        }

        private void buttonend_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog of = new OpenFileDialog();
            of.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            of.RestoreDirectory = true;
            if (of.ShowDialog() == true)
            {
                textBlockend.Text = of.FileName;
            }
        }


        /// <summary>
        /// DragMove throws when the left button is no longer down; that case is ignored, so the
        /// click simply does nothing.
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

        /// <summary>
        /// Acts like cancel: the dialog closes with a false result and nothing is written.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }

    }
}
