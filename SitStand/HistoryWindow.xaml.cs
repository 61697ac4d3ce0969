/*
 * A history window whose close button hides it, which the user drags with the left mouse button,
 * and which refuses to close.
 */
namespace SitStand
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for HistoryWindow.xaml
    /// </summary>
    public partial class HistoryWindow
    {
        public HistoryWindow()
        {
            InitializeComponent();
        }
        
        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void History_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void HistoryWindow_OnClosingWindow_Closing(object sender, CancelEventArgs e)
        {
            // A closed WPF window cannot be shown again, so cancelling every close keeps this
            // instance available to reopen.
            e.Cancel = true;
        }
    }
}
