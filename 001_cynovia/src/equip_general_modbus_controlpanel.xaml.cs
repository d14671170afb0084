/*
 * Window that keeps the equipment object it is given and offers only moving by drag and closing
 * through the close image; no command is sent to the equipment here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_general_modbus_controlpanel.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general_modbus_controlpanel : Window
    {
        private equip_interface m_equip = null;

        public equip_general_modbus_controlpanel(equip_interface equip)
        {
            InitializeComponent();

            m_equip = equip;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is already released, so the exception is
                // ignored.
                DragMove();
            }
            catch
            {

            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
