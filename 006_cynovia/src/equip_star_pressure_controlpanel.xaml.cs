using System.Windows;
using System.Windows.Input;

namespace cynovia
{
    public partial class equip_star_pressure_controlpanel : Window
    {
        equip_interface m_equip = null;
        public equip_star_pressure_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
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
            this.Close();
        }
    }
}
