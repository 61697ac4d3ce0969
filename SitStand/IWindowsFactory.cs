/*
 * Creates the app's windows so callers never build them directly. The notification window takes
 * three managers plus the next activity and its length, and the history window takes the data and
 * settings managers.
 */
using System;
using System.Windows;
using SitStand.ViewModels;
using SitStand.Windows;

namespace SitStand
{
	public interface IWindowsFactory
	{
		System.Windows.Window CreateNotificationWindow(IScheduleManager scheduleManager, ISettingsManager settingsManager, ITableManager tableManager, ActivityCategory newActivity, TimeSpan activityLength);

		System.Windows.Window CreateMainWindow();

		System.Windows.Window CreateSetupWindow();

		System.Windows.Window CreateConnectionWindow();

		System.Windows.Window CreateTermsAndConditionWindow(ISettingsManager settingsManager);

		System.Windows.Window CreateHistoryWindow(IDataManager dataManager, ISettingsManager settingsManager);
	}
}
