/*
 * A movable window that keeps the equipment passed to its constructor and closes from its close
 * image.
 */
using System.Windows;
using System.Windows.Input;

namespace cynovia
{
    public partial class equip_general2_commandbymodbus_controlpanel : Window
    {
        private equip_interface m_equip = null;

        public equip_general2_commandbymodbus_controlpanel(equip_interface equip)
        {
            this.InitializeComponent();

            this.m_equip = equip;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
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
            // Close works whether the window was opened modally or not.
            this.Close();
        }
    }
}
