/*
 * Control window for a moving-mean filter device. Each slider move shows the new value and passes
 * it straight to the device, as a threshold or a queue length action. Dragging anywhere moves the
 * window.
 */
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cynovia
{
    public partial class equip_daltetra_movemeanfilter_controlpanel : Window
    {
        private equip_interface m_equip = null;
       
        public equip_daltetra_movemeanfilter_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
        }

        private void sliderthreshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While InitializeComponent runs, m_equip is not yet set, and the null text block
            // returns early then.
            if (textblockthreshold == null) return;
            textblockthreshold.Text = e.NewValue.ToString("f3");
            // The threshold is shown and sent with three decimals.
            m_equip.action("移动平均滤波阈值设置", e.NewValue.ToString("f3"));
        }
        private void sliderqueuenumber_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (textblockqueuenumber == null) return;
            textblockqueuenumber.Text = e.NewValue.ToString();
            // The slider snaps to whole steps from 1 to 1024, the range the configuration window
            // allows, so the driver receives a whole count.
            m_equip.action("移动平均滤波队列数量设置", e.NewValue.ToString());
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not down; the empty catch ignores that.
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
