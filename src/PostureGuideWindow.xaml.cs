/*
 * Code-behind for a WPF window that loads its XAML layout and closes when Close_Click runs.
 */
using System.Windows;

namespace ErgoWatchPro
{
    public partial class PostureGuideWindow : Window
    {
        public PostureGuideWindow()
        {
            InitializeComponent();
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
