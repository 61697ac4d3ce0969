/*
 * The main window places itself at the bottom-right corner of the primary screen, above the
 * taskbar area. It hides instead of closing, and the user drags it with the left mouse button.
 */
namespace SitStand
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            // For example, 1080 - 1040 gives a 40-unit band reserved below the maximized area.
            int taskBarHeight = (int)SystemParameters.PrimaryScreenHeight - (int)SystemParameters.MaximizedPrimaryScreenHeight;

            this.Left = SystemParameters.PrimaryScreenWidth - this.Width;
            // With height 300 this gives Top = 1080 - 300 - 40 - 15 = 725, which leaves a 15-unit
            // gap above that band.
            this.Top = SystemParameters.PrimaryScreenHeight - this.Height - taskBarHeight - 15;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void MainWindow_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void MainWindow_OnClosingWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window reusable after a close request.
            e.Cancel = true;
        }
    }
}
