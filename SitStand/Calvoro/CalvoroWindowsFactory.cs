/*
 * Creates the application's windows behind IWindowsFactory. Most methods just return a new window.
 * The terms and history windows get their page placed into the window's Frame. The notification
 * window has its view model given the upcoming activity before it is returned.
 */
using System;
using System.Windows;

namespace SitStand.Calvoro
{
    public class CalvoroWindowsFactory : IWindowsFactory
    {
        public Window CreateNotificationWindow(IScheduleManager scheduleManager,
                                               ISettingsManager settingsManager,
                                               ITableManager tableManager,
                                               ActivityCategory newActivity, TimeSpan activityLength)
        {
            NotificationWindow window = new NotificationWindow(scheduleManager, settingsManager, tableManager);
            // The activity and its length reach the view model before the window is returned, so
            // the caller gets a window that already holds this notification's content.
            window.ViewModel.NewActivity(newActivity, activityLength);
            return window;
        }

        public Window CreateMainWindow()
        {
            return new MainWindow();
        }

        public Window CreateSetupWindow()
        {
            return new SetupWindow();
        }

        public Window CreateConnectionWindow()
        {
            return new ConnectionWindow();
        }

        public Window CreateTermsAndConditionWindow(ISettingsManager settingsManager)
        {
            // The nested initializer sets Content on the Frame the window already has; it does not
            // assign a new Frame.
            return new TermsAndConditionWindow {Frame = {Content = new TermsAndConditionsPage(settingsManager)}};
        }

        public Window CreateHistoryWindow(IDataManager dataManager, ISettingsManager settingsManager)
        {
            return new HistoryWindow {Frame = {Content = new HistoryPage(dataManager, settingsManager)}};
        }
    }
}
