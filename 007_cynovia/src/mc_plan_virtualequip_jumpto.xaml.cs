/*
 * Dialog asking for the plan item index to jump to: OK closes it only when the trimmed text is
 * non-empty and passes tool.IsInt, and getresult then hands that trimmed text, not a number, to
 * the caller through data_interface.
 */
using System.Windows;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// 虚拟设备"跳转"的参数：要跳转到的方案项序号
    /// </summary>
    public partial class mc_plan_virtualequip_jumpto : Window, data_interface
    {
        public mc_plan_virtualequip_jumpto()
        {
            InitializeComponent();
        }

        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            if (this.textboxindex.Text.Trim() == "")
            {
                this.textblockmessage.Text = "请输入跳转到的序号";
            }
            else if (!tool.IsInt(this.textboxindex.Text.Trim()))
            {
                this.textblockmessage.Text = "跳转到的序号应该是数字";
            }
            else
            {
                this.DialogResult = true;
            }
        }

        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        public string getresult()
        {
            return this.textboxindex.Text.Trim();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; the empty catch keeps such a click from ending the dialog.
                this.DragMove();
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
