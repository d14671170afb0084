/*
 * Shows a draggable window with a close image, holding the device passed in; mouse handlers move
 * or close the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    /// <summary>
    /// equip_general_protocol_controlpanel.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general_protocol_controlpanel : Window
    {
        private equip_interface m_equip = null;
        public equip_general_protocol_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer down, so the error is ignored and
            // the press does nothing.
            try { this.DragMove(); }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
