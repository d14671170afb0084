/*
 * Edits and saves the settings of one piece of equipment: a motor control endpoint, left and right
 * data-reading endpoints, and a motor step. When the window loads, it fills its text boxes from a
 * JSON file named after the equipment name passed to the constructor. OK checks the boxes in a
 * fixed order. When all checks pass, OK writes the values back to that same file and closes the
 * window with a true result. Cancel and the close image both close it with a false result, and
 * pressing the left button anywhere on the window drags it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_daltetra_1708singlerundata_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_1708singlerundata_configuration : Window
    {
        /// <summary>
        /// Set once by the constructor and used only to build the settings file name. For example,
        /// "abc" gives "abc_configuration.json", relative to the current directory, so two pieces
        /// of equipment with the same name share one file.
        /// </summary>
        string m_equipname = null;
        public equip_daltetra_1708singlerundata_configuration(string equipname)
        {
            InitializeComponent();
            this.m_equipname = equipname;
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first failure, so only one message shows
        /// at a time. The file is not touched until every check passes. The step is only checked
        /// for being non-blank.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            //检查电机控制ip
            if(this.textboxmotorip.Text.Trim()=="")
            {
                this.textBlockmessage.Text = "请输入电机控制IP地址";
            }
            else if(!tool.IsIpv4(this.textboxmotorip.Text.Trim()))
            {
                this.textBlockmessage.Text = "电机控制IP地址不合法";
            }
            //检查电机控制端口
            else if(this.textboxmotorport.Text.Trim()=="")
            {
                this.textBlockmessage.Text = "请输入电机控制端口号";
            }
            else if(!tool.IsInt(this.textboxmotorport.Text.Trim()))
            {
                this.textBlockmessage.Text = "电机控制端口号应该是数字";
            }
            //检查左沿读数据ip
            else if(this.textboxleftdataip.Text.Trim()=="")
            {
                this.textBlockmessage.Text = "请输入左沿读数据IP地址";
            }
            else if(!tool.IsIpv4(this.textboxleftdataip.Text.Trim()))
            {
                this.textBlockmessage.Text = "左沿读数据IP地址不合法";
            }
            //检查左沿读数据端口
            else if(this.textboxleftdataport.Text.Trim()=="")
            {
                this.textBlockmessage.Text = "请输入左沿读数据端口号";
            }
            else if(!tool.IsInt(this.textboxleftdataport.Text.Trim()))
            {
                this.textBlockmessage.Text = "左沿读数据端口号应该是数字";
            }
            //检查右沿读数据ip
            else if(this.textboxrightdataip.Text.Trim()=="")
            {
                this.textBlockmessage.Text = "请输入右沿读数据IP地址";
            }
            else if(!tool.IsIpv4(this.textboxrightdataip.Text.Trim()))
            {
                this.textBlockmessage.Text = "右沿读数据IP地址不合法";
            }
            //检查右沿读数据端口
            else if(this.textboxrightdataport.Text.Trim()=="")
            {
                this.textBlockmessage.Text = "请输入右沿读数据端口号";
            }
            else if(!tool.IsInt(this.textboxrightdataport.Text.Trim()))
            {
                this.textBlockmessage.Text = "右沿读数据端口号应该是数字";
            }
            //检查跑数电机步长
            else if(this.textboxstep.Text.Trim()=="")
            {
                this.textBlockmessage.Text = "请输入跑数电机步长";
            }
            else
            {
                // Every value is stored as its trimmed text, so a port typed as " 502 " is saved
                // as the string "502", not as a number. These keys must match the ones
                // Window_Loaded reads.
                JObject jsonserializejsonobject = new JObject();
                jsonserializejsonobject.Add("motorip", this.textboxmotorip.Text.Trim());
                jsonserializejsonobject.Add("motorport", this.textboxmotorport.Text.Trim());
                jsonserializejsonobject.Add("leftdataip", this.textboxleftdataip.Text.Trim());
                jsonserializejsonobject.Add("leftdataport", this.textboxleftdataport.Text.Trim());
                jsonserializejsonobject.Add("rightdataip", this.textboxrightdataip.Text.Trim());
                jsonserializejsonobject.Add("rightdataport", this.textboxrightdataport.Text.Trim());
                jsonserializejsonobject.Add("step", this.textboxstep.Text.Trim());
                // Written as the fixed string "0.0" on every save. Window_Loaded never reads it
                // back into the form.
                jsonserializejsonobject.Add("interval", "0.0");

                //写入json文件
                try
                {
                    // This StreamWriter constructor replaces any existing file rather than
                    // appending to it.
                    using (StreamWriter file = new StreamWriter(m_equipname+"_configuration.json"))
                    {
                        using (JsonTextWriter writer = new JsonTextWriter(file))
                        {
                            writer.Formatting = Formatting.Indented;
                            jsonserializejsonobject.WriteTo(writer);
                        }
                    }
                }
                catch (Exception ex) { textBlockmessage.Text = ex.Message; return; }

                // Setting DialogResult closes a dialog opened with ShowDialog. A failed write shows
                // its reason and keeps the dialog open instead.
                this.DialogResult = true;
            }
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Any failure is silently ignored. This covers a missing file, a root that is not a JSON
        /// object (the cast throws), or a missing key whose null lookup throws on ToString. Boxes
        /// filled before the failing key keep the loaded text, and the rest keep their XAML values.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject configurationdata = null;
                // Disposing the JSON reader also closes the stream opened by File.OpenText.
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    configurationdata = (JObject)JToken.ReadFrom(reader);
                }
                if (configurationdata != null)
                {
                    //加载ip地址
                    this.textboxmotorip.Text = configurationdata["motorip"].ToString();

                    //加载端口号
                    this.textboxmotorport.Text = configurationdata["motorport"].ToString();

                    //加载左沿读数据ip
                    this.textboxleftdataip.Text = configurationdata["leftdataip"].ToString();

                    //加载左沿读数据端口号
                    this.textboxleftdataport.Text = configurationdata["leftdataport"].ToString();

                    //加载右沿读数据ip
                    this.textboxrightdataip.Text = configurationdata["rightdataip"].ToString();

                    //加载右沿读数据端口号
                    this.textboxrightdataport.Text = configurationdata["rightdataport"].ToString();

                    //加载跑数电机步长
                    this.textboxstep.Text = configurationdata["step"].ToString();
                }
            }
            catch { }
        }

        /// <summary>
        /// DragMove throws if the left button is not pressed, so that exception is ignored.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { this.DragMove(); }catch { }
        }

        /// <summary>
        /// Closing through the image reports the same false result as Cancel.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
