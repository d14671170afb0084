/*
 * A WPF dialog edits and saves the settings for one device: a left and a right IP address and
 * port, four coefficient table file paths, a sampling interval and an optional modify value. When
 * the window loads, it reads a JSON file named after the device and fills the fields from it. On
 * OK, the fields are checked in a fixed order, and only if every check passes are the same keys
 * written back to that file. The browse buttons fill the four table path fields, and Cancel or the
 * close image end the dialog with a false result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace cynovia
{
    /// <summary>
    /// equip_daltetra_1708ccdsingle_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_1708ccdsingle_configuration : Window
    {
        //设备名称
        private string m_equipname = null;
        /// <summary>
        /// 构造函数
        /// </summary>
        public equip_daltetra_1708ccdsingle_configuration(string equipname)
        {
            InitializeComponent();
            // The stored device name is the only thing that picks the settings file. Window_Loaded
            // and buttonok_Click both build the same relative name from it, so the file resolves
            // against the current working directory.
            m_equipname=equipname;
        }
        /// <summary>
        /// 确定按钮点击事件
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in this order: left IP, left port, right IP, right port, the four
            // tables, then the interval. The first failure shows its message and returns before
            // anything is written. Ports and interval are only tested with tool.IsInt here, with
            // no range check.
            if(textBoxipleft.Text.Trim()=="")
            {
                textBlockmessage.Text="请输入左沿IP地址";
                return;
            }
            if(tool.IsIpv4(textBoxipleft.Text.Trim())==false)
            {
                textBlockmessage.Text="左沿IP地址格式不正确";
                return;
            }
            if(textBoxportleft.Text.Trim()=="")
            {
                textBlockmessage.Text="请输入左沿端口号";
                return;
            }
            if(tool.IsInt(textBoxportleft.Text.Trim())==false)
            {
                textBlockmessage.Text="左沿端口号应该是数字";
                return;
            }

            if(textBoxipright.Text.Trim()=="")
            {
                textBlockmessage.Text="请输入右沿IP地址";
                return;
            }
            if(tool.IsIpv4(textBoxipright.Text.Trim())==false)
            {
                textBlockmessage.Text="右沿IP地址格式不正确";
                return;
            }
            if(textBoxportright.Text.Trim()=="")
            {
                textBlockmessage.Text="请输入右沿端口号";
                return;
            }
            if(tool.IsInt(textBoxportright.Text.Trim())==false)
            {
                textBlockmessage.Text="右沿端口号应该是数字";
                return;
            }

            // The four table fields are only filled by the browse buttons or by a loaded file, and
            // all four share one message.
            if(textBlockmainleft.Text.Trim()=="")
            {
                textBlockmessage.Text="请选择系数表";
                return;
            }

            if(textBlockslaveleft.Text.Trim()=="")
            {
                textBlockmessage.Text="请选择系数表";
                return;
            }

            if(textBlockmainright.Text.Trim()=="")
            {
                textBlockmessage.Text="请选择系数表";
                return;
            }

            if(textBlockslaveright.Text.Trim()=="")
            {
                textBlockmessage.Text="请选择系数表";
                return;
            }

            if(textBoxinterval.Text.Trim()=="")
            {
                textBlockmessage.Text="请输入采样间隔";
                return;
            }
            if(tool.IsInt(textBoxinterval.Text.Trim())==false)
            {
                textBlockmessage.Text="采样间隔应该是数字";
                return;
            }

            // Every value is stored as a string, ports and interval included. The table paths are
            // stored untrimmed, exactly as the dialog returned them.
            JObject jobj=new JObject();
            jobj.Add("ipleft",textBoxipleft.Text.Trim());
            jobj.Add("portleft",textBoxportleft.Text.Trim());
            jobj.Add("ipright",textBoxipright.Text.Trim());
            jobj.Add("portright",textBoxportright.Text.Trim());
            jobj.Add("mainleft",textBlockmainleft.Text);
            jobj.Add("slaveleft",textBlockslaveleft.Text);
            jobj.Add("mainright",textBlockmainright.Text);
            jobj.Add("slaveright",textBlockslaveright.Text);
            jobj.Add("interval",textBoxinterval.Text.Trim());
            // The modify value is optional, so a blank field is saved as "0.0" rather than as an
            // empty string.
            if(textboxmodify.Text.Trim()=="")
                jobj.Add("modify","0.0");
            else
                jobj.Add("modify",textboxmodify.Text.Trim());
            // A write error shows its reason and keeps the dialog open, so a true result means
            // the settings were saved.
            try
            {
                //创建文件
                using(StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                {
                    // StreamWriter replaces any existing file, so the JSON holds only the keys
                    // added above. Indented output keeps the file readable by hand.
                    using(JsonTextWriter jw = new JsonTextWriter(sw))
                    {
                        jw.Formatting = Newtonsoft.Json.Formatting.Indented;
                        jobj.WriteTo(jw);
                    }
                }
            }
            catch (Exception ex)
            {
                textBlockmessage.Text = ex.Message;
                return;
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }
        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        /// <summary>
        /// 窗口加载读取配置文件
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Any failure is swallowed and leaves the fields as they are. That covers a missing
            // file, a root that isn't a JSON object (the cast throws) or a missing key (indexing
            // gives null, and ToString then throws). For example, if "interval" is absent, the
            // eight fields before it are filled and interval and modify keep their defaults.
            try
            {
                JObject jobj=null;
                // Disposing the JsonTextReader also closes the stream opened by File.OpenText.
                using(JsonTextReader jr=new JsonTextReader(File.OpenText(m_equipname+"_configuration.json")))
                {
                    jobj=(JObject)JToken.ReadFrom(jr);
                }
                if(jobj!=null)
                {
                    textBoxipleft.Text=jobj["ipleft"].ToString();
                    textBoxportleft.Text=jobj["portleft"].ToString();
                    textBoxipright.Text=jobj["ipright"].ToString();
                    textBoxportright.Text=jobj["portright"].ToString();
                    textBlockmainleft.Text=jobj["mainleft"].ToString();
                    textBlockslaveleft.Text=jobj["slaveleft"].ToString();
                    textBlockmainright.Text=jobj["mainright"].ToString();
                    textBlockslaveright.Text=jobj["slaveright"].ToString();
                    textBoxinterval.Text=jobj["interval"].ToString();
                    textboxmodify.Text=jobj["modify"].ToString();
                }
            }
            catch
            {
            }
        }
        private void buttonmainleft_Click(object sender, RoutedEventArgs e)
        {
            // All four browse handlers are identical except for the field they write. They start
            // in the application's base directory, and a cancelled dialog leaves the field
            // unchanged.
            OpenFileDialog pofd=new OpenFileDialog();
            pofd.InitialDirectory=AppDomain.CurrentDomain.BaseDirectory;
            // The working directory stays where it was, so the settings file is written and read
            // there and not beside the chosen table.
            pofd.RestoreDirectory=true;
            Nullable<bool> result=pofd.ShowDialog();
            if(result==true)
            {
                textBlockmainleft.Text=pofd.FileName;
            }
        }
        private void buttonslaveleft_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog pofd=new OpenFileDialog();
            pofd.InitialDirectory=AppDomain.CurrentDomain.BaseDirectory;
            pofd.RestoreDirectory=true;
            Nullable<bool> result=pofd.ShowDialog();
            if(result==true)
            {
                textBlockslaveleft.Text=pofd.FileName;
            }
        }
        private void buttonmainright_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog pofd=new OpenFileDialog();
            pofd.InitialDirectory=AppDomain.CurrentDomain.BaseDirectory;
            pofd.RestoreDirectory=true;
            Nullable<bool> result=pofd.ShowDialog();
            if(result==true)
            {
                textBlockmainright.Text=pofd.FileName;
            }
        }
        private void buttonslaveright_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog pofd=new OpenFileDialog();
            pofd.InitialDirectory=AppDomain.CurrentDomain.BaseDirectory;
            pofd.RestoreDirectory=true;
            Nullable<bool> result=pofd.ShowDialog();
            if(result==true)
            {
                textBlockslaveright.Text=pofd.FileName;
            }
        }
        /// <summary>
        /// Pressing the left button anywhere on the window drags it. DragMove throws when the
        /// button is no longer down, and that exception is ignored.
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
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The close image behaves exactly like the Cancel button.
            DialogResult = false;
        }
    }
}
