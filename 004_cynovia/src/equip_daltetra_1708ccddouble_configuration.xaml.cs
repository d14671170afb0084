/*
 * A modal settings dialog for one piece of equipment keeps an IP address, a port, two chosen table
 * file paths, a gauge value and a correction value in a JSON file named after the equipment. When
 * the window loads it fills the form from that file, and OK writes the form back once validation
 * passes. The constructor stores the equipment name, and both the loader and the saver build the
 * same relative file name from it. The two file-picker buttons only fill the path fields: nothing
 * reaches disk until OK succeeds, and cancel or the close image discard all edits.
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
using Microsoft.Win32;
namespace cynovia
{
    /// <summary>
    /// equip_daltetra_1708ccddouble_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_1708ccddouble_configuration : Window
    {
        /// <summary>
        /// The name is kept because Window_Loaded and buttonok_Click both derive the settings file
        /// from it; for "A" that is "A_configuration.json" in the current working directory.
        /// </summary>
        public equip_daltetra_1708ccddouble_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }
        /// <summary>
        /// Stays null until the constructor runs; concatenating a null name would give just
        /// "_configuration.json".
        /// </summary>
        private string m_equipname = null;
        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, showing one message and
        /// leaving the window open; with both IP and port blank, only the IP prompt appears. Only
        /// when every check passes are the values saved and the dialog closed.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            if (textboxip.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入IP地址";
            }
            else if (!tool.IsIpv4(textboxip.Text.Trim()))
            {
                textBlockmessage.Text = "IP地址格式不正确";
            }
            else if (textboxport.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入端口号";
            }
            else if (!tool.IsInt(textboxport.Text.Trim()))
            {
                textBlockmessage.Text = "端口号应该是数字";
            }
            else if (textBlockfront.Text.Trim() == "")
            {
                textBlockmessage.Text = "请选择系数表";
            }
            else if (textBlockend.Text.Trim() == "")
            {
                textBlockmessage.Text = "请选择系数表";
            }
            else if (textBoxgauge.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入针规值";
            }
            else
            {
                // These keys must match the ones Window_Loaded reads, or loading stops at the
                // first key it cannot find.
                JObject jtarefer = new JObject();
                jtarefer.Add("ip", textboxip.Text.Trim());
                jtarefer.Add("port", textboxport.Text.Trim());
                // The paths are stored exactly as shown, without trimming, unlike the typed
                // fields.
                jtarefer.Add("front", textBlockfront.Text);
                jtarefer.Add("end", textBlockend.Text);
                jtarefer.Add("gauge", textBoxgauge.Text.Trim());
                // A blank correction is saved as the text "0.0" rather than rejected, so the
                // loader always finds the key.
                if (textboxmodify.Text.Trim() == "")
                    jtarefer.Add("modify", "0.0");
                else
                    jtarefer.Add("modify", textboxmodify.Text.Trim());
                try
                {
                    // StreamWriter creates or overwrites the file, so each save replaces the whole
                    // previous content.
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
                // On a window opened with ShowDialog, setting DialogResult closes it and makes
                // ShowDialog return true to the caller.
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
                    // Keys are read in order; an absent key gives null and its ToString throws, so
                    // fields filled before it keep the loaded values and the rest stay unchanged.
                    textboxip.Text = jtarefer["ip"].ToString();
                    textboxport.Text = jtarefer["port"].ToString();
                    textBlockfront.Text = jtarefer["front"].ToString();
                    textBlockend.Text = jtarefer["end"].ToString();
                    textBoxgauge.Text = jtarefer["gauge"].ToString();
                    textboxmodify.Text = jtarefer["modify"].ToString();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only puts the chosen path in the front field; the file is not opened here, and
        /// cancelling the picker keeps the previous path.
        /// </summary>
        private void buttonfront_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The working directory stays where it was, so the settings file is written and read
            // there and not beside the chosen table.
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog()==true)
            {
                textBlockfront.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Works the same way as buttonfront_Click, but fills the end table field.
        /// </summary>
        private void buttonend_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog() == true)
            {
                textBlockend.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Lets the user drag the window by its body; DragMove throws when the left button is not
        /// pressed, and that exception is ignored.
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
        /// The close image acts like cancel: it closes the dialog with a false result and saves
        /// nothing.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }
    }
}
