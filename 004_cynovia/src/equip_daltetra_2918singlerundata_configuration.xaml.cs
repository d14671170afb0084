/*
 * Lets the user edit a device's connection settings in a dialog and saves them as indented JSON in
 * the device's configuration file. On load it fills the text boxes from the same file. On OK it
 * checks the fields one by one, shows the first problem in textBlockmessage, and writes the file
 * only when all checks pass. The dialog closes through DialogResult: true after a successful save,
 * false on cancel or the close image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;

namespace cynovia
{
	public partial class equip_daltetra_2918singlerundata_configuration: Window 
	{
        /// <summary>
        /// Names the file the dialog reads and writes: this name plus _configuration.json, in the
        /// current directory.
        /// </summary>
        private string m_equipname = null;
        public equip_daltetra_2918singlerundata_configuration(string equipname)
        {
            this.InitializeComponent();
            this.m_equipname = equipname;
        }
        /// <summary>
        /// Checks run in order and stop at the first failure, whose message replaces any earlier
        /// one. IPs must pass tool.IsIpv4 and ports tool.IsInt, while step is only checked for
        /// being non-empty.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {   
            #region ip地址 端口 步长 合法性判断
            if (this.textboxmotorip.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入电机控制IP地址";
            }
            else if (!tool.IsIpv4(this.textboxmotorip.Text.Trim()))
            {
                this.textBlockmessage.Text = "电机控制IP地址不合法";
            }
            else if (this.textboxmotorport.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入电机控制端口号";
            }
            else if (!tool.IsInt(this.textboxmotorport.Text.Trim()))
            {
                this.textBlockmessage.Text = "电机控制端口号应该是数字";
            }
            else if (this.textboxwaveip.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入波形显示IP地址";
            }
            else if (!tool.IsIpv4(this.textboxwaveip.Text.Trim()))
            {
                this.textBlockmessage.Text = "波形显示IP地址不合法";
            }
            else if (this.textboxwaveport.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入波形显示端口号";
            }
            else if (!tool.IsInt(this.textboxwaveport.Text.Trim()))
            {
                this.textBlockmessage.Text = "波形显示端口号应该是数字";
            }
            else if (this.textboxleftdataip.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入左沿读数据IP地址";
            }
            else if (!tool.IsIpv4(this.textboxleftdataip.Text.Trim()))
            {
                this.textBlockmessage.Text = "左沿读数据IP地址不合法";
            }
            else if (this.textboxleftdataport.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入左沿读数据端口号";
            }
            else if (!tool.IsInt(this.textboxleftdataport.Text.Trim()))
            {
                this.textBlockmessage.Text = "左沿读数据端口号应该是数字";
            }
            else if (this.textboxrightdataip.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入右沿读数据IP地址";
            }
            else if (!tool.IsIpv4(this.textboxrightdataip.Text.Trim()))
            {
                this.textBlockmessage.Text = "右沿读数据IP地址不合法";
            }
            else if (this.textboxrightdataport.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入右沿读数据端口号";
            }
            else if (!tool.IsInt(this.textboxrightdataport.Text.Trim()))
            {
                this.textBlockmessage.Text = "右沿读数据端口号应该是数字";
            }
            else if (this.textboxstep.Text.Trim() == "")
            {
                this.textBlockmessage.Text = "请输入跑数电机步长";
            }
            #endregion
            else
            {
                // All values are stored as trimmed strings, ports included, so readers must parse
                // them; interval is always written as 0.0.
                JObject jObject = new JObject();
                jObject.Add("motorip", this.textboxmotorip.Text.Trim());
                jObject.Add("motorport", this.textboxmotorport.Text.Trim());
                jObject.Add("waveip", this.textboxwaveip.Text.Trim());
                jObject.Add("waveport", this.textboxwaveport.Text.Trim());
                jObject.Add("leftdataip", this.textboxleftdataip.Text.Trim());
                jObject.Add("leftdataport", this.textboxleftdataport.Text.Trim());
                jObject.Add("rightdataip", this.textboxrightdataip.Text.Trim());
                jObject.Add("rightdataport", this.textboxrightdataport.Text.Trim());
                jObject.Add("step", this.textboxstep.Text.Trim());
                jObject.Add("interval", "0.0");
                try
                {
                    // If the write fails, the error shows its reason and the dialog stays open.
                    using (StreamWriter streamWriter = new StreamWriter(this.m_equipname + "_configuration.json"))
                    {
                        // Disposing the JSON writer and then the stream writer flushes the text to
                        // the file before the dialog closes.
                        using (JsonTextWriter jsonTextWriter = new JsonTextWriter(streamWriter))
                        {
                            jsonTextWriter.Formatting = Formatting.Indented;
                            jObject.WriteTo(jsonTextWriter, new JsonConverter[0]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    textBlockmessage.Text = ex.Message;
                    return;
                }
                // Reached only after a successful write; setting DialogResult closes the dialog
                // and returns true to ShowDialog.
                this.DialogResult = new Boolean?(true);
            }
        }
        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving.
            this.DialogResult = new Boolean?(false);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject jObject = null;
                // A missing file throws into the empty catch, so the boxes keep their XAML
                // defaults. A missing key throws part way through, leaving only the boxes filled
                // up to that point.
                using (JsonTextReader jsonTextReader = new JsonTextReader(File.OpenText(this.m_equipname + "_configuration.json")))
                {
                    jObject = (JObject)JToken.ReadFrom(jsonTextReader);
                }
                if (jObject != null)
                {
                    this.textboxmotorip.Text = jObject["motorip"].ToString();
                    this.textboxmotorport.Text = jObject["motorport"].ToString();
                    this.textboxwaveip.Text = jObject["waveip"].ToString();
                    this.textboxwaveport.Text = jObject["waveport"].ToString();
                    this.textboxleftdataip.Text = jObject["leftdataip"].ToString();
                    this.textboxleftdataport.Text = jObject["leftdataport"].ToString();
                    this.textboxrightdataip.Text = jObject["rightdataip"].ToString();
                    this.textboxrightdataport.Text = jObject["rightdataport"].ToString();
                    this.textboxstep.Text = jObject["step"].ToString();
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
                // DragMove throws when the left button is no longer down; the catch ignores that.
                base.DragMove();
            }
            catch
            {
            }
        }
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same as cancel: closes without saving.
            this.DialogResult = new Boolean?(false);
        }
    }
}
