/*
 * A notification window builds one view model from the three managers and hosts it in a
 * NotificationPage inside its frame. It exposes the view model so callers can drive the
 * notification, and it sits at the bottom-right corner above the taskbar.
 */
namespace SitStand
{
    using SitStand.Pages;
    using SitStand.ViewModels;
    using SitStand.Windows;
    using System.Windows;

    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : INotificationWindow
    {
        private NotificationPageViewModel _viewModel;

        public NotificationWindow(IScheduleManager scheduleManager, ISettingsManager settingsManager, ITableManager tableManager)
        {
            _viewModel = new NotificationPageViewModel(scheduleManager, settingsManager, tableManager);
            InitializeComponent();

            // This must follow InitializeComponent, because Frame exists only after the markup
            // loads. The page and the ViewModel property share this same instance.
            Frame.Content = new NotificationPage(settingsManager, _viewModel);
            int taskBarHeight = (int)SystemParameters.PrimaryScreenHeight - (int)SystemParameters.MaximizedPrimaryScreenHeight;

            this.Left = SystemParameters.PrimaryScreenWidth - this.Width;
            // This uses the same corner arithmetic as MainWindow: the right edge is flush with the
            // screen and the bottom edge sits 15 units above the taskbar band.
            this.Top = SystemParameters.PrimaryScreenHeight - this.Height - taskBarHeight - 15;
        }

        public NotificationPageViewModel ViewModel
        {
            get { return _viewModel; }
        }
    }
}
