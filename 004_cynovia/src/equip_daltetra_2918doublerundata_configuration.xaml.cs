/*
 * A modal settings dialog holds three IP address and port pairs, labelled for motor control, wave
 * display and double-edge data reading, plus a gauge value and a motor step, for one piece of
 * equipment. When the window opens it loads these eight values from a JSON file named after the
 * equipment. OK validates every field in a fixed order, then rewrites that file and closes with a
 * true result. The loader and the saver share the key names and the file name derived from the
 * constructor argument, so changing either side alone breaks the round trip. Cancel and the close
 * image close without saving.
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
    /// equip_daltetra_2918doublerundata_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_2918doublerundata_configuration : Window
    {
        /// <summary>
        /// The name is kept because both the loader and the saver build "name_configuration.json"
        /// from it, relative to the current working directory.
        /// </summary>
        public equip_daltetra_2918doublerundata_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }
        private string m_equipname = null;

        /// <summary>
        /// Validation walks the three endpoint pairs in order, each through four checks: blank IP,
        /// IP format, blank port and port digits. The gauge and then the step come last. It stops
        /// at the first failure with one message, so a bad wave IP is reported even when the data
        /// port is also blank, and the window stays open.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            if (textboxmotorip.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入电机控制IP地址";
            }
            else if (!tool.IsIpv4(textboxmotorip.Text.Trim()))
            {
                textBlockmessage.Text = "电机控制IP地址不合法";
            }
            else if (textboxmotorport.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入电机控制端口号";
            }
            else if (!tool.IsInt(textboxmotorport.Text.Trim()))
            {
                textBlockmessage.Text = "电机控制端口号应该是数字";
            }
            else if (textboxwaveip.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入波形显示IP地址";
            }
            else if (!tool.IsIpv4(textboxwaveip.Text.Trim()))
            {
                textBlockmessage.Text = "波形显示IP地址不合法";
            }
            else if (textboxwaveport.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入波形显示端口号";
            }
            else if (!tool.IsInt(textboxwaveport.Text.Trim()))
            {
                textBlockmessage.Text = "波形显示端口号应该是数字";
            }
            else if (textboxdoubledataip.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入双沿读数据IP地址";
            }
            else if (!tool.IsIpv4(textboxdoubledataip.Text.Trim()))
            {
                textBlockmessage.Text = "双沿读数据IP地址不合法";
            }
            else if (textboxdoubledataport.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入双沿读数据端口号";
            }
            else if (!tool.IsInt(textboxdoubledataport.Text.Trim()))
            {
                textBlockmessage.Text = "双沿读数据端口号应该是数字";
            }
            else if (textboxgauge.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入双沿跑数针规值";
            }
            else if (!tool.IsInt(textboxgauge.Text.Trim()))
            {
                textBlockmessage.Text = "双沿跑数针规值应该是数字";
            }
            else if (textboxstep.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入跑数电机步长";
            }
            else
            {
                // All eight values are stored trimmed and as strings; each key must match the one
                // read in Window_Loaded, or loading stops at that field.
                JObject jtarefer = new JObject();
                jtarefer.Add("motorip", textboxmotorip.Text.Trim());
                jtarefer.Add("motorport", textboxmotorport.Text.Trim());
                jtarefer.Add("waveip", textboxwaveip.Text.Trim());
                jtarefer.Add("waveport", textboxwaveport.Text.Trim());
                jtarefer.Add("doubledataip", textboxdoubledataip.Text.Trim());
                jtarefer.Add("doubledataport", textboxdoubledataport.Text.Trim());
                jtarefer.Add("gauge", textboxgauge.Text.Trim());
                jtarefer.Add("step", textboxstep.Text.Trim());
                try
                {
                    // StreamWriter creates or overwrites the file, so the saved content is exactly
                    // these eight keys.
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

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// A missing or unparsable file, or a root that is not a JSON object, throws here and is
        /// swallowed, so the fields keep their current values.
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
                    // Keys are read in this order; an absent key yields null and its ToString
                    // throws, so the earlier fields stay filled and the later ones stay unchanged.
                    textboxmotorip.Text = jtarefer["motorip"].ToString();
                    textboxmotorport.Text = jtarefer["motorport"].ToString();
                    textboxwaveip.Text = jtarefer["waveip"].ToString();
                    textboxwaveport.Text = jtarefer["waveport"].ToString();
                    textboxdoubledataip.Text = jtarefer["doubledataip"].ToString();
                    textboxdoubledataport.Text = jtarefer["doubledataport"].ToString();
                    textboxgauge.Text = jtarefer["gauge"].ToString();
                    textboxstep.Text = jtarefer["step"].ToString();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// DragMove moves the window while the left button is held and throws otherwise; that
        /// exception is ignored.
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
        /// The close image behaves like cancel, giving a false result and discarding edits.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }
    }
}
