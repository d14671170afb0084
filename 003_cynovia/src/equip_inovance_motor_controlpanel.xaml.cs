/*
 * Drives a motor through the equipment object passed in. A typed destination is checked and then
 * sent as a move action. Holding the left or right button sends a move to fixed position 0 or
 * 5000, and releasing it sends the disable action. The borderless-style window drags by its
 * background and closes through an image.
 */
using cynovia;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_inovance_motor_controlpanel.xaml 的交互逻辑
    /// </summary>
    public partial class equip_inovance_motor_controlpanel : Window
    {
        equip_interface m_equip = null;
        /// <summary>
        /// 导入设备构造方法   
        /// </summary>
        /// <param name="equip">导入的设备</param>
        public equip_inovance_motor_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
        }

        private void buttongo_Click(object sender, RoutedEventArgs e)
        {
            //目的地
            if (textboxdestination.Text.Trim() == "")
            {
                textBlockmessage.Text = "请输入电机移动的目的地";
                return;
            }
            // Both checks run before any action call, so empty or non-integer input only sets the
            // message text.
            if (tool.IsInt(textboxdestination.Text.Trim()) == false)
            {
                textBlockmessage.Text = "电机移动的目的地应该是数字";
                return;
            }

            m_equip.action("移动到", textboxdestination.Text.Trim());
        }

        private void buttonleft_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Together with the mouse-up handler below, the motor moves only while the button
            // stays pressed.
            m_equip.action("移动到", "0");
        }

        private void buttonleft_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_equip.action("解除使能", null);
        }

        private void buttonright_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same press-and-hold pattern, targeting position 5000.
            m_equip.action("移动到", "5000");
        }

        private void buttonright_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            m_equip.action("解除使能", null);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer down, so that exception is
                // swallowed.
                this.DragMove();
            }
            catch
            {
                //消除异常
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close(); //关闭窗体
        }
    }
}
