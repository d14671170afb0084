/*
 * A control-panel window for a device: it keeps the device interface it was built with, follows
 * the mouse when the left button is pressed on it, and closes when the close image is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_daltetra_2918ccddouble_controlpanel.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_2918ccddouble_controlpanel : Window
    {
        //定义设备接口实例
        private equip_interface m_equip = null;

        public equip_daltetra_2918ccddouble_controlpanel(equip_interface equip)
        {
            InitializeComponent();

            m_equip = equip;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left button is no longer pressed by the time it runs, so
                // any exception is swallowed and the click is ignored.
                this.DragMove();
            }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
