/*
 * Shows a live waveform and the working state reported by the equipment object it is given, and
 * sends start, stop and setting commands back through that object's action method. Data arrives
 * through controlpanelevent. A "wave" event redraws the plot from a 10880-byte frame, and a
 * "status" event decodes the mode bits and three setting indices and shows them. The zoom and pan
 * buttons only change fields that the drawing step reads, so their effect appears at the next wave
 * event. Closing the window sends a stop command.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using cynovia;

using Microsoft.Win32;

namespace cynovia
{
    /// <summary>
    /// equip_daltetra_2918ccdwave_controlpanel.xaml 的交互逻辑
    /// </summary>
    public partial class equip_daltetra_2918ccdwave_controlpanel : Window
    {
        equip_interface m_equip = null;

        /// <summary>
        /// Sample count of one frame. Every index into m_frame is checked against this value.
        /// </summary>
        const int m_const_framelength = 10880;
        byte[] m_frame = null;

        /// <summary>
        /// These fields hold the view state. linedistance is the pixel step between bars,
        /// displaynumber the number of bars, datacenter the frame index at the middle of the view,
        /// and divisor the number of samples averaged into one bar. Every zoom step keeps
        /// displaynumber × linedistance at 1024, so the plot keeps its width.
        /// </summary>
        int linewidth = 1;
        int linedistance = 1;
        int displaynumber = 1024;
        int datacenter = 5440;
        int divisor = 10;
        byte[] displaydata = new byte[1024];

        /// <summary>
        /// Last state reported by a status event: four mode flags, each 0 or 1, and three combo box
        /// indices. The mode buttons build their command from these fields.
        /// </summary>
        int m_workmodetransparent = 0;
        int m_workmodeposition = 0;
        int m_workmodefrontback = 0;
        int m_workmodesize = 0;
        int m_threshold = 0;
        int m_starttime = 0;
        int m_strength = 0;

        public equip_daltetra_2918ccdwave_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            
            //设置界面
            for (int i = 1; i <= 32; ++i)
                comboboxchannel.Items.Add(i);
            // Each of the three setting lists has 16 entries, matching the 0–15 indices that
            // status events report and the set buttons send. For example, threshold index 2 shows
            // 68 + 2 × 4 = 76.
            for (int i = 0; i < 16; ++i)
            {
                comboboxlightstrength.Items.Add(250 + i * 50);
                comboboxthreshold.Items.Add(68 + i * 4);
                comboboxlightstarttime.Items.Add(500 + i * 250);
            }
            

            m_equip = equip;

            m_equip.controlpanelevent += new definedelegate.controlpaneldelegate(m_equip_controlpanelevent);
        }

        private void m_equip_controlpanelevent(string key, object something)
        {
            if (key == "wave")
            {//展示图像
                // Only the first frame array is kept. Later wave events redraw from this stored
                // array and do not replace it.
                if (m_frame == null)
                    m_frame = (byte[])something;
                refreshwavedelegate d = new refreshwavedelegate(refreshwave);
                // Invoke runs the redraw on the UI thread and blocks the caller until it finishes,
                // so the event can be raised from any thread.
                this.Dispatcher.Invoke(d);
            }
            else if (key == "status")
            {//展示状态
                byte[] data = (byte[])something;
                // Byte 0 holds the mode flags: 0x08 transparent, 0x04 position, 0x02 front/back
                // and 0x01 size. The mode buttons below send the same bit layout.
                if ((data[0] & 0x08) > 0)
                    m_workmodetransparent = 1;
                else m_workmodetransparent = 0;
                if ((data[0] & 0x04) > 0)
                    m_workmodeposition = 1;
                else m_workmodeposition = 0;
                if ((data[0] & 0x02) > 0)
                    m_workmodefrontback = 1;
                else m_workmodefrontback = 0;
                if ((data[0] & 0x01) > 0)
                    m_workmodesize = 1;
                else m_workmodesize = 0;
                // Bytes 1, 4 and 5 are used directly as combo box indices, not as the displayed
                // values. Bytes 2 and 3 are not read.
                m_threshold = data[1];
                m_starttime = data[4];
                m_strength = data[5];
                refreshcontroldelegate d = new refreshcontroldelegate(refreshcontrol);
                this.Dispatcher.Invoke(d);
            }
        }

        private delegate void refreshwavedelegate();
        private delegate void refreshcontroldelegate();

        /// <summary>
        /// Redraws the whole plot as displaynumber − 1 vertical green bars that rise from y = 512.
        /// Each bar is twice its byte value high, so 255 reaches y = 2.
        /// </summary>
        private void refreshwave()
        {
            canvaswave.Children.Clear();
            for (int i = 0; i < displaynumber - 1; ++i)
            {
                if (divisor == 1)
                {
                    // With one sample per bar, bar i shows frame index i + datacenter −
                    // displaynumber/2, and an index outside the frame draws as zero. With 16 bars
                    // centred on 5440, the bars show indices 5432 to 5446.
                    if (i + datacenter - (displaynumber / 2) >= 0 && i + datacenter - (displaynumber / 2) < m_const_framelength)
                    {
                        displaydata[i] = m_frame[i + datacenter - (displaynumber / 2)];
                    }
                    else
                    {
                        displaydata[i] = 0x00;
                    }
                }
                else
                {
                    int ii = 0;
                    for (int j = 0; j < divisor; ++j)
                    {
                        // Bar i averages divisor samples, starting at datacenter −
                        // (displaynumber/2)·divisor − divisor/2 + divisor·i. With the defaults
                        // (5440, 1024 bars, divisor 10), bar 0 covers 315–324 and bar 1022 covers
                        // 10535–10544. An out-of-range sample resets the sum, so only the in-range
                        // samples after it count, and the sum is still divided by divisor.
                        if (datacenter - (displaynumber / 2) * divisor - divisor / 2 + divisor * i + j >= 0 && datacenter - (displaynumber / 2) * divisor - divisor / 2 + divisor * i + j < m_const_framelength)
                        {
                            ii += m_frame[datacenter - (displaynumber / 2) * divisor - divisor / 2 + divisor * i + j];
                        }
                        else
                        {
                            ii = 0x00;
                        }
                    }
                    displaydata[i] = (byte)(ii / divisor);
                }
                Line l = new Line();
                l.Stroke = Brushes.Green;
                l.X1 = (i + 1) * linedistance;
                l.Y1 = 512;
                l.X2 = (i + 1) * linedistance;
                l.Y2 = 512 - (displaydata[i] << 1);
                l.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                l.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                canvaswave.Children.Add(l);
            }
        }

        private void refreshcontrol()
        {
            if (m_workmodetransparent == 0)
                textblocktransparent.Text = "被测物不透明";
            else textblocktransparent.Text = "被测物透明";

            if (m_workmodeposition == 0)
                textblockposition.Text = "被测物中置";
            else textblockposition.Text = "单边遮挡";

            if (m_workmodefrontback == 0)
                textblockbf.Text = "挡光后遮挡";
            else textblockbf.Text = "透光前遮挡";

            if (m_workmodesize == 0)
                textblocksize.Text = "最大轮廓";
            else textblocksize.Text = "最小轮廓";

            comboboxthreshold.SelectedIndex = m_threshold;
            comboboxlightstarttime.SelectedIndex = m_starttime;
            comboboxlightstrength.SelectedIndex = m_strength;
        }


        private void buttonstart_Click(object sender, RoutedEventArgs e)
        {
            if (comboboxchannel.SelectedIndex == -1)
            {
                messforyou msg = new messforyou("请选择要展示波形的通道");
                msg.Show();
            }
            else m_equip.action("启动", comboboxchannel.SelectedItem.ToString());
        }

        private void buttonstop_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("停止", null);
            canvaswave.Children.Clear();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Every way of closing, the close image included, sends the stop command.
            m_equip.action("停止", null);
        }

        private void buttoncenterleft_Click(object sender, RoutedEventArgs e)
        {
            // Both pan buttons move the centre by (displaynumber/16)·divisor samples, which is 64
            // × 10 = 640 at the defaults. This button raises the index. A step that would leave
            // the range 0 to 10879 is refused.
            if (datacenter + (displaynumber / 16) * divisor < m_const_framelength)
            {
                datacenter += (displaynumber / 16) * divisor;
            }
        }

        private void buttoncenterright_Click(object sender, RoutedEventArgs e)
        {
            if (datacenter - (displaynumber / 16) * divisor >= 0)
            {
                datacenter -= (displaynumber / 16) * divisor;
            }
        }

        private void buttonexpand_Click(object sender, RoutedEventArgs e)
        {
            // Zooms in along a fixed ladder. A divisor of 10 or 16 becomes 8, then halves to 4, 2
            // and 1. After that, each step halves displaynumber and doubles linedistance: 512×2,
            // 256×4 and on down to 16×64. When linewidth reaches 48, no further step is taken.
            if (linedistance == 1 && linewidth == 1 && divisor >= 10)
            {
                divisor = 8;
            }
            else if (linedistance == 1 && linewidth == 1 && divisor > 1)
            {
                divisor /= 2;
            }
            else if (linedistance == 1 && linewidth == 1)
            {
                linewidth = 1;
                linedistance = 2;
                displaynumber /= 2;
            }
            else if (linewidth == 1)
            {
                linewidth = 3;
                linedistance *= 2;
                displaynumber /= 2;
            }
            else if (linewidth <= 24)
            {
                linewidth *= 2;
                linedistance *= 2;
                displaynumber /= 2;
            }
            
        }

        private void buttonshrink_Click(object sender, RoutedEventArgs e)
        {
            // Steps back down the expand ladder one rung at a time. Once each bar shows one
            // sample, divisor doubles 1 → 2 → 4 → 8 → 16, and 10 jumps straight to 16. At 16, the
            // 1024 bars span 16384 samples, more than a frame, so both edges draw as zero.
            if (linewidth > 3)
            {
                linewidth /= 2;
                linedistance /= 2;
                displaynumber *= 2;
            }
            else if (linewidth == 3)
            {
                linewidth = 1;
                linedistance /= 2;
                displaynumber *= 2;
            }
            else if (linedistance == 2)
            {
                linedistance = 1;
                displaynumber *= 2;
            }
            else if (linedistance == 1 && divisor < 10)
            {
                divisor *= 2;
            }
            else if (linedistance == 1 && divisor == 10)
            {
                divisor = 16;
            }
        }

        private void buttonfull_Click(object sender, RoutedEventArgs e)
        {
            // Restores the starting view: 1024 bars of 10 averaged samples each, centred on sample
            // 5440, the middle of the frame.
            linewidth = 1;
            linedistance = 1;
            displaynumber = 1024;
            divisor = 10;
            datacenter = 5440;
        }

        /// <summary>
        /// The three set buttons each send the selected index as text, not the value shown. This is
        /// the same 0–15 scale that the status bytes use.
        /// </summary>
        private void buttonlightstarttime_Click(object sender, RoutedEventArgs e)
        {
            if (comboboxlightstarttime.SelectedIndex == -1)
            {
                messforyou msg = new messforyou("请选择要设置的发光起始时间");
                msg.Show();
            }
            else m_equip.action("设置发光起始时间", comboboxlightstarttime.SelectedIndex.ToString());
        }

        private void buttonthreshold_Click(object sender, RoutedEventArgs e)
        {
            if (comboboxthreshold.SelectedIndex == -1)
            {
                messforyou msg = new messforyou("请选择要设置的门限电平");
                msg.Show();
            }
            else m_equip.action("设置门限电平", comboboxthreshold.SelectedIndex.ToString());
        }

        private void buttonlightstrength_Click(object sender, RoutedEventArgs e)
        {
            if (comboboxlightstrength.SelectedIndex == -1)
            {
                messforyou msg = new messforyou("请选择要设置的光强值");
                msg.Show();
            }
            else m_equip.action("设置光强", comboboxlightstrength.SelectedIndex.ToString());
        }

        /// <summary>
        /// Each mode button sends a whole mode byte: its own bit forced on or off and the other
        /// three bits copied from the last status event. With position and size set, this button
        /// sends 0x04 + 0x01 = 5. The mode labels change only when a new status event arrives.
        /// </summary>
        private void buttonnottransparent_Click(object sender, RoutedEventArgs e)
        {
            int data = 0x00;
            if (m_workmodeposition == 1)
                data += 0x04;
            if (m_workmodefrontback == 1)
                data += 0x02;
            if (m_workmodesize == 1)
                data += 0x01;
            m_equip.action("设置工作模式", data.ToString());
        }

        private void buttontransparent_Click(object sender, RoutedEventArgs e)
        {
            int data = 0x08;
            if (m_workmodeposition == 1)
                data += 0x04;
            if (m_workmodefrontback == 1)
                data += 0x02;
            if (m_workmodesize == 1)
                data += 0x01;
            m_equip.action("设置工作模式", data.ToString());
        }

        private void buttonmiddle_Click(object sender, RoutedEventArgs e)
        {
            int data = 0x00;
            if (m_workmodetransparent == 1)
                data += 0x08;
            if (m_workmodefrontback == 1)
                data += 0x02;
            if (m_workmodesize == 1)
                data += 0x01;
            m_equip.action("设置工作模式", data.ToString());
        }

        private void buttonedge_Click(object sender, RoutedEventArgs e)
        {
            int data = 0x04;
            if (m_workmodetransparent == 1)
                data += 0x08;
            if (m_workmodefrontback == 1)
                data += 0x02;
            if (m_workmodesize == 1)
                data += 0x01;
            m_equip.action("设置工作模式", data.ToString());
        }

        private void buttonback_Click(object sender, RoutedEventArgs e)
        {
            int data = 0x00;
            if (m_workmodetransparent == 1)
                data += 0x08;
            if (m_workmodeposition == 1)
                data += 0x04;
            if (m_workmodesize == 1)
                data += 0x01;
            m_equip.action("设置工作模式", data.ToString());
        }

        private void buttonfront_Click(object sender, RoutedEventArgs e)
        {
            int data = 0x02;
            if (m_workmodetransparent == 1)
                data += 0x08;
            if (m_workmodeposition == 1)
                data += 0x04;
            if (m_workmodesize == 1)
                data += 0x01;
            m_equip.action("设置工作模式", data.ToString());
        }

        private void buttonbig_Click(object sender, RoutedEventArgs e)
        {
            int data = 0x00;
            if (m_workmodetransparent == 1)
                data += 0x08;
            if (m_workmodeposition == 1)
                data += 0x04;
            if (m_workmodefrontback == 1)
                data += 0x02;
            m_equip.action("设置工作模式", data.ToString());
        }

        private void buttonsmall_Click(object sender, RoutedEventArgs e)
        {
            int data = 0x01;
            if (m_workmodetransparent == 1)
                data += 0x08;
            if (m_workmodeposition == 1)
                data += 0x04;
            if (m_workmodefrontback == 1)
                data += 0x02;
            m_equip.action("设置工作模式", data.ToString());
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch { }
        }

        /// <summary>
        /// Close raises Window_Closing, which sends the stop command.
        /// </summary>
        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
