/*
 * Window of buttons that each call one fixed on or off action, with a null parameter, on the
 * device passed in. Return values are ignored, so a click while the port is closed shows nothing
 * here beyond the device's own log line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO.Ports;

namespace cynovia
{
    /// <summary>
    /// equip_talsarix_light_controlpanel.xaml 的交互逻辑
    /// </summary>
    public partial class equip_talsarix_light_controlpanel : Window
    {
        /// <summary>
        /// Typed as the interface, but the action names sent by the buttons are those of the light.
        /// </summary>
        private equip_interface m_equip = null;
        public equip_talsarix_light_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
        }

        private void buttonredopen_Click(object sender, RoutedEventArgs e)
        {
            // Only direct on and off names are sent. The 开一会 actions, which need a seconds
            // parameter, have no button here.
            m_equip.action("红灯开",null);
        }

        private void buttonredclose_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("红灯关", null);
        }

        private void buttongreenopen_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("绿灯开", null);
        }

        private void buttongreenclose_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("绿灯关", null);
        }

        private void buttonyellowopen_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("黄灯开", null);
        }

        private void buttonyellowclose_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("黄灯关", null);
        }


        private void buttonsoundopen_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("声音开", null);
        }

        private void buttonsoundclose_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("声音关", null);
        }

        private void buttonallopen_Click(object sender, RoutedEventArgs e)
        {
            // 全开 and 全关 send one frame covering all outputs and leave any pending 开一会 flags on the
            // device unchanged.
            m_equip.action("全开", null);
        }

        private void buttonallclose_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("全关", null);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Exceptions from DragMove are swallowed, as in the configuration dialog.
                DragMove();
            }
            catch
            {
            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closing the panel does not close the port, and the outputs stay as the buttons left
            // them.
            Close();
        }
    }
}
