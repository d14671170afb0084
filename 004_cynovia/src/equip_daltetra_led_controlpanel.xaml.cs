/*
 * A window that feeds simulated input values to a device. Each of four rows reads min, max, step
 * and interval from text boxes. The row's start button runs a thread that calls the device action
 * "模拟输入通道N" with the current value, shows that value in the row's text box, and then steps it.
 * Each row has its own fields, flag and thread, and the rows differ only in their number. One
 * button both starts and stops a row, and closing the window raises all four stop flags.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

using System.Threading;

namespace cynovia
{
    public partial class equip_daltetra_led_controlpanel : Window
    {
        //设备接口
        private equip_interface m_equip = null;

        //模拟输入1
        private bool m_exit1 = true;
        /// <summary>
        /// Read from the row's text boxes at start; m_current1 is the next value to send and is
        /// shared between the click handler and tackle1.
        /// </summary>
        private double m_min1 = 0;
        private double m_max1 = 0;
        private double m_differ1 = 0;
        private int m_interval1 = 0;
        private double m_current1 = 0;
        private Thread m_thread1 = null;

        //模拟输入2
        private bool m_exit2 = true;
        private double m_min2 = 0;
        private double m_max2 = 0;
        private double m_differ2 = 0;
        private int m_interval2 = 0;
        private double m_current2 = 0;
        private Thread m_thread2 = null;

        //模拟输入3
        private bool m_exit3 = true;
        private double m_min3 = 0;
        private double m_max3 = 0;
        private double m_differ3 = 0;
        private int m_interval3 = 0;
        private double m_current3 = 0;
        private Thread m_thread3 = null;

        //模拟输入4
        private bool m_exit4 = true;
        private double m_min4 = 0;
        private double m_max4 = 0;
        private double m_differ4 = 0;
        private int m_interval4 = 0;
        private double m_current4 = 0;
        private Thread m_thread4 = null;

        /// <summary>
        /// The equipment is used only through action, called from the worker threads.
        /// </summary>
        public equip_daltetra_led_controlpanel(equip_interface equip)
        {
            InitializeComponent();
            m_equip = equip;
        }

        /// <summary>
        /// Pressing the left button anywhere on the window drags it; any exception from DragMove is
        /// ignored.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove(); //注意该句话要放在Window_MouseLeftButtonDown方法中，否则会报错
            }
            catch { }
        }

        private void imageClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// m_exit1 true means the row is stopped, so this click starts it; otherwise the click
        /// stops it.
        /// </summary>
        private void buttonstart1_Click(object sender, RoutedEventArgs e)
        {
            if (m_exit1 == true)
            {
                try
                {
                    // A parse failure or a negative interval shows the message in a dialog and
                    // returns with the row still stopped; fields read before the failure keep
                    // their new values, but no thread reads them.
                    m_min1 = double.Parse(textboxmin1.Text.Trim());
                    m_max1 = double.Parse(textboxmax1.Text.Trim());
                    m_differ1 = double.Parse(textboxdiffer1.Text.Trim());
                    m_interval1 = int.Parse(textboxinterval1.Text.Trim());
                    if (m_interval1 < 0) throw new Exception("间隔不能小于0");
                    m_current1 = m_min1;
                }
                catch (Exception ex)
                {
                    messforyou mess = new messforyou(ex.Message.ToString());
                    mess.ShowDialog();
                    return;
                }
                m_exit1 = false;

                // Stored before Start, so tackle1's ownership check already passes on its first
                // pass.
                m_thread1 = new Thread(new ThreadStart(tackle1));
                m_thread1.Start();

                buttonstart1.Content = "停止";
            }
            else
            {
                // Stopping only raises the flag; the thread exits after its current sleep, so a
                // long interval delays the stop. A start in the meantime runs a new thread, and
                // the old one, no longer m_thread1, leaves after its sleep.
                m_exit1 = true;

                buttonstart1.Content = "启动";
            }
        }
        private void tackle1()
        {
            // Loops while the row is started and this thread is still the row's current thread.
            while (m_exit1 == false && m_thread1 == Thread.CurrentThread)
            {
                // The value goes out as text from double.ToString, which follows the current
                // culture.
                m_equip.action("模拟输入通道1", m_current1.ToString());
                // Invoke waits for the UI thread, so the text box shows the value just sent before
                // it is stepped.
                this.Dispatcher.Invoke(new Action(() => {
                    textboxcurrent1.Text = m_current1.ToString();
                }));

                // With min 0, max 10 and step 4, the values sent are 0, 4, 8; then 12 exceeds 10
                // and the next value is 0. A step of 0 or less never passes max, so the value
                // stays the same or keeps falling.
                m_current1 = m_current1 + m_differ1;
                if (m_current1 > m_max1) m_current1 = m_min1;

                // The interval is in milliseconds; a negative one is refused at start.
                Thread.Sleep(m_interval1);
            }
        }

        /// <summary>
        /// Same rules as row 1, using row 2's text boxes and fields.
        /// </summary>
        private void buttonstart2_Click(object sender, RoutedEventArgs e)
        {
            if (m_exit2 == true)
            {
                try
                {
                    m_min2 = double.Parse(textboxmin2.Text.Trim());
                    m_max2 = double.Parse(textboxmax2.Text.Trim());
                    m_differ2 = double.Parse(textboxdiffer2.Text.Trim());
                    m_interval2 = int.Parse(textboxinterval2.Text.Trim());
                    if (m_interval2 < 0) throw new Exception("间隔不能小于0");
                    m_current2 = m_min2;
                }
                catch (Exception ex)
                {
                    messforyou mess = new messforyou(ex.Message.ToString());
                    mess.ShowDialog();
                    return;
                }
                m_exit2 = false;

                m_thread2 = new Thread(new ThreadStart(tackle2));
                m_thread2.Start();

                buttonstart2.Content = "停止";
            }
            else
            {
                // Only raises the flag; tackle2 leaves after its current sleep.
                m_exit2 = true;

                buttonstart2.Content = "启动";
            }
        }
        /// <summary>
        /// Same sweep as tackle1 over row 2's values and action name.
        /// </summary>
        private void tackle2()
        {
            while (m_exit2 == false && m_thread2 == Thread.CurrentThread)
            {
                m_equip.action("模拟输入通道2", m_current2.ToString());
                this.Dispatcher.Invoke(new Action(() => {
                    textboxcurrent2.Text = m_current2.ToString();
                }));

                m_current2 = m_current2 + m_differ2;
                if (m_current2 > m_max2) m_current2 = m_min2;

                // An interval of 0 gives no pause between sends.
                Thread.Sleep(m_interval2);
            }
        }

        /// <summary>
        /// Same rules as row 1, using row 3's text boxes and fields.
        /// </summary>
        private void buttonstart3_Click(object sender, RoutedEventArgs e)
        {
            if (m_exit3 == true)
            {
                try
                {
                    m_min3 = double.Parse(textboxmin3.Text.Trim());
                    m_max3 = double.Parse(textboxmax3.Text.Trim());
                    m_differ3 = double.Parse(textboxdiffer3.Text.Trim());
                    m_interval3 = int.Parse(textboxinterval3.Text.Trim());
                    if (m_interval3 < 0) throw new Exception("间隔不能小于0");
                    m_current3 = m_min3;
                }
                catch (Exception ex)
                {
                    messforyou mess = new messforyou(ex.Message.ToString());
                    mess.ShowDialog();
                    return;
                }
                m_exit3 = false;

                m_thread3 = new Thread(new ThreadStart(tackle3));
                m_thread3.Start();

                buttonstart3.Content = "停止";
            }
            else
            {
                // Only raises the flag; tackle3 leaves after its current sleep.
                m_exit3 = true;

                buttonstart3.Content = "启动";
            }
        }
        /// <summary>
        /// Same sweep as tackle1 over row 3's values and action name.
        /// </summary>
        private void tackle3()
        {
            while (m_exit3 == false && m_thread3 == Thread.CurrentThread)
            {
                m_equip.action("模拟输入通道3", m_current3.ToString());
                this.Dispatcher.Invoke(new Action(() => {
                    textboxcurrent3.Text = m_current3.ToString();
                }));

                m_current3 = m_current3 + m_differ3;
                if (m_current3 > m_max3) m_current3 = m_min3;

                Thread.Sleep(m_interval3);
            }
        }

        /// <summary>
        /// Same rules as row 1, using row 4's text boxes and fields.
        /// </summary>
        private void buttonstart4_Click(object sender, RoutedEventArgs e)
        {
            if (m_exit4 == true)
            {
                try
                {
                    m_min4 = double.Parse(textboxmin4.Text.Trim());
                    m_max4 = double.Parse(textboxmax4.Text.Trim());
                    m_differ4 = double.Parse(textboxdiffer4.Text.Trim());
                    m_interval4 = int.Parse(textboxinterval4.Text.Trim());
                    if (m_interval4 < 0) throw new Exception("间隔不能小于0");
                    m_current4 = m_min4;
                }
                catch (Exception ex)
                {
                    messforyou mess = new messforyou(ex.Message.ToString());
                    mess.ShowDialog();
                    return;
                }
                m_exit4 = false;

                m_thread4 = new Thread(new ThreadStart(tackle4));
                m_thread4.Start();

                buttonstart4.Content = "停止";
            }
            else
            {
                // Only raises the flag; tackle4 leaves after its current sleep.
                m_exit4 = true;

                buttonstart4.Content = "启动";
            }
        }
        /// <summary>
        /// Same sweep as tackle1 over row 4's values and action name.
        /// </summary>
        private void tackle4()
        {
            while (m_exit4 == false && m_thread4 == Thread.CurrentThread)
            {
                m_equip.action("模拟输入通道4", m_current4.ToString());
                this.Dispatcher.Invoke(new Action(() => { 
                    textboxcurrent4.Text = m_current4.ToString();
                }));

                m_current4 = m_current4 + m_differ4;
                if (m_current4 > m_max4) m_current4 = m_min4;

                Thread.Sleep(m_interval4);
            }
        }

        /// <summary>
        /// Closing does not wait for the threads; each one leaves the next time it checks its flag,
        /// after its current sleep.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            m_exit1 = true;
            m_exit2 = true;
            m_exit3 = true;
            m_exit4 = true;
        }
    }
}
