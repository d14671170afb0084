/*
 * Shows the given text in a window that can be dragged by its body, and that the button or the
 * close image closes without reporting any result.
 */
using System.Windows;
using System.Windows.Input;

namespace cynovia
{
    public partial class messforyou
    {
        public messforyou(string information)
        {
            InitializeComponent();
            TB.Text = information;
        }

        private void Button_Click(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Failures from DragMove, such as the left button not being held, are ignored.
                this.DragMove();
            }
            catch
            {

            }
        }

        private void imageclose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
