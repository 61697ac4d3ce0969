/*
 * A terms-and-conditions window that the user can reposition by dragging with the left mouse
 * button.
 */
namespace SitStand
{
    using SitStand.Pages;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for TermsAndConditionWindow.xaml
    /// </summary>
    public partial class TermsAndConditionWindow 
    {
        public TermsAndConditionWindow()
        {
            InitializeComponent();
        }

        private void MainWindow_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
    }
}
