/*
 * Control panel for a serial-port equipment object. It drives the device only through string
 * commands passed to action and reflects its state through the controlpanelevent callback it
 * subscribes to. Port settings are pushed one by one just before the open command, while hex send,
 * hex receive and CRC flags are pushed at construction and again on each checkbox change. A
 * DispatcherTimer resends the send box text at a user-set interval while auto-send is ticked.
 * Closing the window stops the timer and sends the close command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace cynovia
{
    /// <summary>
    /// equip_general_com_controlpanel.xaml 的交互逻辑
    /// </summary>
    public partial class equip_general_com_controlpanel : Window
    {
        /// <summary>
        /// Receives every command; its events may arrive off the UI thread, which is why the
        /// handler marshals through the Dispatcher.
        /// </summary>
        private equip_interface m_equip = null;
        /// <summary>
        /// Mirrors the device's last reported open state; it changes only on a "statue" event, not
        /// when the open or close command is sent, so the button toggles by what the device
        /// reports.
        /// </summary>
        private bool m_isopen = false;
        /// <summary>
        /// These flags shadow the checkboxes so a command is sent only when a checkbox really
        /// changes; all start false.
        /// </summary>
        private bool m_16send = false;
        private bool m_16receive = false;
        private bool m_crc = false;
        private DispatcherTimer m_timerautosend = null;
        private bool m_auto = false;

        public equip_general_com_controlpanel(equip_interface equip)
        {
            InitializeComponent();

            m_equip = equip;
            // The subscription is never removed here, so the equipment keeps a reference to this
            // window after it closes.
            m_equip.controlpanelevent += new definedelegate.controlpaneldelegate(m_equip_controlpanelevent);

            comboboxport.Items.Clear();
            // Offers COM1 to COM50 and preselects COM1; the chosen text is sent as is as the port
            // name.
            for (int i = 1; i <= 50; i++)
                comboboxport.Items.Add("COM" + i);
            comboboxport.SelectedIndex = 0;

            textboxbaudrate.Text = "9600";

            comboboxparity.Items.Clear();
            comboboxparity.Items.Add("None");
            comboboxparity.Items.Add("Odd");
            comboboxparity.Items.Add("Even");
            comboboxparity.Items.Add("Mark");
            comboboxparity.Items.Add("Space");
            comboboxparity.SelectedIndex = 0;

            comboboxdatabits.Items.Clear();
            comboboxdatabits.Items.Add("6");
            comboboxdatabits.Items.Add("7");
            comboboxdatabits.Items.Add("8");
            comboboxdatabits.SelectedIndex = 2;

            comboboxstopbits.Items.Clear();
            comboboxstopbits.Items.Add("1");
            comboboxstopbits.Items.Add("1.5");
            comboboxstopbits.Items.Add("2");
            comboboxstopbits.SelectedIndex = 0;

            // Sends the initial false flags so the device's hex and CRC modes match the unchecked
            // boxes before any data flows.
            m_equip.action("设置16进制发送", m_16send?"1":"0");
            m_equip.action("设置16进制接收", m_16receive?"1":"0");
            m_equip.action("设置crc校验", m_crc?"1":"0");

            m_timerautosend = new DispatcherTimer();
            int interval = 1000;
            try
            {
                // Any text that is not an integer leaves the interval at 1000 ms; the timer is
                // created stopped and only runs from the auto-send checkbox.
                interval = int.Parse(textboxinterval.Text.Trim());
            }
            catch
            {

            }
            m_timerautosend.Interval = TimeSpan.FromMilliseconds(interval);
            m_timerautosend.Tick += new EventHandler(m_timerautosend_Tick);
            m_timerautosend.Stop();
        }

        void m_timerautosend_Tick(object sender, EventArgs e)
        {
            // Reads the send box on each tick, so edits made while auto-send runs take effect on
            // the next tick.
            m_equip.action("发送数据", textboxsend.Text.Trim());
        }

        void m_equip_controlpanelevent(string key, object something)
        {
            if (key == "statue")
            {
                // The "statue" payload must be a boxed bool; any other type makes this cast throw.
                bool isopen = (bool)something;
                m_isopen = isopen;
                // Invoke runs the update synchronously on the UI thread, so the caller waits until
                // the labels change.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (m_isopen)
                    {
                        textblockstatue.Text = "打开";
                        buttoncomoperation.Content = "关闭串口";
                    }
                    else
                    {
                        textblockstatue.Text = "关闭";
                        buttoncomoperation.Content = "打开串口";
                    }
                }));
            }
            else if (key == "sendcount")
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    textblocksendnum.Text = something.ToString();
                }));
            }
            else if (key == "receivecount")
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    textblockreceivenum.Text = something.ToString();
                }));
            }
            else if (key == "receivedata")
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Received data is appended, never replaced, so the box grows until Clear
                    // Receive empties it.
                    textboxreceive.Text += something.ToString();
                }));
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch
            {

            }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void buttoncomoperation_Click(object sender, RoutedEventArgs e)
        {
            if (!m_isopen)
            {
                // Empty and non-integer baud rates are rejected before any setting is sent, so a
                // refused open leaves the device untouched.
                if (textboxbaudrate.Text.Trim() == "")
                {
                    messforyou mess = new messforyou("请输入波特率");
                    mess.ShowDialog();
                    return;
                }
                if (!tool.IsInt(textboxbaudrate.Text.Trim()))
                {
                    messforyou mess = new messforyou("波特率应该是数字");
                    mess.ShowDialog();
                    return;
                }
                // Port and data bits are sent as their item text, for example "COM3" and "8",
                // while parity and stop bits are sent as indexes: "Even" gives "2" and stop bits
                // "1.5" give "1".
                m_equip.action("设置串口号", comboboxport.SelectedItem.ToString());
                m_equip.action("设置波特率", textboxbaudrate.Text.Trim());
                m_equip.action("设置校验模式", comboboxparity.SelectedIndex.ToString());
                m_equip.action("设置数据位", comboboxdatabits.SelectedItem.ToString());
                m_equip.action("设置停止位", comboboxstopbits.SelectedIndex.ToString());
                // The open command comes last, after every setting has been pushed.
                m_equip.action("打开串口", null);
            }
            else
            {
                m_equip.action("关闭串口", null);
            }
        }

        private void buttonsenddata_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("发送数据", textboxsend.Text.Trim());
        }

        private void buttonclearreceive_Click(object sender, RoutedEventArgs e)
        {
            // Clears the window's box and also tells the device to clear its own receive buffer.
            textboxreceive.Text = "";
            m_equip.action("清空接收", null);
        }

        private void buttonclearsend_Click(object sender, RoutedEventArgs e)
        {
            textboxsend.Text = "";
            m_equip.action("清空发送", null);
        }

        private void checkbox16receive_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; the lifted comparison makes a click that leaves the
            // value unchanged send nothing.
            if (checkbox16receive.IsChecked != m_16receive)
            {
                m_16receive = checkbox16receive.IsChecked.Value;
                m_equip.action("设置16进制接收", m_16receive ? "1" : "0");
            }
        }

        private void checkbox16send_Click(object sender, RoutedEventArgs e)
        {
            if (checkbox16send.IsChecked != m_16send)
            {
                m_16send = checkbox16send.IsChecked.Value;
                m_equip.action("设置16进制发送", m_16send ? "1" : "0");
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closes the port whenever the window closes, even if it was never opened, and stops
            // auto-send with it.
            m_timerautosend.Stop();
            m_equip.action("关闭串口", null);
        }

        private void checkboxcrc_Click(object sender, RoutedEventArgs e)
        {
            if (checkboxcrc.IsChecked != m_crc)
            {
                m_crc = checkboxcrc.IsChecked.Value;
                m_equip.action("设置crc校验", m_crc ? "1" : "0");
            }
        }

        private void checkboxautosend_Click(object sender, RoutedEventArgs e)
        {
            if (checkboxautosend.IsChecked != m_auto)
            {
                m_auto = checkboxautosend.IsChecked.Value;
                if (m_auto)
                {
                    // A non-numeric interval falls back to 1000 ms and a negative one is reset to
                    // 1000; for example "250" gives a 250 ms period.
                    int interval = 1000;
                    try
                    {
                        interval = int.Parse(textboxinterval.Text.Trim());
                        if (interval < 0) interval = 1000;
                    }
                    catch
                    {

                    }
                    // The interval is re-read each time auto-send is ticked on, so a new value
                    // applies only after unticking and ticking again.
                    m_timerautosend.Interval = TimeSpan.FromMilliseconds(interval);
                    m_timerautosend.Start();
                }
                else
                {
                    // Stopping keeps the timer object, so a later tick of the box restarts the
                    // same timer.
                    m_timerautosend.Stop();
                }
            }
        }
    }
}
