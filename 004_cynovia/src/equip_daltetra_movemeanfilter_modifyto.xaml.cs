/*
 * Asks for one numeric setting. OK accepts only text that double.TryParse can read, then closes
 * with true. The caller reads the trimmed text through getresult and converts it itself.
 */
using System.Windows;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// 移动平均滤波阈值、队列数量的设置值
    /// </summary>
    public partial class equip_daltetra_movemeanfilter_modifyto : Window, data_interface
    {
        public equip_daltetra_movemeanfilter_modifyto()
        {
            InitializeComponent();
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            double value;
            if (textBoxmodify.Text.Trim() == "")
            {
                textblockmessage.Text = "请输入要设置的值";
                return;
            }
            // TryParse uses the current culture, so the accepted decimal separator follows the
            // system settings.
            if (!double.TryParse(textBoxmodify.Text.Trim(), out value))
            {
                textblockmessage.Text = "设置的值应该是数字";
                return;
            }
            DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Returns text rather than a number; after a true result it is known to parse as a double.
        /// </summary>
        public string getresult()
        {
            return textBoxmodify.Text.Trim();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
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
