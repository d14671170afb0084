/*
 * Edits the servo motor's configuration file. Loading lists COM1–COM80 and preloads any saved com,
 * baud and equipnumber. OK validates and writes all three as JSON strings to
 * <equipname>_configuration.json, then closes with DialogResult true. Cancel or the close image
 * closes with false. The motor reads these keys only when its communication opens, so a change
 * takes effect on the next open.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    /// <summary>
    /// equip_inovance_motor_configuration.xaml 的交互逻辑
    /// </summary>
    public partial class equip_inovance_motor_configuration : Window
    {
        private string m_equipname = null;

        public equip_inovance_motor_configuration(string equipname)
        {
            InitializeComponent();
            m_equipname = equipname;
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order; the first failure shows its message and returns with the
            // dialog still open.
            if (comboboxcom.SelectedIndex == -1)
            {
                textBlockmessage.Text = "请选择串口号"; return;
            }
            if (textboxbaud.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入波特率"; return;
            }
            if (!tool.IsInt(textboxbaud.Text.Trim()))
            {
                textBlockmessage.Text = "波特率应该是数字"; return;
            }
            if (textboxequipnumber.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入设备号"; return;
            }
            if (!tool.IsInt(textboxequipnumber.Text.Trim()))
            {
                textBlockmessage.Text = "设备号应该是数字"; return;
            }
            JObject o = new JObject();
            // The stored text is the displayed item, e.g. "COM3", which is exactly what the motor
            // passes to SerialPort.
            o.Add("com", comboboxcom.SelectedItem.ToString());
            // Values are stored as strings; the motor converts them with int.Parse and byte.Parse
            // when opening.
            o.Add("baud", textboxbaud.Text.Trim());
            o.Add("equipnumber", textboxequipnumber.Text.Trim());
            try
            {
                // Overwrites any existing file. On an I/O error the message is shown and the
                // dialog stays open without setting DialogResult.
                using (StreamWriter file = new StreamWriter(m_equipname + "_configuration.json"))
                using (JsonTextWriter writer = new JsonTextWriter(file))
                {
                    writer.Formatting = Newtonsoft.Json.Formatting.Indented;
                    o.WriteTo(writer);
                }
            }
            catch (System.Exception ex)
            {
                textBlockmessage.Text = ex.Message;
                return;
            }
            // Setting DialogResult closes a dialog shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The list is filled before the file is read so IndexOf can find the saved port. A
            // saved port outside COM1–COM80 gives -1 and leaves nothing selected.
            for (int i = 1; i <= 80; ++i) comboboxcom.Items.Add("COM" + i);
            // A missing file or key is swallowed; fields set before the failure keep their values
            // and the rest stay empty.
            try
            {
                JObject o = null;
                using (JsonTextReader reader = new JsonTextReader(File.OpenText(m_equipname + "_configuration.json")))
                {
                    o = (JObject)JToken.ReadFrom(reader);
                }
                comboboxcom.SelectedIndex = comboboxcom.Items.IndexOf(o["com"].ToString());
                textboxbaud.Text = o["baud"].ToString();
                textboxequipnumber.Text = o["equipnumber"].ToString();
            }
            catch
            {
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button isn't pressed;
                // the exception is ignored.
                DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }
    }
}
