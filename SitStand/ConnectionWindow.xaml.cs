/*
 * A connection window whose close button only hides it, so the same instance can be shown again,
 * and which the user drags by holding the left mouse button.
 */
namespace SitStand
{
    using System.Windows;
    using System.Windows.Input;

    public partial class ConnectionWindow
    {
        public ConnectionWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void MainWindow_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
