using System.Windows;

namespace AlveNix
{
    /// <summary>
    /// Interaction logic for Confirm.xaml
    /// </summary>
    public partial class Confirm : Window
    {
        public Confirm()
        {
            InitializeComponent();
        }

        // Allow: ShowDialog returns true and monitoring starts. Deny is the cancel button, so
        // ShowDialog returns false, as it does when the window is closed any other way.
        private void Allow_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
