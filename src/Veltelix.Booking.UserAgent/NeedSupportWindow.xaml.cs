/*
 * Code-behind for a window that loads its XAML layout and closes when OK is clicked.
 */
using System.Windows;

namespace Veltelix.Booking.UserAgent
{
    public partial class NeedSupportWindow : Window
    {
        public NeedSupportWindow()
        {
            InitializeComponent();
        }
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
