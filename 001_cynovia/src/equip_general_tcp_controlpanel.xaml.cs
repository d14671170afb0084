/*
 * A window that drives a generic TCP device only through named actions on equip_interface and
 * shows what the device reports back. Buttons and checkboxes send action names with string
 * parameters, using 1 or 0 for the switches. A DispatcherTimer resends the send box's text while
 * auto-send is checked. The device answers through controlpanelevent with the keys statue,
 * sendcount, receivecount and receivedata, and the window updates its labels on the UI thread.
 * Whether the device is open is known only from statue events, never from the window's own clicks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using cynovia;
using System.Windows.Threading;

namespace cynovia
{
    /// <summary>
    /// Interaction logic for equip_general_tcp_controlpanel.xaml
    /// </summary>
    public partial class equip_general_tcp_controlpanel : Window
    {
        private equip_interface m_equip = null;

        /// <summary>
        /// Mirrors the device's last reported state; the open/close button reads it to choose which
        /// action to send.
        /// </summary>
        private bool m_isopen = false;

        /// <summary>
        /// Local copies of the checkboxes; the click handlers compare against these so an action
        /// goes out only on a real change.
        /// </summary>
        private bool m_16send = false;
        private bool m_16receive = false;
        private bool m_crc = false;
        private DispatcherTimer m_timerautosend = null;
        private bool m_auto = false;

        public equip_general_tcp_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
            // Subscribed before the initial settings are sent, so any event those actions raise
            // already reaches this window.
            m_equip.controlpanelevent += new definedelegate.controlpaneldelegate(m_equip_controlpanelevent);
            textboxip.Text = "127.0.0.1";
            textboxport.Text = "10000";
            // Sends all three switches as 0 at start, matching the unchecked fields above.
            m_equip.action("设置16进制发送", (m_16send == true) ? "1" : "0");
            m_equip.action("设置16进制接收", (m_16receive == true) ? "1" : "0");
            m_equip.action("设置crc校验", (m_crc == true) ? "1" : "0");
            m_timerautosend = new DispatcherTimer();

             // The interval is taken from the box at construction, or 1000 ms if it does not
             // parse; the timer stays stopped until auto-send is checked.
             int interval = 1000;
                try
                {
                    interval = int.Parse(textboxinterval.Text.Trim());
                }
                catch { }
                m_timerautosend.Interval = TimeSpan.FromMilliseconds(interval);
                m_timerautosend.Tick += new EventHandler(m_timerautosend_Tick);
                m_timerautosend.Stop();
        }

        void m_timerautosend_Tick(object sender, EventArgs e)
        {
            m_equip.action("发送数据", textboxsend.Text.Trim());
        }

        /// <summary>
        /// Runs on whatever thread raises the event. Dispatcher.Invoke moves each update onto the
        /// window's thread and blocks until it finishes.
        /// </summary>
        void m_equip_controlpanelevent(string key, object something)
        {
            if (key == "statue")
            {
                bool open = (bool)something;
                // Stored before the UI update, so the open/close button acts on the new state.
                m_isopen = open;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (m_isopen)
                    {
                        textblockstatue.Text = "打开";
                        buttoncomoperation.Content = "关闭";
                    }
                    else
                    {
                        textblockstatue.Text = "关闭";
                        buttoncomoperation.Content = "打开";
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
                    // Received text is appended, not replaced; only the clear button empties it.
                    textboxreceive.Text += something.ToString();
                }));
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed, and the empty catch drops
            // that.
            try { DragMove(); }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void buttoncomoperation_Click(object sender, RoutedEventArgs e)
        {

           
              
            // Checks run in order and stop at the first failure with a dialog: empty IP, IP
            // rejected by tool.IsIpv4, empty port, port rejected by tool.IsInt.
            if (m_isopen == false)//关闭,现在想打开
            {
                if (textboxip.Text.Trim() == "")
                {
                    (new messforyou("请输入IP")).ShowDialog();
                    return;
                }
                if (!tool.IsIpv4(textboxip.Text.Trim()))
                {
                    (new messforyou("IP输入不合法")).ShowDialog();
                    return;
                }
                if (textboxport.Text.Trim() == "")
                {
                    (new messforyou("请输入端口")).ShowDialog();
                    return;
                }
                if (!tool.IsInt(textboxport.Text.Trim()))
                {
                    (new messforyou("端口输入不合法,应该是数字")).ShowDialog();
                    return;
                }

                // IP and port go to the device just before 打开. The button label and m_isopen
                // change only when the device sends its statue event.
                m_equip.action("设置IP", textboxip.Text.Trim());
                m_equip.action("设置端口", textboxport.Text.Trim());
                m_equip.action("打开", null);
                   

               
            }
            else//打开，现在想关闭
            {
                m_equip.action("关闭", null);
            }
        }

        private void buttonsenddata_Click(object sender, RoutedEventArgs e)
        {
            m_equip.action("发送数据", textboxsend.Text.Trim());
        }

        private void buttonclearreceive_Click(object sender, RoutedEventArgs e)
        {
            textboxreceive.Text = "";
            // Clears the window's copy and asks the device to clear its own.
            m_equip.action("清空接收", null);
        }

        private void buttonclearsend_Click(object sender, RoutedEventArgs e)
        {
            textboxsend.Text = "";
            m_equip.action("清空发送", null);
        }

        private void checkbox16receive_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool? compared with the bool field; the handler acts only when the
            // two differ.
            if (checkbox16receive.IsChecked != m_16receive)
            {
                m_16receive = (bool)checkbox16receive.IsChecked;
                m_equip.action("设置16进制接收", (m_16receive == true) ? "1" : "0");
            }
        }

        private void checkbox16send_Click(object sender, RoutedEventArgs e)
        {
            if (checkbox16send.IsChecked != m_16send)
            {
                m_16send = (bool)checkbox16send.IsChecked;
                m_equip.action("设置16进制发送", (m_16send == true) ? "1" : "0");
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window always asks the device to close. If it is already closed, that
            // action is refused and logged. Auto-send stops with the window.
            m_timerautosend.Stop();
            m_equip.action("关闭", null);
        }

        private void checkboxcrc_Click(object sender, RoutedEventArgs e)
        {
            if (checkboxcrc.IsChecked != m_crc)
            {
                m_crc = (bool)checkboxcrc.IsChecked;
                m_equip.action("设置crc校验", (m_crc == true) ? "1" : "0");
            }
        }

        private void checkboxautosend_Click(object sender, RoutedEventArgs e)
        {
            if (checkboxautosend.IsChecked != m_auto)
            {
                m_auto = (bool)checkboxautosend.IsChecked;
                if (m_auto == true)
                {
                    int interval = 1000;
                    try
                    {
                        interval = int.Parse(textboxinterval.Text.Trim());
                        // Text like abc or -5 gives 1000 ms, while 250 gives 250 ms. The box is
                        // read again each time auto-send is switched on.
                        if (interval < 0) interval = 1000;
                    }
                    catch { }
                    m_timerautosend.Interval = TimeSpan.FromMilliseconds(interval);
                    m_timerautosend.Start();
                    
                }
                else
                {
                    m_timerautosend.Stop();
                    
                }
            }
        }

       

       

    }
}
