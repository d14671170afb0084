/*
 * Control panel window for a driver. It keeps the driver it was opened for, can be dragged with
 * the left mouse button, and closes when its close image is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using cynovia;


namespace cynovia
{
    public partial class equip_daltetra_2918ccdsingle_controlpanel : Window
    {
        private equip_interface m_equip = null;
        public equip_daltetra_2918ccdsingle_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer down, and that error is
                // ignored.
                DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
