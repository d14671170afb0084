/*
 * Dialog that edits the TCP client settings for one equipment and stores them in
 * "<name>_configuration.json" under the keys ip, port and interval. Window_Loaded fills the fields
 * from that file when it can be read. The OK handler validates the fields in order, shows the
 * first problem in textBlockmessage, writes the file and closes with DialogResult true. Cancel and
 * the close image both close with false.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    /// <summary>
    /// equip_general2_tcpclient_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general2_tcpclient_configuration : Window
    {
        /// <summary>
        /// Same file naming scheme as equip_general2_analysebymodbus, so each equipment name owns
        /// one file.
        /// </summary>
        private string m_equipname = null;

        public equip_general2_tcpclient_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // Checks stop at the first failure, leaving the dialog open with its message.
            if (this.textboxip.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入IP";
                return;
            }
            if (!tool.IsIpv4(this.textboxip.Text.Trim()))
            {
                this.textBlockmessage.Text = "IP输入不合法";
                return;
            }
            if (this.textboxport.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入端口号";
                return;
            }
            if (!tool.IsInt(this.textboxport.Text.Trim()))
            {
                this.textBlockmessage.Text = "端口号应该是数字";
                return;
            }
            if (this.textboxinterval.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入读取数据间隔";
                return;
            }
            if (!tool.IsInt(this.textboxinterval.Text.Trim()))
            {
                this.textBlockmessage.Text = "读取数据间隔应该是数字";
                return;
            }

            // Values are stored as trimmed strings, not numbers, so readers must parse port and
            // interval.
            JObject configurationobject = new JObject();

            configurationobject.Add("ip", this.textboxip.Text.Trim());
            configurationobject.Add("port", this.textboxport.Text.Trim());
            configurationobject.Add("interval", this.textboxinterval.Text.Trim());

            // An error while writing shows its reason and keeps the dialog open.
            try
            {
                // StreamWriter replaces the whole file, so only these three keys remain.
                using (StreamWriter file = new StreamWriter(m_equipname + "_configuration.json"))
                using (Newtonsoft.Json.JsonTextWriter writer3 = new Newtonsoft.Json.JsonTextWriter(file))
                {
                    writer3.Formatting = Newtonsoft.Json.Formatting.Indented;
                    configurationobject.WriteTo(writer3);
                }
            }
            catch (Exception ex)
            {
                textBlockmessage.Text = ex.Message;
                return;
            }
            // Closes a dialog opened with ShowDialog and hands true back to the caller.
            this.DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A missing or malformed file is ignored and the fields stay as they were; a missing
            // key stops filling after the fields already set.
            try
            {
                JObject configurationobject = null;
                using (Newtonsoft.Json.JsonTextReader jsonreader = new Newtonsoft.Json.JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    configurationobject = (JObject)Newtonsoft.Json.Linq.JToken.ReadFrom(jsonreader);
                }
                if (configurationobject != null)
                {
                    this.textboxip.Text = configurationobject["ip"].ToString();
                    this.textboxport.Text = configurationobject["port"].ToString();
                    this.textboxinterval.Text = configurationobject["interval"].ToString();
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
                // DragMove throws unless the left button is still down, which is swallowed here.
                this.DragMove();
            }
            catch
            {
            }
        }

    

        /// <summary>
        /// Same result as the cancel button.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
