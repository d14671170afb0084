/*
 * A configuration dialog for the TCP device: OK writes a JSON object to the device's
 * "_configuration.json" file and closes with DialogResult true, while Cancel or the close image
 * close it with false. On load the same file is read, and any read or parse error is ignored.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    /// <summary>
    /// equip_general_tcp_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general_tcp_configuration : Window
    {
        private string m_equipname = null;
        public equip_general_tcp_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            JObject configurationobject = new JObject();
            try
            {
                // Overwrites the existing file. A write error shows its reason and keeps the
                // dialog open.
                using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                using (JsonWriter writer = new JsonTextWriter(sw))
                {
                    // Indented output, so the file stays readable when opened by hand.
                    writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                    configurationobject.WriteTo(writer);
                }
            }
            catch (System.Exception ex) { textBlockmessage.Text = ex.Message; return; }
            // Reached only after the write succeeded; setting DialogResult closes a dialog opened
            // with ShowDialog and returns true to the caller.
            DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// A missing or malformed file is swallowed by the catch, so the dialog still opens.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject configurationobject = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    configurationobject = (JObject)JToken.ReadFrom(reader);
                }
                if (configurationobject != null)
                {
                }
            }
            catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer down, so the error is ignored.
            try { this.DragMove(); }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The close image acts like Cancel: nothing is written and the caller gets false.
            DialogResult = false;
        }
    }
}
