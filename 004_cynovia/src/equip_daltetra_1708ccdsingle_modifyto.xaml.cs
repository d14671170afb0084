/*
 * Modal dialog that asks for the value to calibrate to. OK closes it with a true result only when
 * the trimmed text is non-empty, and otherwise shows a prompt. Cancel and the close image close it
 * with false, and the caller then reads the entered value through getresult.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_daltetra_1708ccdsingle_modifyto.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_1708ccdsingle_modifyto : Window, data_interface
    {
        public equip_daltetra_1708ccdsingle_modifyto()
        {
            InitializeComponent();
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty, so the dialog stays open.
            if (this.textBoxmodify.Text.Trim() == "")
            {
                this.textblockmessage.Text = "请输入要校准到的值";
            }
            else
                this.DialogResult = true;
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// 获取要校准到的值
        /// </summary>
        public string getresult()
        {
            // Trimmed the same way as the OK check, so a true result always pairs with a non-empty
            // value.
            return this.textBoxmodify.Text.Trim();
        }

        /// <summary>
        /// 鼠标左键移动窗体
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer pressed, so any failure is ignored
            // rather than crashing the dialog.
            try
            {
                this.DragMove();
            }
            catch
            { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
