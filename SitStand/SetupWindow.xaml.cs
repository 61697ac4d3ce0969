/*
 * A setup window whose close button hides it, which the user drags with the left mouse button, and
 * which cancels every close request so it can be shown again.
 */
namespace SitStand
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for SetupWindow.xaml
    /// </summary>
    public partial class SetupWindow
    {
        public SetupWindow()
        {
            InitializeComponent();
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void Setup_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void SettingsWindow_Closing(object sender, CancelEventArgs e)
        {
            // Without this, closing would destroy the window and a later Show would fail.
            e.Cancel = true;
        }
    }
}
