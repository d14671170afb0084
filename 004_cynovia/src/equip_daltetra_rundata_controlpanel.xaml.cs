/*
 * Base window for four run-data panels. Each subclass passes whether the interval panel is shown
 * and up to two wave descriptors. The constructor subscribes to the device's controlpanelevent and
 * then requests a wave handle for each wave. show routes each event key either to a text field, to
 * the data list, or to the stored frame and redraw of a wave. Closing the window unsubscribes.
 * Buttons and channel combo boxes send device actions back through action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace cynovia
{
    /// <summary>
    /// 跑数设备的控制面板：动作按钮，启动时的间距或针规和步长，实时边沿，电机到位，
    /// 每步的边沿记录（可保存），2918设备还显示波形。设备从自己的线程发事件，故经Dispatcher.Invoke显示。
    /// </summary>
    public partial class equip_daltetra_rundata_controlpanel : Window
    {
        equip_interface m_equip = null;
        /// <summary>
        /// 每个波形：请求句柄动作、句柄键、刷新键、切换通道动作
        /// </summary>
        string[][] m_waves;
        /// <summary>
        /// One slot per wave, at the same index as m_waves, so at most two waves can be shown
        /// (canvaswave0 and canvaswave1).
        /// </summary>
        byte[][] m_frames = new byte[2][];

        protected equip_daltetra_rundata_controlpanel(equip_interface equip, bool single, params string[][] waves)
        {
            InitializeComponent();
            m_equip = equip;
            m_waves = waves;
            // Only subclasses passing single = true (the two "single" panels) keep the interval
            // input.
            if (!single) panelinterval.Visibility = Visibility.Collapsed;
            if (waves.Length > 0) panelwave.Visibility = Visibility.Visible;
            if (waves.Length < 2) panelwave1.Visibility = Visibility.Collapsed;
            // Channels 1–32 are stored as ints, so SelectedItem.ToString() later sends text such
            // as "5".
            for (int i = 1; i <= 32; ++i)
            {
                comboboxchannel0.Items.Add(i);
                comboboxchannel1.Items.Add(i);
            }
            // Subscribing before the handle requests means any event the device raises during them
            // reaches show.
            m_equip.controlpanelevent += m_equip_controlpanelevent;
            foreach (string[] wave in m_waves) m_equip.action(wave[0], null);
        }

        private void m_equip_controlpanelevent(string key, object something)
        {
            // Invoke is synchronous, so the device thread waits until the UI has applied the
            // update.
            Dispatcher.Invoke(new Action(() => show(key, something)));
        }

        private void show(string key, object something)
        {
            if (key == "interval") textblockparameter.Text = "间距:" + something;
            else if (key == "gauge") textblockparameter.Text = "针规:" + something;
            else if (key == "step") textblockstep.Text = "步长:" + something;
            else if (key == "motorarrived") textblockmotor.Text = "电机到位 " + DateTime.Now.ToString("HH:mm:ss");
            else if (key == "ccdrealdata")
            {
                // Expects keys 1 and 2 for the two edges; a missing key throws
                // KeyNotFoundException.
                Dictionary<int, int> edges = (Dictionary<int, int>)something;
                textblockrealdata.Text = "实时:" + edges[1] + "  " + edges[2];
            }
            else if (key == "ccdready")
            {
                Dictionary<string, object> record = (Dictionary<string, object>)something;
                // The row is tab-separated and numbered by position, e.g. "3\t120\t245" for the
                // third record.
                string row = (listboxdata.Items.Count + 1) + "\t" + record["edge1"] + "\t" + record["edge2"];
                listboxdata.Items.Add(row);
                listboxdata.ScrollIntoView(row);
            }
            else
            {
                // Any other key is matched against the wave descriptors: a handle key stores the
                // frame, and a refresh key redraws only once a frame has been stored.
                for (int i = 0; i < m_waves.Length; i++)
                {
                    if (key == m_waves[i][1]) m_frames[i] = (byte[])something;
                    else if (key == m_waves[i][2] && m_frames[i] != null) refreshwave(i == 0 ? canvaswave0 : canvaswave1, m_frames[i]);
                }
            }
        }

        /// <summary>
        /// 每列为相邻采样的平均值，高度从画布底边起算
        /// </summary>
        private void refreshwave(Canvas canvas, byte[] frame)
        {
            canvas.Children.Clear();
            // Samples per pixel column by integer division. For example, 2048 bytes on a 512-wide
            // canvas give 4 per column, and any remainder at the end isn't drawn.
            int divisor = frame.Length / (int)canvas.Width;
            for (int i = 0; i < (int)canvas.Width; ++i)
            {
                int sum = 0;
                for (int j = 0; j < divisor; ++j) sum += frame[i * divisor + j];
                Line l = new Line();
                l.Stroke = Brushes.Green;
                l.X1 = i;
                l.Y1 = canvas.Height;
                l.X2 = i;
                // Heights are in byte units from the bottom edge; samples 10, 20, 30 and 40
                // average to 25, giving a 25-pixel line.
                l.Y2 = canvas.Height - sum / divisor;
                canvas.Children.Add(l);
            }
        }

        private void buttonaction_Click(object sender, RoutedEventArgs e)
        {
            // Each action button's caption is the exact action name sent to the device.
            m_equip.action(((Button)sender).Content.ToString(), null);
        }

        private void buttoninterval_Click(object sender, RoutedEventArgs e)
        {
            double interval;
            // The text is only checked for parsing; the trimmed text itself, not the parsed
            // double, is passed to "设置间距".
            if (!double.TryParse(textboxinterval.Text.Trim(), out interval))
            {
                textBlockmessage.Text = "间距应该是数字";
                return;
            }
            textBlockmessage.Text = "";
            m_equip.action("设置间距", textboxinterval.Text.Trim());
        }

        private void comboboxchannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = sender == comboboxchannel0 ? 0 : 1;
            // Combo boxes for waves that don't exist are ignored, since those panels are hidden.
            if (index < m_waves.Length) m_equip.action(m_waves[index][3], ((ComboBox)sender).SelectedItem.ToString());
        }

        private void buttonsave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "文本文件|*.txt";
            // Writes one line per record, keeping the tabs, and only when the user confirms a file
            // name.
            if (dialog.ShowDialog() == true)
                File.WriteAllLines(dialog.FileName, listboxdata.Items.Cast<object>().Select(i => i.ToString()));
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Without this the device would keep invoking show on a closed window.
            m_equip.controlpanelevent -= m_equip_controlpanelevent;
        }
    }

    /// <summary>
    /// Single-type 1708 panel: shows the interval input and has no waves.
    /// </summary>
    public class equip_daltetra_1708singlerundata_controlpanel : equip_daltetra_rundata_controlpanel
    {
        public equip_daltetra_1708singlerundata_controlpanel(equip_interface equip) : base(equip, true) { }
    }

    /// <summary>
    /// Double-type 1708 panel: hides the interval input and has no waves.
    /// </summary>
    public class equip_daltetra_1708doublerundata_controlpanel : equip_daltetra_rundata_controlpanel
    {
        public equip_daltetra_1708doublerundata_controlpanel(equip_interface equip) : base(equip, false) { }
    }

    public class equip_daltetra_2918singlerundata_controlpanel : equip_daltetra_rundata_controlpanel
    {
        /// <summary>
        /// Two waves for the left and right edges, each with its own handle request, keys and
        /// channel switch action.
        /// </summary>
        public equip_daltetra_2918singlerundata_controlpanel(equip_interface equip) : base(equip, true,
            new[] { "请求左沿波形句柄", "wavehandle1", "wavechange1", "切换左沿波形通道" },
            new[] { "请求右沿波形句柄", "wavehandle2", "wavechange2", "切换右沿波形通道" }) { }
    }

    public class equip_daltetra_2918doublerundata_controlpanel : equip_daltetra_rundata_controlpanel
    {
        /// <summary>
        /// One wave, so the second wave panel is collapsed.
        /// </summary>
        public equip_daltetra_2918doublerundata_controlpanel(equip_interface equip) : base(equip, false,
            new[] { "请求波形句柄", "wavehandle", "wavechange", "切换波形通道" }) { }
    }
}
