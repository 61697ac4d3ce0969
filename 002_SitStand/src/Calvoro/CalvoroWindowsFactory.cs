using System;
using System.Windows;
using SitStand.Pages;
using SitStand.Properties;
using SitStand.ViewModels;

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
            var newWindow = new TermsAndConditionWindow {Frame = {Content = new TermsAndConditionsPage(settingsManager)}};
            return newWindow;
        }

        public Window CreateHistoryWindow(IDataManager dataManager, ISettingsManager settingsManager)
        {
            var newWindow = new HistoryWindow {Frame = {Content = new HistoryPage(dataManager, settingsManager)}};
            return newWindow;
        }
    }
}
