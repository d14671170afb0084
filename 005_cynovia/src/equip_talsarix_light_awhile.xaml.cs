/*
 * A modal dialog that asks for a time interval. OK keeps the dialog open and shows a message until
 * the trimmed text passes tool.IsInt, then sets DialogResult true. Cancel and the close image set
 * it false. The caller reads the trimmed text through getresult once the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_talsarix_light_awhile.xaml 的交互逻辑
    /// </summary>
    public partial class equip_talsarix_light_awhile : Window, data_interface
    {
        public equip_talsarix_light_awhile()
        {
            InitializeComponent();
        }
        /// <summary>
        /// 确定按钮事件
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private void buttonok_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input counts as empty because the text is trimmed first.
            if(this.textboxinterval.Text.Trim()=="")
            {
                this.textblockmessage.Text = "请输入时间间隔";
            }
            else if(!tool.IsInt(this.textboxinterval.Text.Trim()))
            {
                this.textblockmessage.Text = "时间间隔应该是数字";
            }
            else
            {
                // This closes a window shown with ShowDialog and returns true to the caller.
                this.DialogResult = true;
            }
        }
        /// <summary>
        /// 取消按钮事件
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private void buttoncancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
        /// <summary>
        /// 获取结果
        /// </summary>
        /// <returns>获取结果</returns>
        public string getresult()
        {
            // The text has been checked only when OK succeeded.
            return this.textboxinterval.Text.Trim();
        }
        /// <summary>
        /// 标题栏鼠标左键按下
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left button is still pressed, so the exception is
                // ignored.
                this.DragMove();
            }
            catch
            {

            }           
        }
        /// <summary>
        /// 关闭按钮鼠标左键按下事件
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">参数</param>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
