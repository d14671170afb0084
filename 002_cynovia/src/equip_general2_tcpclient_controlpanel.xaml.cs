/*
 * Keeps the equipment object given by its creator in m_equip, which no method here uses. The
 * window can be dragged with the left mouse button and closed through the close image, and its
 * Closing handler does nothing.
 */
using System.Windows;


using Newtonsoft.Json.Linq;


namespace cynovia
{
    /// <summary>
    /// equip_general2_tcpclient_controlpanel.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general2_tcpclient_controlpanel : Window
    {
        private equip_interface m_equip = null;
        public equip_general2_tcpclient_controlpanel(equip_interface equip)
        {
            this.InitializeComponent(); 

            this.m_equip = equip; 
        }
               
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Close works whether or not the window was shown with ShowDialog.
            this.Close(); 
        }

        /// <summary>
        /// The handler leaves e.Cancel unset, so closing goes ahead.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
    }
}
