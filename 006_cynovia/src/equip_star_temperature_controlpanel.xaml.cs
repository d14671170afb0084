/*
 * A borderless control-panel window that holds the driver passed to it, can be dragged by its
 * body, and closes from its close image.
 */
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cynovia
{
    public partial class equip_star_temperature_controlpanel : Window
    {
        equip_interface m_equip = null;
        public equip_star_temperature_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not held, and that exception is absorbed
            // here.
            try
            {
                this.DragMove();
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
