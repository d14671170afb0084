/*
 * Modal dialog that asks for a target position and hands it back to its caller. The OK button
 * closes it only when the trimmed text is non-empty and passes tool.IsInt, after which the caller
 * reads the value through getresult.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_inovance_motor_moveto.xaml 的交互逻辑
    /// </summary>
    public partial class equip_inovance_motor_moveto : Window ,data_interface
    {
        public equip_inovance_motor_moveto()
        {
            InitializeComponent();
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {

            // Whitespace-only input counts as empty; DialogResult stays unset, so the dialog
            // remains open.
            if (textBoxPosition.Text.Trim()=="")
            {
                textblockmessage.Text = "请输入要移动到的位置";
                return;
            }
            if (!tool.IsInt(textBoxPosition.Text.Trim()))
            {
                textblockmessage.Text = "移动到的位置应该是数字";
                return;
            }
            DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Same trimmed text checked in buttonok_Click, so it is meaningful only after a true
        /// result.
        /// </summary>
        public string getresult()
        {
            return textBoxPosition.Text.Trim();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left button is already released, hence the empty catch.
                this.DragMove();
            }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closing via the image acts exactly like cancel.
            DialogResult = false;
        }
    }
}
