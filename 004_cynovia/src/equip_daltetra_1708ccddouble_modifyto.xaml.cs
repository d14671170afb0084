/*
 * Modal dialog that collects one trimmed text value. OK closes it with true only when the text is
 * non-blank, cancel and the close image close it with false, and the caller reads the value
 * through getresult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_daltetra_1708ccddouble_modifyto.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_1708ccddouble_modifyto : Window, data_interface
    {
        public equip_daltetra_1708ccddouble_modifyto()
        {
            InitializeComponent();
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty, so the dialog stays open and shows a prompt.
            if (textBoxmodify.Text.Trim() == "")
            {
                textblockmessage.Text = "请输入要校准到的值";
                return;
            }
            else
            {
                // Setting DialogResult on a window shown with ShowDialog closes it and becomes
                // ShowDialog's return value.
                DialogResult = true;
            }
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public string getresult()
        {
            return textBoxmodify.Text.Trim();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left button is already released; the catch ignores that.
                this.DragMove();
            }
            catch
            {
                return;
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }
    }
}
