/*
 * Shows the given text in a dialog whose buttons report the answer through DialogResult: OK sets
 * true, and Cancel and the close image set false. Setting it closes a window opened with
 * ShowDialog.
 */
using System.Windows.Input;


namespace cynovia
{
    public partial class messforme 
    {
        public messforme(string information)
        {
            InitializeComponent();
            TB.Text = information;
        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is not down, and the catch ignores that.
                this.DragMove();
            }
            catch
            {

            }
        }

        private void imageclose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;

        }

        private void buttonOK_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = true;
        }

        private void buttonCancel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }

    }
}
