/*
 * Control window for one device: pressing the left mouse button anywhere on it drags the window,
 * and clicking the close image closes it. The device passed in is kept in m_equip.
 */
using System.Windows;
using System.Windows.Input;

namespace cynovia
{
    public partial class equip_daltetra_1708ccddouble_controlpanel : Window
    {
        private equip_interface m_equip = null;

        public equip_daltetra_1708ccddouble_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch { }
        }
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
