using System;
using System.Windows;
using SitStand.AlveLia.ViewModels;

namespace SitStand.AlveLia
{
    public class AlveLiaWindowsFactory : IWindowsFactory
    {
        public Window CreateNotificationWindow(IScheduleManager scheduleManager, ISettingsManager settingsManager, ITableManager tableManager, ActivityCategory newActivity,TimeSpan activityLength)
        {
            var notificationWindow = new NotificationWindow(scheduleManager, settingsManager, tableManager);
            notificationWindow.ViewModel.NewActivity(newActivity, activityLength);
            return notificationWindow;
        }

        public Window CreateMainWindow()
        {
            var mainWindow = new MainWindow();
            return mainWindow;
        }

        public Window CreateSetupWindow()
        {
            return new SetupWindow();
        }

        public Window CreateHistoryWindow(IDataManager dataManager,ISettingsManager settingsManager)
        {
            var historyWindow = new HistoryWindow();
            historyWindow.Frame.Content = new HistoryPage(dataManager,settingsManager);
            return historyWindow;
        }
    }
}
