/*
 * Keeps the device it was opened for, lets the user drag the window by holding the left mouse
 * button, and closes it when the close image is clicked.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace cynovia
{
    public partial class equip_general2_analysebyprotocol_controlpanel : Window
    {
        private equip_interface m_equip = null;

        public equip_general2_analysebyprotocol_controlpanel(equip_interface equip)
        {
            InitializeComponent();

            m_equip = equip;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer pressed, and that exception is
                // dropped here.
                this.DragMove();
            }
            catch
            {}
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

    }
}
