/*
 * Dialog that keeps the settings of one piece of equipment in a JSON file whose name is the
 * equipment name plus "_configuration.json", relative to the current directory. On load the file
 * is read and parsed as a JSON object. OK rewrites the file with indented formatting and closes
 * with a true dialog result. Cancel and the close image close with false. The window can be moved
 * by dragging its body.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq; 

namespace cynovia
{
    /// <summary>
    /// equip_general_com_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general_com_configuration : Window
    {
        /// <summary>
        /// Prefix of the settings file name: "A" gives "A_configuration.json", so two windows for
        /// the same name share one file.
        /// </summary>
        private string m_equipname = null;

        public equip_general_com_configuration(string equipname)
        {
            InitializeComponent();

            m_equipname = equipname;
        }

        /// <summary>
        /// The object written is always empty, so OK overwrites the file with "{}". A write failure
        /// shows its reason and keeps the dialog open.
        /// </summary>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            JObject jsonobj = new JObject();

            try
            {
                // StreamWriter creates the file if it is absent and otherwise truncates it, so OK
                // always replaces the whole previous content.
                using (StreamWriter sw = new StreamWriter(m_equipname + "_configuration.json"))
                {
                    using (JsonTextWriter writer = new JsonTextWriter(sw))
                    {
                        writer.Formatting = Formatting.Indented;
                        jsonobj.WriteTo(writer);
                    }
                }
            }
            catch (System.Exception ex)
            {
                textBlockmessage.Text = ex.Message;
                return;
            }
            // Setting DialogResult closes the modal dialog and hands true back to the ShowDialog
            // caller; it is reached only after the write succeeded.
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
                JObject json = null;
                using (JsonReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    // The cast requires the file's root to be an object; a missing file, bad JSON
                    // or a root array throws and is swallowed below, so the dialog still opens.
                    json = (JObject)JObject.ReadFrom(reader);
                }

                if (json != null)
                {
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
                // DragMove throws when the left button is no longer down, so the exception is
                // ignored instead of crashing the window.
                DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
