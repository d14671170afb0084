/*
 * Dialog that edits the moving-average filter settings in the equipment's JSON file. On load it
 * fills the two text boxes from the file and ignores any read error. OK validates the inputs,
 * overwrites the file and closes with DialogResult true.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;

namespace cynovia
{ 
    public partial class equip_daltetra_movemeanfilter_configuration : Window
    {
        string m_equipname = null; 
        public equip_daltetra_movemeanfilter_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // The threshold is only checked for being non-empty, not for being numeric.
            if(textboxthreshold.Text.Trim()=="")
            {
                textBlockmessage.Text = "请输入移动平均滤波阈值";
                return;
            }
            if (textboxqueuenumber.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入移动平均滤波队列数量";
                return;
            }
            if (tool.IsInt(textboxqueuenumber.Text.Trim())==false)
            {
                textBlockmessage.Text = "移动平均滤波队列数量应该是数字";
                return;
            }
            int queuenumber = int.Parse(textboxqueuenumber.Text.Trim());
            // The bounds 1 and 1024 are both allowed.
            if (queuenumber > 1024 || queuenumber < 1)
            {
                textBlockmessage.Text = "移动平均滤波队列数量应该在1-1024范围内设置";
                return;
            }
            // The file is replaced by this new object holding only these two keys, both stored as
            // strings.
            JObject pathname = new JObject();
            pathname.Add("threshold", textboxthreshold.Text.Trim());
            pathname.Add("queuenumber", textboxqueuenumber.Text.Trim());
            try
            {
                using (StreamWriter file = new StreamWriter(m_equipname + "_configuration.json"))
                using (JsonTextWriter writer = new JsonTextWriter(file))
                {
                    writer.Formatting = Formatting.Indented;
                    pathname.WriteTo(writer);
                }
            }
            catch (Exception ex)
            {
                // On a write error the message is shown and the dialog stays open.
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
            try
            {
                JObject configurationjson = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    configurationjson = (JObject)JToken.ReadFrom(reader);
                }
                // A missing file or key throws into the empty catch, leaving the boxes with their
                // designer defaults.
                if (configurationjson != null)
                {
                    textboxthreshold.Text = configurationjson["threshold"].ToString();
                    textboxqueuenumber.Text = configurationjson["queuenumber"].ToString(); 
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
                // Any exception from DragMove is ignored.
                this.DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closing through the image counts as cancel.
            this.DialogResult = false;
        }
    }
}
