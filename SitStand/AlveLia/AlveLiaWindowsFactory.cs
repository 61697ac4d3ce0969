/*
 * Builds each WPF window that the shared application logic asks for through IWindowsFactory, and
 * hands each one the managers it needs. The notification, setup, terms and history windows get a
 * page or view model prepared before they are returned. The main and connection windows are
 * created bare.
 */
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
            // The view model is given the next activity and its length before the window is
            // returned, so the caller gets a window that already shows that activity.
            notificationWindow.ViewModel.NewActivity(newActivity, activityLength);
            return notificationWindow;
        }

        public Window CreateMainWindow()
        {
            return new MainWindow();
        }

        public Window CreateSetupWindow()
        {
            // Unlike the other methods, this one takes its managers from the ApplicationManager
            // singleton instead of parameters. The view model built here is the same instance
            // passed to SetupPage.
            var manager = ApplicationManager.Instance;
            var viewModel = new AlveliaSetupPageViewModel(manager.SettingsManager, manager.TableManager);
            return new SetupWindow {Frame = {Content = new SetupPage(manager.SettingsManager, manager.ScheduleManager, manager.TableManager, viewModel)}};
        }

        public Window CreateConnectionWindow()
        {
            return new ConnectionWindow();
        }

        public Window CreateTermsAndConditionWindow(ISettingsManager settingsManager)
        {
            return new TermsAndConditionWindow {Frame = {Content = new TermsAndConditionsPage(settingsManager)}};
        }

        public Window CreateHistoryWindow(IDataManager dataManager,ISettingsManager settingsManager)
        {
            var historyWindow = new HistoryWindow();
            // The page is set after construction rather than through an object initializer, with
            // the same result as the setup and terms windows.
            historyWindow.Frame.Content = new HistoryPage(dataManager,settingsManager);
            return historyWindow;
        }
    }
}
