/*
 * Lets the user edit one piece of equipment's settings: a left and a right network endpoint, four
 * coefficient table file paths, a sampling interval and an optional correction value. When the
 * window loads, it fills its fields from a JSON file in the working directory named after the
 * equipment. On OK it checks the fields in a fixed order, writes them back to that same file and
 * closes with a true dialog result. Cancel and the close image close it with false and write
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using cynovia;
using Microsoft.Win32;

namespace cynovia
{
    /// <summary>
    /// equip_daltetra_2918ccdsingle_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_2918ccdsingle_configuration : Window
    {
        /// <summary>
        /// Prefix of the settings file name, so loading and saving use the same file for one
        /// equipment name.
        /// </summary>
        string m_equipname = null;
        public equip_daltetra_2918ccdsingle_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }

        /// <summary>
        /// Checks run top to bottom and stop at the first failure, which is shown in
        /// textBlockmessage. The file is written only when every check passes. Ports and the
        /// interval are checked as integers but saved as their trimmed text, not as numbers.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            if (textBoxipleft.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入左沿IP地址";
            }
            else if (!tool.IsIpv4(textBoxipleft.Text.Trim()))
            {
                textBlockmessage.Text = "左沿IP地址格式不正确";
            }
            else if (textBoxportleft.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入左沿端口号";
            }
            else if (!tool.IsInt(textBoxportleft.Text.Trim()))
            {
                textBlockmessage.Text = "左沿端口号应该是数字";
            }
            else if (textBoxipright.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入右沿IP地址";
            }
            else if (!tool.IsIpv4(textBoxipright.Text.Trim()))
            {
                textBlockmessage.Text = "右沿IP地址格式不正确";
            }
            else if (textBoxportright.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入右沿端口号";
            }
            else if (!tool.IsInt(textBoxportright.Text.Trim()))
            {
                textBlockmessage.Text = "右沿端口号应该是数字";
            }
            else if (textBlockmainleft.Text.Trim() == "")
            {
                // The four table paths are set only by the file pickers below, and all four share
                // one message.
                textBlockmessage.Text = "请选择系数表";
            }
            else if (textBlockslaveleft.Text.Trim() == "")
            {
                textBlockmessage.Text = "请选择系数表";
            }
            else if (textBlockmainright.Text.Trim() == "")
            {
                textBlockmessage.Text = "请选择系数表";
            }
            else if (textBlockslaveright.Text.Trim() == "")
            {
                textBlockmessage.Text = "请选择系数表";
            }
            else if (textBoxinterval.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入采样间隔";
            }
            else if (!tool.IsInt(textBoxinterval.Text.Trim()))
            {
                textBlockmessage.Text = "采样间隔应该是数字";
            }
            else
            {
                //生成保存格式
                JObject jsonobject = new JObject();
                // These keys must match the ones Window_Loaded reads. A key it cannot find stops
                // the loading of that field and of every field after it.
                jsonobject.Add("ipleft", textBoxipleft.Text.Trim());
                jsonobject.Add("portleft", textBoxportleft.Text.Trim());
                
                jsonobject.Add("ipright", textBoxipright.Text.Trim());
                jsonobject.Add("portright", textBoxportright.Text.Trim());

                // Table paths are saved exactly as the file dialog produced them, without
                // trimming.
                jsonobject.Add("mainleft", textBlockmainleft.Text);
                jsonobject.Add("slaveleft", textBlockslaveleft.Text);

                jsonobject.Add("mainright", textBlockmainright.Text);
                jsonobject.Add("slaveright", textBlockslaveright.Text);

                jsonobject.Add("interval", textBoxinterval.Text.Trim());

                // An empty correction value is saved as "0.0". Any other text is saved as typed,
                // with no numeric check.
                if (textboxmodify.Text.Trim() == "")
                    jsonobject.Add("modify", "0.0");
                else jsonobject.Add("modify", textboxmodify.Text.Trim());

                //保存设备配置文件
                try
                {
                    // The file is named after the equipment and sits in the working directory. A
                    // write failure shows its reason and keeps the dialog open.
                    using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                    {
                        // The StreamWriter replaces any earlier content of the file. Disposing
                        // this JsonTextWriter also closes the StreamWriter, so the JSON is flushed
                        // before the dialog result is set.
                        using (JsonWriter writer = new JsonTextWriter(sw))
                        {
                            writer.Formatting = Formatting.Indented;
                            jsonobject.WriteTo(writer);
                        }
                    }
                }
                catch (Exception ex)
                {
                    textBlockmessage.Text = ex.Message;
                    return;
                }
                // Setting DialogResult closes the window and makes ShowDialog return true to the
                // caller. This works only when the window was opened with ShowDialog.
                this.DialogResult = true;
            }
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Any failure is swallowed and leaves the controls as designed: a missing file, a top
        /// level that is not a JSON object, or a missing key. A missing key gives null, so its
        /// ToString throws; fields filled before that key keep their loaded values.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject jsonobject = null;
                // Disposing the reader also closes the StreamReader from File.OpenText, so the
                // file is not held open when OK rewrites it.
                using (JsonReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    jsonobject = (JObject)JToken.ReadFrom(reader);
                }

                if (jsonobject != null)
                {
                    textBoxipleft.Text = jsonobject["ipleft"].ToString();
                    textBoxportleft.Text = jsonobject["portleft"].ToString();

                    textBoxipright.Text = jsonobject["ipright"].ToString();
                    textBoxportright.Text = jsonobject["portright"].ToString();

                    textBlockmainleft.Text = jsonobject["mainleft"].ToString();
                    textBlockslaveleft.Text = jsonobject["slaveleft"].ToString();

                    textBlockmainright.Text = jsonobject["mainright"].ToString();
                    textBlockslaveright.Text = jsonobject["slaveright"].ToString();

                    textBoxinterval.Text = jsonobject["interval"].ToString();
                    textboxmodify.Text = jsonobject["modify"].ToString();
                }
            }
            catch
            {

            }
        }
        

        /// <summary>
        /// The four table buttons work the same way. Each starts browsing in the program folder and
        /// puts the chosen full path into its text block. Cancelling the picker keeps the old path.
        /// </summary>
        private void buttonmainleft_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();
            fileDlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The working directory stays where it was, so the settings file is written and read
            // there and not beside the chosen table.
            fileDlg.RestoreDirectory = true;
            // ShowDialog returns a nullable bool, and GetValueOrDefault treats null as cancelled.
            if (fileDlg.ShowDialog().GetValueOrDefault())
            {
                textBlockmainleft.Text = fileDlg.FileName;
            }
        }

        private void buttonslaveleft_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();
            fileDlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            fileDlg.RestoreDirectory = true;
            if (fileDlg.ShowDialog().GetValueOrDefault())
            {
                textBlockslaveleft.Text = fileDlg.FileName;
            }
        }

        private void buttonmainright_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();
            fileDlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            fileDlg.RestoreDirectory = true;
            if (fileDlg.ShowDialog().GetValueOrDefault())
            {
                textBlockmainright.Text = fileDlg.FileName;
            }
        }

        private void buttonslaveright_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDlg = new OpenFileDialog();
            fileDlg.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            fileDlg.RestoreDirectory = true;
            if (fileDlg.ShowDialog().GetValueOrDefault())
            {
                textBlockslaveright.Text = fileDlg.FileName;
            }
        }

        /// <summary>
        /// Lets the user drag the window by pressing on it. DragMove throws
        /// InvalidOperationException when the left button is no longer down, and the empty catch
        /// ignores that.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch { }
        }

        /// <summary>
        /// Same outcome as Cancel: the window closes with a false result and nothing is saved.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
